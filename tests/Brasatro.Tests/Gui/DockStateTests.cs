/*
 * Tests DockState, which decides which dock actions are enabled. Each Begin hands out a token or
 * epoch, and the matching End returns whether that token still counts. A newer load, preview or
 * export makes older tokens stale, and an End with a stale token does not change the current
 * state.
 */
using Brasatro.Gui;

namespace Brasatro.Tests.Gui;

public class DockStateTests
{
    // A roll open with its frame shown and its first preview landed.
    static DockState Shown(bool canWrite = true)
    {
        // The usual starting point: a load begun, the roll opened, a preview landed within that
        // load, then the load ended with its frame shown.
        var state = new DockState(canWrite);
        var load = state.BeginLoad();
        state.Opened(roll: true);
        var preview = state.BeginPreview();
        Assert.True(state.EndPreview(preview.Epoch, landed: true));
        Assert.True(state.EndLoad(load, shown: true));
        return state;
    }

    [Fact]
    public void A_new_load_makes_everything_before_it_stale()
    {
        var state = Shown();
        Assert.True(state.CanSave);
        var preview = state.BeginPreview();
        var first = state.BeginLoad();
        // Beginning a load turns off save, adjust and navigate at once, before it finishes.
        Assert.False(state.CanSave || state.CanAdjust || state.CanNavigate);
        // The preview was begun before the load, so its epoch is stale and its landing is refused.
        Assert.False(state.EndPreview(preview.Epoch, landed: true));

        var second = state.BeginLoad();
        // The second load overtook the first, so only the second one's end counts.
        Assert.False(state.EndLoad(first, shown: true));
        Assert.True(state.EndLoad(second, shown: true));
        Assert.True(state.CanAdjust);
        Assert.False(state.CanSave); // nothing has landed for this frame yet

        // With canWrite false, saving stays off even after a preview has landed.
        Assert.False(Shown(canWrite: false).CanSave);
    }

    [Fact]
    public void A_turn_holds_turning_and_a_whole_roll_turn_holds_browsing()
    {
        var state = Shown();
        var turn = state.BeginTurn();
        Assert.False(state.CanTurn);
        // A single-frame turn blocks only further turning; browsing stays on.
        Assert.True(state.CanNavigate);
        // Overtaken by a preview: its result no longer counts, but the slot is freed.
        state.BeginPreview();
        Assert.False(state.EndTurn(turn, turned: true));
        Assert.True(state.CanTurn);

        var whole = state.BeginTurn(wholeRoll: true);
        Assert.False(state.CanNavigate);
        // The turn failed but its token is still current, so EndTurn returns true.
        Assert.True(state.EndTurn(whole, turned: false));
        Assert.True(state.CanNavigate);
        Assert.False(state.CanSave); // a failed turn leaves no landed picture
    }

    [Fact]
    public void An_export_holds_the_dock_until_its_own_end()
    {
        var state = Shown();
        // Export needs at least one picked frame; Verdicts reports how many are picked.
        Assert.False(state.CanExport);
        state.Verdicts(picked: 2);
        Assert.True(state.CanExport);

        var first = state.BeginExport();
        Assert.False(state.CanAdjust || state.CanJudge || state.CanSave || state.CanExport);
        Assert.True(state.CanCancelExport);
        state.CancelExport();
        // CancelExport cancels the token BeginExport returned and turns off further cancelling.
        Assert.True(first.IsCancellationRequested);
        Assert.False(state.CanCancelExport);
        state.EndExport(first);

        var second = state.BeginExport();
        state.EndExport(first); // a stale finish leaves the running export alone
        Assert.True(state.Exporting);
        state.EndExport(second);
        Assert.True(state.CanJudge && state.CanExport);

        state.Closed();
        // Closing the roll turns off export and navigation.
        Assert.False(state.CanExport || state.CanNavigate);
    }
}
