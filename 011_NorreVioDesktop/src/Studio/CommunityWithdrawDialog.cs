/*
 * Asks the user to confirm, then withdraws one Community item. The constructor builds the text and
 * the Cancel and Withdraw buttons through base-class helpers, and a Withdraw click runs
 * WithdrawAsync, closing the dialog only when Withdrawn became true. WithdrawAsync connects
 * through the shared model and reads the item's detail to learn its current version. It then asks
 * for that version to be withdrawn. Only when the reply names the same item with the state
 * "Withdrawn" does it drop the local publication pin and notify the model.
 */
using System.Windows;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Confirms and withdraws the caller's own Community item at its current version; the local copy stays as
/// an ordinary Profile and its publication pin is forgotten.
/// </summary>
internal sealed class CommunityWithdrawDialog : CommunityDialog
{
    private readonly StudioShellViewModel model;
    private readonly Guid item;

    internal bool Withdrawn { get; private set; }

    internal CommunityWithdrawDialog(StudioShellViewModel model, Guid item, string name, Window owner)
        : base("CommunityWithdrawDialog", "Community.Withdraw.Title")
    {
        this.model = model;
        this.item = item;
        Owner = owner;
        Plain(name, heading: true);
        Text("Community.Withdraw.Body");
        Finish();
        var cancel = Button("Reporting.Send.Cancel", "CommunityWithdrawCancel", primary: false);
        var withdraw = Button("Community.Withdraw", "CommunityWithdrawConfirm", primary: true);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        withdraw.Click += async (_, _) =>
        {
            // The button is disabled while the request runs so a second click cannot start
            // another. It is re-enabled after any outcome other than success, so the user can try
            // again.
            withdraw.IsEnabled = false;
            await WithdrawAsync();
            if (Withdrawn) Close();
            else withdraw.IsEnabled = true;
        };
    }

    internal async Task WithdrawAsync()
    {
        // Busy blocks re-entry and is reset in finally, so an early return, for example when
        // ConnectAsync yields nothing, still clears it.
        if (Busy) return;
        Busy = true;
        try
        {
            if (await ConnectAsync(model) is not { } client) return;
            Report(0, 0);
            var detail = await client.DetailAsync(item, Lifetime.Token);
            var result = await client.WithdrawAsync(item, detail.Item.Version, Lifetime.Token);
            // A mismatched id or any other state counts as unconfirmed, and the local pin is kept.
            if (result.ItemId != item || result.State != "Withdrawn")
            {
                Show("Community.Withdraw.NotConfirmed", result.State);
                return;
            }
            Withdrawn = true;
            model.ForgetPublishedItem(item);
            model.NotifyCommunityPublished();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Failed(model, exception);
        }
        finally
        {
            Busy = false;
            Progress.Visibility = Visibility.Collapsed;
        }
    }
}
