namespace Brasatro.Gui;

using System;

/// <summary>
/// Makes a contact sheet's cells one at a time, always the current page's first, then outwards from it, each
/// applied as soon as it is made; resizing the sheet discards them, for their layout; only when
/// <see cref="Dispose"/> is called are the rest cleared, once the window is gone and nothing reads these cells.
/// Generic, so its policy is got at without a renderer, Avalonia image or file.
/// </summary>
public sealed class ContactCells<TCell> : IDisposable where TCell : class, IDisposable
{
	private readonly TCell?[] _cells;
	/// <summary>
	/// Bumped whenever a cell's pending render should no longer count; a request carries the value
	/// it was issued with, and a result whose stamp no longer matches is disposed unshown.
	/// </summary>
	private readonly int[] _stamps;
	private readonly bool[] _failed;
	/// <summary>
	/// A stale cell is still showing and still valid to read, but is wanted again, so it gets
	/// re-rendered without going blank first.
	/// </summary>
	private readonly bool[] _stale;
	private int _current;
	private int _height;
	/// <summary>
	/// At most one render is out at a time; Issue hands out nothing more until Store or Fail
	/// completes this one.
	/// </summary>
	private ContactCellRequest? _inFlight;

	public ContactCells(int count)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(count);
		_cells = new TCell?[count];
		_stamps = new int[count];
		_failed = new bool[count];
		_stale = new bool[count];
	}

	public int Count => _cells.Length;
	public int Height => _height;

	/// <summary>The page work is offered to first.</summary>
	public int Current
	{
		get => _current;
		set
		{
			ArgumentOutOfRangeException.ThrowIfNegative(value);
			// Max keeps zero valid when there are no cells, so Current can be reset on an empty
			// sheet.
			ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(value, Math.Max(Count, 1));
			_current = value;
		}
	}

	public TCell? this[int index] => _cells[index];

	/// <summary>
	/// The showing's own height; returns true only when it differs and the cells were discarded, forcing a re-render
	/// at the new layout.
	/// </summary>
	public bool SetHeight(int height)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(height);
		// Same height keeps every cell, so repeated layout passes at one size cost nothing.
		if (height == _height)
		{
			return false;
		}
		_height = height;
		for (var index = 0; index < Count; index++)
		{
			Drop(index);
		}
		return true;
	}

	public void Invalidate(int index) => Drop(index);

	/// <summary>
	/// Re-render without discarding: the cell already made stays showing, marked stale, until its replacement is
	/// stored, while a failure clears and any render already under way no longer counts.
	/// Without a cell there is nothing showing to dim while this renders, so none is marked stale.
	/// </summary>
	public void Retune(int index)
	{
		_stamps[index]++;
		_failed[index] = false;
		_stale[index] = _cells[index] is not null;
	}

	public ContactCellRequest? Issue()
	{
		// A height of zero has no layout to render at, so no work is issued until SetHeight gives
		// one.
		if (_inFlight is not null || _height is 0)
		{
			return null;
		}
		var index = NextToRender();
		if (index is not { } page)
		{
			return null;
		}
		var request = new ContactCellRequest(page, _height, _stamps[page]);
		_inFlight = request;
		return request;
	}

	public void Store(ContactCellRequest request, TCell cell)
	{
		// Completed before the stamp check, so even an outdated result frees the single in-flight
		// slot.
		Complete(request);
		if (request.Stamp != _stamps[request.Index])
		{
			cell.Dispose();
			return;
		}
		// Disposes the stale cell this one replaces, which stayed showing while it rendered.
		_cells[request.Index]?.Dispose();
		_cells[request.Index] = cell;
		_stale[request.Index] = false;
	}

	public void Fail(ContactCellRequest request)
	{
		Complete(request);
		if (request.Stamp == _stamps[request.Index])
		{
			// A failed cell is no longer wanted, so Issue never retries it until Retune,
			// Invalidate or a resize clears the flag.
			_failed[request.Index] = true;
		}
	}

	/// <summary>For when the sheet's source goes away entirely: the cells were made from its pixels.</summary>
	public void Dispose()
	{
		for (var index = 0; index < Count; index++)
		{
			_cells[index]?.Dispose();
			_cells[index] = null;
		}
	}

	private void Complete(ContactCellRequest request)
	{
		// Only a matching index clears the slot, so a late result for another cell cannot release
		// the current request.
		if (_inFlight is { } current && current.Index == request.Index)
		{
			_inFlight = null;
		}
	}

	private void Drop(int index)
	{
		_cells[index]?.Dispose();
		_cells[index] = null;
		_failed[index] = false;
		_stale[index] = false;
		_stamps[index]++;
	}

	private int? NextToRender()
	{
		if (Count is 0)
		{
			return null;
		}
		if (Wanted(_current))
		{
			return _current;
		}
		// Alternates forward then back at each distance: with current 5, the order is 5, 6, 4, 7,
		// 3.
		for (var distance = 1; distance < Count; distance++)
		{
			if (_current + distance is var forward && forward < Count && Wanted(forward))
			{
				return forward;
			}
			if (_current - distance is var back && back >= 0 && Wanted(back))
			{
				return back;
			}
		}
		return null;
	}

	private bool Wanted(int index) => (_cells[index] is null || _stale[index]) && !_failed[index];
}
