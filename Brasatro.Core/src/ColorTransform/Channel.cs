namespace Brasatro.Core.ColorTransform;

/// <summary>Red, green, blue color channels.</summary>
public enum Channel
{ Red, Green, Blue };
