/*
 * Shows one Community entry in the shared CommunityDialog frame: listing text, a versions block,
 * the sound preview, then status, progress and buttons. Whether the item is the user's own decides
 * the middle button, which is withdraw for one's own item and report otherwise. The withdraw and
 * download buttons open child modals whose Closed handlers set Withdrawn and Downloaded on this
 * window. The versions text comes from the detail passed in or, when that is null, from a fetch
 * started on Loaded.
 */
using System.Windows;
using System.Windows.Controls;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// One Community item: its listing, its versions, the sound preview, and the actions on it (download,
/// withdraw one's own item, report someone else's).
/// </summary>
internal sealed class CommunityDetailWindow : CommunityDialog
{
    private readonly StudioShellViewModel model;
    private readonly CommunityEntry entry;
    private readonly CommunityPreviewPanel preview;
    private readonly TextBlock versions = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };

    internal bool Withdrawn { get; private set; }
    internal bool Downloaded { get; private set; }

    internal CommunityDetailWindow(StudioShellViewModel model, CommunityEntry entry, CommunityDetail? detail)
        : base("CommunityDetailWindow", "Community.Details")
    {
        this.model = model;
        this.entry = entry;
        Width = 720;
        Plain(entry.Title, heading: true);
        Text("Community.ByAuthor", entry.Author.DisplayName ?? "—");
        Plain(CommunityView.Stats(entry) + "  ·  " + CommunityView.Size(entry.PackageBytes));
        if (entry.Subject.Length > 0) Text("Community.Subject", entry.Subject);
        if (entry.Description.Length > 0) Plain(entry.Description);
        // Added empty here so it sits above the preview; ShowVersions fills it later.
        Body.Children.Add(versions);
        preview = new CommunityPreviewPanel(model, entry) { Margin = new Thickness(0, 0, 0, 10) };
        Body.Children.Add(preview);
        // Finish has to follow the content so that progress, status and the button row come below
        // it. Buttons created afterwards still land in that row.
        Finish();

        // The item counts as the user's own when the entry says so or when the signed-in author id
        // equals the item author's id.
        var mine = entry.Mine || model.Community.Me?.AuthorId == entry.Author.AuthorId;
        var close = Button("BetaAccess.Close", "CommunityDetailClose", primary: false);
        close.IsCancel = true;
        close.Click += (_, _) => Close();
        if (mine)
        {
            var withdraw = Button("Community.Withdraw", "CommunityDetailWithdraw", primary: false);
            withdraw.Click += (_, _) =>
            {
                var dialog = new CommunityWithdrawDialog(model, entry.ItemId, entry.Title, this);
                dialog.Closed += (_, _) =>
                {
                    // A cancelled withdrawal leaves this window open; only a completed one sets
                    // Withdrawn and closes it.
                    if (!dialog.Withdrawn) return;
                    Withdrawn = true;
                    Close();
                };
                StudioModal.Show(dialog, this);
            };
        }
        else
        {
            var report = Button("Community.Report", "CommunityDetailReport", primary: false);
            report.Click += async (_, _) =>
            {
                // Playback stops before the report opens. Previewed tells the report whether the
                // sounds were played, through SoundsReportable.
                preview.StopPlayback();
                await StudioReportProfile.OpenAsync(model, this, new CommunityReportSubject(
                    entry.ItemId, entry.Version, entry.Title, entry.Author.DisplayName ?? "")
                { SoundsReportable = preview.Previewed });
            };
        }
        var download = Button("Community.Download", "CommunityDetailDownload", primary: true);
        // Disabled for one's own item that already has a local published copy, and whenever
        // Origins is null.
        download.IsEnabled = !(mine && model.HasLocalPublishedCopy(entry.ItemId)) && model.Origins is not null;
        download.Click += (_, _) =>
        {
            preview.StopPlayback();
            var dialog = new CommunityDownloadDialog(model, entry, this);
            // With |=, Downloaded stays true once any download dialog has registered a profile,
            // even if a later one did not.
            dialog.Closed += (_, _) => Downloaded |= dialog.RegisteredProfile is not null;
            StudioModal.Show(dialog, this);
        };

        // If no client is available or the fetch fails, the detail is null and the versions text
        // stays empty.
        Loaded += async (_, _) => ShowVersions(detail ?? await LoadDetailAsync());
        Closed += async (_, _) => await preview.DisposeAsync();
    }

    private async Task<CommunityDetail?> LoadDetailAsync()
    {
        try
        {
            // A null client means ConnectAsync has already shown the reason. The request is
            // cancelled through Lifetime when the window closes.
            return await ConnectAsync(model) is { } client ? await client.DetailAsync(entry.ItemId, Lifetime.Token) : null;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Failed(model, exception);
            return null;
        }
    }

    private void ShowVersions(CommunityDetail? detail)
    {
        if (detail is null) return;
        // Newest version first, one line per version with its local publish time and package size.
        versions.Text = string.Join(Environment.NewLine, detail.Versions.OrderByDescending(v => v.Version)
            .Select(v => NorreVio.Localization.Wpf.Loc.Text("Community.Detail.Version", v.Version, v.PublishedUtc.LocalDateTime)
                + "  ·  " + CommunityView.Size(v.PackageBytes)));
    }
}
