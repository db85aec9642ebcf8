/*
 * Downloads one Community version to a uniquely named temporary file, imports it through the shell
 * model and shows the outcome in the status line. DownloadAsync runs the steps in order: connect,
 * download with progress, import, then record the download with the service, but only when a
 * profile was registered or left for review. CommunityDetailWindow reads RegisteredProfile after
 * this dialog closes. The temporary file is deleted in the finally block whatever the outcome.
 */
using System.IO;
using System.Windows;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Downloads one listed Community version into a new file, imports it as a Profile with its Community
/// origin, then records the download with the service.
/// </summary>
internal sealed class CommunityDownloadDialog : CommunityDialog
{
    private readonly StudioShellViewModel model;
    private readonly CommunityEntry entry;

    /// <summary>The Profile the download registered (or left for review), else null.</summary>
    internal Guid? RegisteredProfile { get; private set; }

    internal CommunityDownloadDialog(StudioShellViewModel model, CommunityEntry entry, Window owner)
        : base("CommunityDownloadDialog", "Community.Download")
    {
        this.model = model;
        this.entry = entry;
        Owner = owner;
        Plain(entry.Title, heading: true);
        Text("Community.ByAuthor", entry.Author.DisplayName ?? "—");
        Text("Community.Detail.Version", entry.Version, entry.PublishedUtc.LocalDateTime);
        Plain(CommunityView.Stats(entry) + "  ·  " + CommunityView.Size(entry.PackageBytes));
        Finish();
        var close = Button("BetaAccess.Close", "CommunityDownloadClose", primary: false);
        var download = Button("Community.Download", "CommunityDownloadStart", primary: true);
        download.IsDefault = true;
        close.Click += (_, _) => Close();
        download.Click += async (_, _) =>
        {
            download.IsEnabled = false;
            await DownloadAsync();
            // After a registered download the button stays disabled, so this dialog cannot import
            // the same version twice.
            download.IsEnabled = RegisteredProfile is null;
        };
    }

    internal async Task DownloadAsync()
    {
        // Busy blocks re-entry and makes the base Closing handler cancel the download instead of
        // closing mid-way.
        if (Busy) return;
        Busy = true;
        var folder = Path.Combine(Path.GetTempPath(), "NorreVio", "CommunityDownloads");
        // A new name for each attempt, so repeated downloads never share a file.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".cvo");
        try
        {
            if (await ConnectAsync(model) is not { } client) return;
            Directory.CreateDirectory(folder);
            // Shows the listed package size as the total before the first progress callback.
            Report(0, entry.PackageBytes);
            var result = await client.DownloadAsync(entry.ItemId, entry.Version, path,
                new Progress<CommunityDownloadProgress>(p => Report(p.ReceivedBytes, p.TotalBytes)), Lifetime.Token);
            var own = entry.Mine || model.Community.Me?.AuthorId == entry.Author.AuthorId;
            // The SHA-256 from the download result goes to the import, and own tells it whether
            // the signed-in user is the author.
            var outcome = await model.ImportCommunityPackageAsync(path, entry, entry.Version, result.PackageSha256!, null, own);
            // Rethrown so that the catch below records and shows an import failure the same way as
            // a network failure.
            if (outcome.Failure is { } failure) throw failure;
            if (outcome.ProfileId is { } profile && (outcome.Registered || outcome.NeedsReview))
            {
                RegisteredProfile = profile;
                // A failed download record is only logged on the Community state; the import has
                // already happened, so the status still shows its outcome.
                try { await client.RecordDownloadAsync(entry.ItemId, entry.Version, Lifetime.Token); }
                catch (Exception exception) when (exception is not OutOfMemoryException) { model.Community.RecordFailure(exception); }
            }
            // Shows Done when registered, Review when it needs review, and NotImported otherwise.
            // The name falls back to the listing title.
            Show(outcome.Registered ? "Community.Download.Done" : outcome.NeedsReview ? "Community.Download.Review" : "Community.Download.NotImported",
                outcome.ProfileName ?? entry.Title);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Failed(model, exception);
        }
        finally
        {
            Busy = false;
            Progress.Visibility = Visibility.Collapsed;
            // A failed delete is ignored and the file is left in the temporary folder.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
