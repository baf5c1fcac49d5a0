using Brasatro.Imaging.Saving;

namespace Brasatro.Gui;

// The window's coordination state. Each epoch is a plain int that only ever advances, so a result
// that arrives against an epoch that has since moved on is recognised as stale and dropped.

// A preview names the epoch it was started under and the token it checks for cancellation.
internal readonly record struct Preview(Epoch Epoch, CancellationToken Token);

// What the window currently permits, derived from plain flags so it can be tested without a window.
internal sealed class DockState
{
    int _picture, _dock;
    CancellationTokenSource? _preview, _export;
    int? _turn;
	bool _wholeRollTurn;

    public DockState(bool canWrite) => _canWrite = canWrite;

    public bool CanSave => _canWrite && _frame && _landed && !_loading && !Writing;
    public bool CanExport => _canWrite && _roll && _picked > 0 && !_loading && !Writing;
    public bool CanMakeContactSheet => _roll && !_loading && !Writing;
    public bool CanCancelExport => Exporting && !_cancelling;
    public bool CanNavigate => _roll && !_loading && !Writing && !_wholeRollTurn;
    public bool CanAdjust => _frame && !_loading && !Exporting;
    public bool CanTurn => CanAdjust && _turn is null;

    public bool CanJudge => !Exporting;

    public bool Exporting => _export is not null;
    bool Writing => _writing || Exporting;

    public bool IsCurrent(Epoch epoch) =>
        epoch.Value == (epoch.Scope == EpochScope.Picture ? _picture : _dock);
    public Epoch Dock => new(EpochScope.Dock, _dock);

    public void Licensed(bool canWrite) => _canWrite = canWrite;
    public void Opened(bool roll) => _roll = roll;
    public void Closed() { _roll = false; _picked = 0; }
    public void Verdicts(int picked) => _picked = picked;

    public Epoch BeginLoad()
    {
        // Bumping the picture epoch as well makes any preview or turn started for the previous
        // frame stale, so its late result is dropped.
        _picture++;
        _loading = true;
        _frame = false;
        _landed = false;
		// A turn still pending for the old frame would otherwise keep CanTurn false. Its later
		// EndTurn no longer matches the slot, so it clears nothing.
		_turn = null;
		_wholeRollTurn = false;
        return new(EpochScope.Dock, ++_dock);
    }

    public bool EndLoad(Epoch load, bool shown)
    {
        if (!IsCurrent(load)) return false;
        _loading = false;
        _frame = shown;
        return true;
    }

    public Preview BeginPreview()
    {
        // The earlier preview is cancelled and its source disposed before the slot is replaced, so
        // only the newest preview's token stays live.
        _preview?.Cancel();
        _preview?.Dispose();
        _preview = new CancellationTokenSource();
        return new Preview(new Epoch(EpochScope.Picture, ++_picture), _preview.Token);
    }

    public bool EndPreview(Epoch preview, bool landed)
    {
        if (!IsCurrent(preview)) return false;
        _landed = landed;
        return true;
    }

	public Epoch BeginTurn(bool wholeRoll = false)
	{
		// A whole-roll turn also holds navigation until it ends.
		_turn = ++_picture;
		_wholeRollTurn = wholeRoll;
		return new Epoch(EpochScope.Picture, _picture);
	}

    // Only the turn still pending clears the pending slot; its result counts only while its epoch is
    // current, and a turn that failed leaves no landed preview behind.
    public bool EndTurn(Epoch turn, bool turned)
    {
        // The slot is freed before the currency check. A turn overtaken by a later preview still
        // unblocks CanTurn, even though its result is discarded.
        if (_turn == turn.Value)
        {
            _turn = null;
            _wholeRollTurn = false;
        }
        if (!IsCurrent(turn)) return false;
        if (!turned) _landed = false;
        return true;
    }

    public void BeginWriting() => _writing = true;
    public void EndWriting() => _writing = false;

    public CancellationToken BeginExport()
    {
        _export = new CancellationTokenSource();
        _cancelling = false;
        return _export.Token;
    }

    public void CancelExport()
    {
        if (_export is null) return;
        _export.Cancel();
        _cancelling = true;
    }

    // A finish whose token is no longer the one in the slot leaves the slot alone.
    public void EndExport(CancellationToken export)
    {
        // Tokens compare by their source, so a finish from an earlier export cannot dispose a
        // newer one.
        if (_export is null || _export.Token != export) return;
        _export.Dispose();
        _export = null;
        _cancelling = false;
    }

    // Window close: cancel any preview and export still running. Tokens are not disposed here, since
    // completion callbacks may still consult them.
    public void Abandon()
    {
        _preview?.Cancel();
        _export?.Cancel();
    }

    bool _canWrite, _roll, _frame, _landed, _loading, _writing, _cancelling;
    int _picked;
}
