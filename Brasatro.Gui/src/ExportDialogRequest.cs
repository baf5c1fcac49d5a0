namespace Brasatro.Gui;

// What the export dialog is opened with: the verb the command is named by, the settings to start
// from and the folders offered. CountCollisions is optional; FrameCount is the number of frames the
// command covers.
public sealed record ExportDialogRequest(
    string Verb,
    ExportSettings Settings,
    DestinationOffer Destinations,
    Func<ExportFormat, string, int>? CountCollisions = null,
    int FrameCount = 1);
