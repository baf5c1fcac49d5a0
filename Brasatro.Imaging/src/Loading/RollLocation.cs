/*
 * A roll location hands out RollAccess objects that carry a folder path and an optional action run
 * when access ends. OfPath gives a plain path location that is never gone and needs no ending.
 */
using System;
using System.Threading;

namespace Brasatro.Imaging.Loading;

public sealed class RollAccess : IDisposable
{
 private Action? _end;

 public RollAccess(string path, Action? end = null)
 {
 _end = end;
 Path = path;
 }

 public string Path { get; }

 /// <summary>
 /// Exchanging the action for null runs it at most once, even on repeated or concurrent Dispose.
 /// </summary>
 public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
}

public abstract class RollLocation
{
 public abstract RollAccess BeginAccess();

 public abstract bool IsGone { get; }

 public static RollLocation OfPath(string path) => new PathLocation(path);

 private sealed class PathLocation : RollLocation
 {
 private readonly string path;

 public PathLocation(string path) => this.path = path;

 public override RollAccess BeginAccess() => new(path);

 public override bool IsGone => false;

 public override string ToString() => path;
 }
}
