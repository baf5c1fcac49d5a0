namespace Brasatro.Core.ColorTransform;

/// <summary>An edge of the frame.</summary>
public enum RebateEdge
{ Left, Right, Top, Bottom };
