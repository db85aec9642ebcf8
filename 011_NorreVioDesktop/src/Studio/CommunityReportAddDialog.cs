/*
 * Adds new information to a Community report the tester already filed. The header shows the
 * report's stored reference, or one derived from its id, with the time it was recorded. SendAsync
 * loads the delivery configuration, repairs the support account, reconciles the report, saves the
 * trimmed text as the report's draft and sends it. It then shows whether the service acknowledged
 * the message as new or as a duplicate.
 */
using System.Windows;
using System.Windows.Controls;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Shown for a Community Profile this tester already reported: the report's reference, and a reply that
/// adds new information to that same report through the tester's support conversation.
/// </summary>
internal sealed class CommunityReportAddDialog : CommunityDialog
{
    private readonly StudioShellViewModel model;
    private readonly CommunityReportEntry reported;
    /// <summary>
    /// Length is capped at SupportPolicy.MessageCharacters, so the box never holds more than one
    /// support message allows.
    /// </summary>
    private readonly TextBox addition = new() { MaxLength = NorreVio.Reporting.Contracts.SupportPolicy.MessageCharacters, MinHeight = 110, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(8, 6, 8, 6) };

    internal CommunityReportAddDialog(StudioShellViewModel model, Window owner, CommunityReportSubject subject,
        CommunityReportEntry reported, StudioCommunityReports records)
        : base("CommunityReportAddDialog", "Community.ReportAdd.Title")
    {
        this.model = model;
        this.reported = reported;
        Owner = owner;
        Plain(subject.Title, heading: true);
        // The entry must carry a ReportId, which is dereferenced here when Reference is missing
        // and always in SendAsync.
        Text("Community.ReportAdd.Reported", reported.Reference ?? StudioCommunityReports.CommunityReference(reported.ReportId!.Value),
            reported.RecordedUtc.LocalDateTime);
        Field("Community.ReportAdd.Field", addition, "CommunityReportAddText");
        Finish();
        var close = Button("BetaAccess.Close", "CommunityReportAddClose", primary: false);
        var send = Button("Reporting.Send.Send", "CommunityReportAddSend", primary: true);
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        send.Click += async (_, _) =>
        {
            send.IsEnabled = false;
            var sent = await SendAsync();
            // The button is re-enabled only when sending failed or was refused, so a delivered
            // addition is not sent again from it.
            send.IsEnabled = !sent;
        };
        Loaded += (_, _) => addition.Focus();
    }

    internal async Task<bool> SendAsync()
    {
        if (Busy) return false;
        // Whitespace-only text is refused before Busy is set, so nothing is contacted.
        if (addition.Text.Trim().Length == 0)
        {
            Show("Reporting.Send.DescriptionRequired");
            return false;
        }
        Busy = true;
        try
        {
            var configuration = ReportDeliveryConfiguration.Load();
            // Without a protocol, delivery is not configured; the configuration's explanation is
            // shown instead of an error.
            if (configuration.Protocol is null)
            {
                Show(ReportingText.Display(configuration, configuration.Explanation));
                return false;
            }
            using var delivery = new StudioReportDelivery();
            var support = delivery.Support(configuration);
            var report = reported.ReportId!.Value;
            // Order matters: the account is repaired, then the report reconciled, then the draft
            // saved and sent for that same report id.
            await support.RepairAccountAsync(Lifetime.Token);
            await support.ReconcileAsync(report, Lifetime.Token);
            support.SaveLoadedDraft(report, addition.Text.Trim());
            var ack = await support.SendAsync(report, Lifetime.Token);
            // A duplicate acknowledgement still counts as sent and clears the text.
            Show(ack.Result == SupportValues.AckDuplicate ? "Community.ReportAdd.Duplicate" : "Community.ReportAdd.Sent");
            addition.Clear();
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Failed(model, exception);
            return false;
        }
        finally
        {
            Busy = false;
        }
    }
}
