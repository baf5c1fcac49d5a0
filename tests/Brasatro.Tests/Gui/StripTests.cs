using Brasatro.Gui;

namespace Brasatro.Tests.Gui;

public class StripTests
{
    sealed class Cell : IDisposable
    {
        public bool Disposed;
        public void Dispose() => Disposed = true;
    }

    static ContactCellRequest Render(ContactCells<Cell> cells, out Cell cell)
    {
        var request = cells.Issue()!.Value;
        cells.Store(request, cell = new Cell());
        return request;
    }

    [Fact]
    public void Cells_render_outward_from_the_current_one_at_a_time()
    {
        using var cells = new ContactCells<Cell>(8) { Current = 5 };
        Assert.Null(cells.Issue()); // no height, no layout to render at
        cells.SetHeight(100);

        var order = new List<int>();
        while (cells.Issue() is { } request)
        {
            Assert.Null(cells.Issue()); // one in flight at a time
            cells.Store(request, new Cell());
            order.Add(request.Index);
        }
        Assert.Equal([5, 6, 4, 7, 3, 2, 1, 0], order);
        Assert.False(cells.SetHeight(100));
        Assert.True(cells.SetHeight(120));
        Assert.Null(cells[5]);
    }

    [Fact]
    public void Stale_and_failed_renders_are_dropped()
    {
        using var cells = new ContactCells<Cell>(2);
        cells.SetHeight(50);

        // A cell invalidated while it renders is disposed unshown, and asked for again.
        var first = cells.Issue()!.Value;
        cells.Invalidate(0);
        var late = new Cell();
        cells.Store(first, late);
        Assert.True(late.Disposed);
        Assert.Null(cells[0]);

        // A retuned cell stays showing until its replacement lands.
        Render(cells, out var shown);
        cells.Retune(0);
        Assert.Same(shown, cells[0]);
        var retune = cells.Issue()!.Value;
        Assert.Equal(0, retune.Index);
        cells.Store(retune, new Cell());
        Assert.True(shown.Disposed);

        // A failed cell is not retried until it is retuned.
        var failing = cells.Issue()!.Value;
        cells.Fail(failing);
        Assert.Null(cells.Issue());
        cells.Retune(1);
        Assert.Equal(1, cells.Issue()!.Value.Index);
    }

    [Fact]
    public void Strip_arithmetic()
    {
        Assert.Equal(150, ContactStrip.MaxCellHeight([(600, 400), (300, 450)], 2));
        Assert.Equal(512, ContactStrip.MaxCellHeight([], double.NaN));
        Assert.Equal(150, ContactStrip.CellWidth(100, 600, 400));

        // Scrolled so the cell shows: off the left, off the right, wider than the view, inside.
        Assert.Equal(70, ContactStrip.OffsetToShow(-30, 50, 100, 400));
        Assert.Equal(150, ContactStrip.OffsetToShow(380, 70, 100, 400));
        Assert.Equal(90, ContactStrip.OffsetToShow(-10, 600, 100, 400));
        Assert.Equal(100, ContactStrip.OffsetToShow(10, 50, 100, 400));

        Assert.True(ContactStrip.IsOnBadge(5, 5, 100, 100));
        Assert.False(ContactStrip.IsOnBadge(1, 1, 100, 100));
        Assert.True(ContactStrip.IsOnBadge(1, 1, 100, 100, minTarget: 44));
        Assert.False(ContactStrip.IsOnBadge(5, 5, 40, 40, minTarget: 44)); // too small for the target
    }
}
