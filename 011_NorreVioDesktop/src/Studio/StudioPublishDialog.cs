using System.IO;
using System.Windows;
using System.Windows.Controls;
using NorreVio.Core.Contracts;
using NorreVio.Reporting.Client;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Publishes the open Profile to the Community: the listing is filled in, the committed Profile is exported
/// to a complete package, the package is published (a new version of the item when this Profile is already
/// an own publication), and a published result is pinned as the Profile's Community origin.
/// </summary>
internal sealed class StudioPublishDialog : CommunityDialog
{
    private readonly StudioShellViewModel model;
    private readonly TextBox title = new() { MaxLength = 120, Padding = new Thickness(8, 6, 8, 6) };
    private readonly ComboBox category = new() { MinHeight = 32 };
    private readonly ComboBox language = new() { MinHeight = 32 };
    private readonly TextBox subject = new() { MaxLength = 120, Padding = new Thickness(8, 6, 8, 6) };
    private readonly TextBox description = new() { MaxLength = 2000, MinHeight = 90, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Padding = new Thickness(8, 6, 8, 6) };

    internal StudioPublishDialog(StudioShellViewModel model, Window owner)
        : base("StudioPublishDialog", "Publish.Title")
    {
        this.model = model;
        Owner = owner;
        var origin = model.Workspace is { } workspace ? model.PublishedOriginOf(workspace.ProfileId) : null;
        Text(origin is null ? "Publish.Intro" : "Publish.IntroNewVersion");
        title.Text = model.CaptureInspectionExportIntent()?.Name ?? "";
        foreach (var value in CommunityClient.Categories)
            category.Items.Add(new ComboBoxItem { Content = NorreVio.Localization.Wpf.Loc.Text("Community.Category." + value), Tag = value });
        foreach (var value in CommunityClient.Languages)
            language.Items.Add(new ComboBoxItem { Content = value, Tag = value });
        category.SelectedIndex = Array.IndexOf(CommunityClient.Categories, "other");
        language.SelectedIndex = 0;
        Field("Publish.Field.Title", title, "PublishTitle");
        Field("Publish.Field.Category", category, "PublishCategory");
        Field("Publish.Field.Language", language, "PublishLanguage");
        Field("Publish.Field.Subject", subject, "PublishSubject");
        Field("Publish.Field.Description", description, "PublishDescription");
        Finish();
        var cancel = Button("Reporting.Send.Cancel", "PublishCancel", primary: false);
        var publish = Button("Publish.Publish", "PublishConfirm", primary: true);
        cancel.Click += (_, _) => Close();
        publish.Click += async (_, _) =>
        {
            publish.IsEnabled = false;
            var published = await PublishAsync();
            publish.IsEnabled = !published;
        };
        Loaded += (_, _) => title.Focus();
    }

    internal async Task<bool> PublishAsync()
    {
        if (Busy) return false;
        if (title.Text.Trim().Length == 0)
        {
            Show("Publish.TitleRequired");
            return false;
        }
        if (model.Workspace?.ProfileId is not { } profile || model.CaptureInspectionExportIntent() is not { } intent)
        {
            Show("Publish.Stale");
            return false;
        }
        Busy = true;
        var folder = Path.Combine(Path.GetTempPath(), "NorreVio", "CommunityPublications");
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".cvo");
        try
        {
            Directory.CreateDirectory(folder);
            Show("Publish.Exporting");
            Report(0, 0);
            var export = await model.ExportCommunityAsync(intent, path,
                new Progress<ProfilePortabilityProgress>(p => Report(p.CompletedBytes, p.TotalBytes ?? 0)), Lifetime.Token);
            if (!export.Success)
            {
                if (export.Failure is { } failure) Show(failure.Display);
                else Show(export.Cancelled ? "Publish.Cancelled" : "Publish.Result.Failed");
                return false;
            }
            if (await ConnectAsync(model) is not { } client) return false;
            var origin = model.PublishedOriginOf(profile);
            var target = origin is null ? null : new CommunityPublishTarget(origin.ItemId, origin.Version);
            var metadata = new CommunityMetadata(CommunityMetadata.Version, title.Text.Trim(),
                (string)((ComboBoxItem)category.SelectedItem).Tag, (string)((ComboBoxItem)language.SelectedItem).Tag,
                subject.Text.Trim(), description.Text.Trim());
            Show("Publish.Uploading");
            var session = await client.PublishAsync(path, metadata, target,
                new Progress<CommunityPublishProgress>(p => Report(p.ConfirmedBytes, p.TotalBytes)), Lifetime.Token);
            if (session.State == "Published" && session.ItemId is { } item && session.Version is { } version)
            {
                model.RecordPublished(profile, item, version, session.PackageSha256);
                model.NotifyCommunityPublished();
                Show("Publish.Published", version);
                return true;
            }
            if (session.State == "Validating")
                Show("Publish.StillValidating");
            else
                Show(session.Issues.Length == 0
                    ? NorreVio.Localization.Wpf.Loc.Text("Publish.Result.Failed")
                    : string.Join(Environment.NewLine, session.Issues.Select(i => i.Field + ": " + i.Detail)));
            return false;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            Failed(model, exception);
            return false;
        }
        finally
        {
            Busy = false;
            Progress.Visibility = Visibility.Collapsed;
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
        }
    }
}
