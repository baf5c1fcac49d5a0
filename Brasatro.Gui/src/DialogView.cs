using Avalonia.Controls;

namespace Brasatro.Gui;

/// <summary>
/// A dialog's content: what it is titled, and the answer it closes with. The host (a window of its own or the main
/// view's overlay, see MainView.ShowDialogAsync) shows it and awaits <see cref="Answer"/>.
/// </summary>
/// <typeparam name="T">What the dialog answers; null is no answer (cancelled or closed).</typeparam>
public class DialogView<T> : UserControl where T : class
{
    private readonly TaskCompletionSource<T?> _answer = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>The title the host shows over the dialog.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Completes with what the dialog was closed with.</summary>
    public Task<T?> Answer => _answer.Task;

    /// <summary>
    /// Answers the dialog. Only the first call counts: the host's own closing answers with null after a confirmed
    /// answer, and that second call changes nothing.
    /// </summary>
    public void Close(T? answer) => _answer.TrySetResult(answer);
}
