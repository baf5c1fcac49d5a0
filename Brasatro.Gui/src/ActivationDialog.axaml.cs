using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Brasatro.Core.Licensing;
using Brasatro.Licensing;

namespace Brasatro.Gui;

/// <summary>
/// Takes a key, talks to the activation service, and says what happened.
///
/// A key that fails gets told *why* rather than "invalid license", so the buyer can be pointed at
/// the right fix. When every seat is taken the machines holding them are listed: "you used your
/// machines, here they are" is an answer.
///
/// Closed with the state in hand when activation succeeded, closed with null when it was cancelled.
/// </summary>
public partial class ActivationDialog : Window
{
    private static readonly IBrush BusyBrush = new SolidColorBrush(Color.Parse("#CCCCCC"));
    private static readonly IBrush RetryBrush = new SolidColorBrush(Color.Parse("#C8A45C"));
    private static readonly IBrush RefusedBrush = new SolidColorBrush(Color.Parse("#FF8080"));

    /// <summary>
    /// Set in Prepare before the window is shown; a dialog built only through the constructor
    /// leaves it null.
    /// </summary>
    private Activation _activation = null!;
    private bool _deactivating;
    private bool _busy;

    public ActivationDialog()
    {
        InitializeComponent();

        CloseButton.Click += (_, _) => Close(null);
        // While a request is in flight the user cannot close the window; the dialog's own close
        // with a result still goes through.
        Closing += (_, closing) => closing.Cancel = _busy && !closing.IsProgrammatic;
        ConfirmButton.Click += async (_, _) => await SubmitAsync();
        // Enter submits, because that is what someone pasting a key reaches for.
        KeyBox.KeyDown += async (_, key) =>
        {
            if (key.Key == Key.Enter) await SubmitAsync();
        };
    }

    /// <summary>Resolves with the new state on success, null on cancellation.</summary>
    public static async Task<LicenseState?> ShowAsync(Window owner, Activation activation, bool deactivating)
    {
        var dialog = new ActivationDialog();
        dialog.Prepare(activation, deactivating);
        return await dialog.ShowDialog<LicenseState?>(owner);
    }

    private void Prepare(Activation activation, bool deactivating)
    {
        _activation = activation;
        _deactivating = deactivating;

        Title = deactivating ? "Deactivate this machine" : "Activate";
        LeadText.Text = deactivating
            ? "Deactivating frees this machine's seat so another machine can take it. " +
              "This copy stops being licensed until it is activated again."
            : "Paste the licence key from your purchase receipt. This machine is licensed from " +
              "then on with no network, on this machine, forever.";
        ConfirmButton.Content = deactivating ? "Deactivate" : "Activate";

        Opened += async (_, _) =>
        {
            KeyBox.Focus();
            // The machine id is computed off the UI thread so the window does not stall while it
            // is being read.
            MachineText.Text = await Task.Run(() => _activation.MachineId);
        };
    }

    private async Task SubmitAsync()
    {
        // Both Enter and the button can start a submit, and each await hands control back to the
        // UI, so this flag keeps a second request from starting while one is in flight.
        if (_busy) return;
        _busy = true;
        ConfirmButton.IsEnabled = false;
        CloseButton.IsEnabled = false;
        Say("Talking to the activation service...", BusyBrush);
        // A seat list left over from an earlier attempt would otherwise stay on screen under a
        // different answer.
        SeatsPanel.IsVisible = false;

        try
        {
            if (_deactivating)
                await DeactivateAsync();
            else
                await ActivateAsync();
        }
        finally
        {
            // This runs even if the request throws, so the dialog never stays locked. On success
            // Close has already run, and the Closing handler let it through because it is
            // programmatic.
            _busy = false;
            ConfirmButton.IsEnabled = true;
            CloseButton.IsEnabled = true;
        }
    }

    private async Task ActivateAsync()
    {
        // An empty box is sent as an empty key, and the service's answer is shown like any other.
        switch (await _activation.ActivateAsync(KeyBox.Text ?? string.Empty))
        {
            case ActivationOutcome.Activated ok:
                Close(ok.State);
                break;
            case ActivationOutcome.SeatsFull full:
            {
                Say(full.Message, RetryBrush);
                // Named, not just counted, because the fix is to free one of the machines listed and
                // a number gives the user nothing to match against what they remember having used.
                SeatList.ItemsSource = full.Table.Seats
                    .Select(machine => $"{machine.MachineId}  {machine.ActivatedAt.UtcDateTime:yyyy-MM-dd}")
                    .ToArray();
                SeatsPanel.IsVisible = true;
                break;
            }
            case ActivationOutcome.Unreachable gone:
                Say(gone.Message, RetryBrush);
                break;
            case ActivationOutcome.Refused refused:
                Say(refused.Message, RefusedBrush);
                break;
        }
    }

    private async Task DeactivateAsync()
    {
        switch (await _activation.DeactivateAsync(KeyBox.Text ?? string.Empty))
        {
            // Order matters: a deactivation that freed the seat closes the dialog, and any other
            // Deactivated result falls to the next case, which shows its message and keeps the
            // dialog open.
            case DeactivationOutcome.Deactivated { Freed: true } ok:
                Close(ok.State);
                break;
            case DeactivationOutcome.Deactivated other:
                Say(other.Message, RetryBrush);
                break;
            case DeactivationOutcome.Unreachable gone:
                Say(gone.Message, RetryBrush);
                break;
            case DeactivationOutcome.Refused refused:
                Say(refused.Message, RefusedBrush);
                break;
        }
    }

    private void Say(string message, IBrush colour)
    {
        StatusText.Foreground = colour;
        StatusText.Text = message;
        StatusText.IsVisible = true;
    }
}
