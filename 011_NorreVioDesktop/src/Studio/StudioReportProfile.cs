using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using NorreVio.Reporting.Client;
using NorreVio.Reporting.Contracts;

namespace NorreVio.Desktop.Studio;

/*
 * The Studio entry into check-and-report. It connects to the Community
 * service when it can and opens the reporting panel on the selected item:
 * an item already reported shows its report, any other item opens the report
 * form, resuming a draft when one is known. Opening is reentrancy-safe, and a
 * request made while another is opening, during isolated review or while the
 * desktop is exiting returns without opening anything.
 */
internal static class StudioReportProfile
{
    private static bool opening;

    internal static string? RecordRoot { get; set; }

    internal static async Task<object> OpenAsync(
        StudioShellViewModel model, Window? owner, CommunityReportSubject subject)
    {
        if (opening || model.IsIsolatedReview || model.DesktopState == DesktopLifetimeState.ExitIssue)
        {
            return null;
        }
        opening = true;
        try
        {
            var records = StudioCommunityReports.Open(RecordRoot);
            CommunityClient? client = null;
            try
            {
                using var connectCancellation = new CancellationTokenSource(
                    TimeSpan.FromSeconds(15));
                client = await model.Community.ConnectAsync(connectCancellation.Token);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                model.Community.RecordFailure(exception);
            }
            Guid? testerId = client is null ? null : model.Community.TesterId;

            // Refresh whether the sounds may be reported before the panel
            // opens; a failed lookup keeps the subject as it was.
            if (client is not null)
            {
                try
                {
                    using var accessCancellation = new CancellationTokenSource(
                        TimeSpan.FromSeconds(15));
                    var fresh = subject with { };
                    var access = await client.AccessAsync(
                        subject.ItemId, accessCancellation.Token);
                    fresh = fresh with { SoundsReportable = access.Sounds };
                    subject = fresh;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    model.Community.RecordFailure(exception);
                }
            }

            var existing = records.Find(subject.ItemId, testerId);
            // Without a local report, ask the service for this tester's
            // report so one made on another machine is adopted here. A failed
            // lookup falls back to the local record, so reporting still works
            // when the service is unreachable.
            CommunityMyReport? remote = null;
            if (existing?.ReportId is null && client is not null)
            {
                try
                {
                    using var accessCancellation = new CancellationTokenSource(
                        TimeSpan.FromSeconds(15));
                    remote = await client.MyReportAsync(
                        subject.ItemId, accessCancellation.Token);
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    model.Community.RecordFailure(exception);
                }
                if (remote is not null && remote.State == "Reported"
                    && remote.ReportId is { } remoteId)
                {
                    existing = records.RecordReported(subject, remoteId, remote.Reference,
                        existing?.ClientDraftId, testerId, existing?.ReasonId);
                }
            }
            if (existing is not null && existing.ReportId is not null)
            {
                // Already submitted: show the disposition and the
                // follow-up actions instead of the form.
                var reported = existing;
                return await StudioReportingPanel.ShowAsync(
                    model, owner, true,
                    () => new CommunityReportAddDialog(
                        model, owner, subject, reported, records));
            }
            // Resume the draft the service records as in progress, otherwise
            // the local draft.
            Guid? resume = remote is not null && remote.State == "InProgress"
                && remote.ClientDraftId is { } draftId
                ? draftId
                : existing?.ClientDraftId;
            return await StudioReportingPanel.ShowAsync(
                model, owner, true,
                () => new StudioReportWindow(model, owner, null, null, subject, resume,
                    records));
        }
        finally
        {
            opening = false;
        }
    }
}
