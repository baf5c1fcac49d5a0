using Brasatro.Core.ColorTransform;
using Brasatro.Imaging;

namespace Brasatro.Gui;

/// <summary>
/// The contact strip's layout, as pure numbers: each cell has the contact image's
/// own aspect ratio at a height shared by the whole strip.
/// </summary>
public static class ContactStrip
{
	/// <summary>The selection badge's margin from its cell's corner, in cell pixels.</summary>
	public const double BadgeMargin = 3;

	/// <summary>
	/// The badge's touch target, in points: the badge is a mouse toggle drawn in cell
	/// pixels, so the control acting *inside* its cell must still fit a touch's
	/// contact patch.
	/// </summary>
	public const double MinTouchTarget = 44;

	/// <summary>
	/// The tallest a cell may be in points, so that none is shown at more pixels than
	/// some contact image has: the smallest side among the contacts, or 512 when there
	/// are none.
	/// </summary>
	/// <remarks>
	/// <c>renderScaling</c>, the window's scale factor, divides the cap: the cap is in
	/// cell pixels, which a 2x output realises as 2 px per point.
	/// </remarks>
	public static double MaxCellHeight(IEnumerable<(int Width, int Height)> contacts, double renderScaling)
	{
		// A zero, negative, NaN or infinite factor falls back to 1 so that the cap stays finite
		// and positive.
		var scale = renderScaling > 0 && double.IsFinite(renderScaling) ? renderScaling : 1;
		// Example: contacts 600x400 and 300x450 give 300 px, which is 150 points at 2x.
		return contacts.Select(contact => Math.Min(contact.Width, contact.Height)).DefaultIfEmpty(ContactFrame.LongEdgeCap).Min() / scale;
	}

	/// <summary>
	/// A cell's width in points for its height, from the contact's pixel size.
	/// </summary>
	public static double CellWidth(double height, int sourceWidth, int sourceHeight) =>
		sourceHeight > 0 ? height * sourceWidth / sourceHeight : height;

	/// <summary>
	/// The horizontal offset to scroll to so as much as fits of a cell is in view.
	/// </summary>
	/// <remarks>
	/// A cell wider than the viewport keeps its own left edge in view. The caller keeps
	/// the result within the track's extent once the layout's final width is known.
	/// </remarks>
	public static double OffsetToShow(double cellLeft, double cellWidth, double offset, double viewport)
	{
		var cellRight = cellLeft + cellWidth;
		// A cell off the left edge, or wider than the view, aligns its left edge, and one past the
		// right aligns its right.
		var target = cellLeft < 0 || cellWidth > viewport ? offset + cellLeft : cellRight > viewport ? offset + cellRight - viewport : offset;
		// Never scrolls before the start; the upper bound is left to the caller.
		return Math.Max(0, target);
	}

	/// <summary>
	/// The selection badge's side for a cell of a given height.
	/// </summary>
	public static double BadgeSize(double cellHeight) => Math.Clamp(cellHeight * 0.18, 12, 22);

	/// <summary>
	/// Whether a point inside a cell is over its selection badge.
	/// </summary>
	/// <param name="minTarget">
	/// The least extent the badge claims, in cell pixels — its touch-target floor, as the
	/// view's rendering scale sizes it. The default is the badge's own drawn corner.
	/// </param>
	public static bool IsOnBadge(double x, double y, double cellWidth, double cellHeight, double minTarget = 0)
	{
		var badge = BadgeSize(cellHeight);
		// A touch target reaches right into the corner; the drawn badge starts at its margin.
		var near = minTarget > 0 ? 0 : BadgeMargin;
		var far = Math.Max(BadgeMargin + badge, minTarget);
		// A cell too small to hold the target plus a margin on the far side reports no badge at
		// all.
		if (cellWidth < far + BadgeMargin || cellHeight < far + BadgeMargin)
		{
			return false;
		}
		return x >= near && x < far && y >= near && y < far;
	}
}
