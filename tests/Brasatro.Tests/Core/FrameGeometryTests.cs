/*
 * Tests FrameGeometry as a set of quarter turns and mirror flips. They check that turns and flips
 * cancel as expected, and that NativePixel maps each displayed pixel of a crop to a different
 * native pixel inside it. They also check that RollHalfTurned and OnSheet put the roll's half-turn
 * onto each frame on a contact sheet.
 */
using Brasatro.Core.ColorTransform;

namespace Brasatro.Tests.Core;

public class FrameGeometryTests
{
    [Fact]
    public void Four_quarter_turns_and_two_flips_come_back_to_native()
    {
        var native = FrameGeometry.Native;
        var turned = native.RotatedClockwise();

        // Native equals the default value, so a zero-initialised geometry means an untouched
        // frame.
        Assert.Equal(default, native);
        Assert.NotEqual(native, turned);
        Assert.Equal(native, turned.RotatedClockwise().RotatedClockwise().RotatedClockwise());
        Assert.Equal(native, turned.RotatedCounterClockwise());
        Assert.Equal(native, native.Flipped().Flipped());
        // A flip commutes with a half turn and two half turns cancel, so flip, half turn, flip,
        // half turn returns to the starting geometry.
        Assert.Equal(turned, turned.Flipped().RotatedClockwise().RotatedClockwise().Flipped().RotatedClockwise().RotatedClockwise());
    }

    [Fact]
    public void NativePixel_maps_corners_and_covers_the_crop_once()
    {
        var crop = new PixelRect(10, 20, 4, 3);
        var clockwise = FrameGeometry.Native.RotatedClockwise();

        // A 4×3 crop turned a quarter is seen 3 wide and 4 high.
        Assert.Equal((3, 4), clockwise.SizeOf(crop));
        // A clockwise turn brings the native bottom-left corner to the top-left, the native top-left to the top-right.
        Assert.Equal((10, 22), clockwise.NativePixel(0, 0, crop));
        // The seen top-right (2, 0) of the 3×4 view is the native top-left, (10, 20).
        Assert.Equal((10, 20), clockwise.NativePixel(2, 0, crop));
        // A flip mirrors left to right: seen x 0 is native x 10 + 4 − 1 = 13.
        Assert.Equal((13, 20), FrameGeometry.Native.Flipped().NativePixel(0, 0, crop));
        // A half turn maps seen (1, 2) to (10 + 3 − 1, 20 + 2 − 2) = (12, 20).
        Assert.Equal((12, 20), FrameGeometry.Native.RotatedCounterClockwise().RotatedCounterClockwise().NativePixel(1, 2, crop));
        // Mirroring what is seen after a turn mirrors the turned picture.
        Assert.Equal((10, 20), clockwise.Flipped().NativePixel(0, 0, crop));

        var geometry = FrameGeometry.Native;
        // Four steps rotate native, then step four flips instead of turning, and three more
        // rotations follow, so all eight geometries are visited.
        for (var turn = 0; turn < 8; turn++, geometry = turn == 4 ? geometry.Flipped() : geometry.RotatedClockwise())
        {
            var (w, h) = geometry.SizeOf(crop);
            var seen = new HashSet<(int, int)>();
            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                    Assert.True(seen.Add(geometry.NativePixel(x, y, crop)));
            Assert.All(seen, p => Assert.True(p.Item1 >= crop.X && p.Item1 < crop.Right && p.Item2 >= crop.Y && p.Item2 < crop.Bottom));
        }
    }

    [Fact]
    public void A_sheet_turns_every_cell_by_the_rolls_half_turn_and_keeps_its_quarter_turn()
    {
        var upsideDown = FrameGeometry.Native.RotatedClockwise().RotatedClockwise();
        var portrait = FrameGeometry.Native.RotatedClockwise();
        var counterClockwise = FrameGeometry.Native.RotatedCounterClockwise();

        Assert.True(FrameGeometry.RollHalfTurned([upsideDown, upsideDown, FrameGeometry.Native]));
        // Two upside-down frames out of three count as a half-turned roll, one out of two does
        // not, so a tie is not enough.
        Assert.False(FrameGeometry.RollHalfTurned([upsideDown, FrameGeometry.Native]));
        // Only half turns count: a majority of counter-clockwise frames does not make the roll
        // half-turned.
        Assert.False(FrameGeometry.RollHalfTurned([counterClockwise, counterClockwise, FrameGeometry.Native]));
        Assert.Equal(upsideDown, FrameGeometry.Native.OnSheet(true));
        Assert.Equal(FrameGeometry.Native, upsideDown.OnSheet(false));
        Assert.Equal(portrait.RotatedClockwise().RotatedClockwise(), portrait.OnSheet(true));
        Assert.Equal(counterClockwise, counterClockwise.OnSheet(false));
        // Adding the roll's half turn to a counter-clockwise frame gives a clockwise one.
        Assert.Equal(portrait, counterClockwise.OnSheet(true));
    }
}
