/*
 * Decides at startup whether this launch may continue by loading the report delivery
 * configuration, building a BetaAccessGate on it and asking it for a decision. Granted closes the
 * splash, restores the saved language and returns a granted outcome. Remote, Revoked and stale
 * answers end with one diagnostic dialog. Unreachable, Action and Unavailable answers enter an
 * inner loop that alternates silent retries with the BetaAccessDialogs windows until access is
 * granted or given up. Local functions share the splash, a one-time language flag, a stopwatch and
 * a dialog counter that every outcome records.
 */
using NorreVio.Localization;
using NorreVio.Localization.Wpf;
using NorreVio.Reporting.Client;
using System.Diagnostics;
using System.Windows;

namespace NorreVio.Desktop.Studio;

/// <summary>
/// Development Preview entry protocol, run before the Studio shell is constructed.
/// The server decides whether the stored beta key grants access; a missing or
/// rejected key opens the key dialog with the request link, and an unreachable
/// server opens the unreachable dialog (Retry + Close).
/// </summary>
internal static class BetaAccessFlow
{
    /// <summary>
    /// The stopwatch starts when RunAsync begins, so silent retries stop once 60 seconds have
    /// passed since launch, not since the first failure.
    /// </summary>
    internal static readonly TimeSpan SilentRetryWindow = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Each silent retry waits this long before checking again.
    /// </summary>
    internal static readonly TimeSpan SilentRetryInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Builds the page where a beta key can be requested, on the service's own
    /// host, with a language segment for every language but English.
    /// </summary>
    internal static Uri RequestLink(Uri service, string languageCode)
    {
        var site = new Uri(service.GetLeftPart(UriPartial.Authority));
        var neutral = languageCode is "en" or "";
        // The leading slash makes the path absolute from the site root. Language "de" gives
        // /norrevio/de/beta/, while "en" or "" gives /norrevio/beta/.
        return new Uri(site, "/norrevio/" + (neutral ? "" : languageCode + "/") + "beta/");
    }

    /// <summary>
    /// Resolves whether this launch may start setup and shows a dialog whenever a
    /// beta key has to be entered or the server cannot be reached.
    /// </summary>
    internal static async Task<BetaAccessOutcome> RunAsync(
        string settingsRoot,
        bool silent,
        Func<StartupSplash?> startSplash,
        Func<ReportingConfiguration, BetaAccessGate>? gateFactory = null,
        Func<ReportDeliveryConfiguration>? configuration = null)
    {
        // The splash starts first so it covers the configuration load and the first check.
        var splash = startSplash();
        var language = false;
        var watch = Stopwatch.StartNew();
        var dialogs = 0;

        // Each call closes the splash, but the flag means the saved language preference is read
        // and applied only on the first call.
        async Task RestoreLanguageAsync()
        {
            CloseSplash();
            if (language) return;
            language = true;
            var localization = LocalizationService.Current;
            var preference = await StudioStartupLanguage.ReadPreferenceAsync(settingsRoot);
            localization.ApplyPreference(preference);
        }

        void CloseSplash()
        {
            splash?.Close(false);
            splash = null;
        }

        // The dialog count and elapsed milliseconds are taken at the moment of return, so each
        // outcome records the whole run.
        BetaAccessOutcome Outcome(bool granted, string result, string? detail = null) =>
            new(granted, result, dialogs, watch.ElapsedMilliseconds, granted ? splash : null, detail);

        // Shows one diagnostic dialog, counted in dialogs, and returns a denied Unavailable
        // outcome that carries the technical text as its detail.
        async Task<BetaAccessOutcome> Unavailable(string explanationKey, string technical)
        {
            await RestoreLanguageAsync();
            dialogs++;
            StudioDiagnosticDialog.Show(
                new LocalizedMessage("BetaAccess.Unavailable.Title"),
                new LocalizedMessage(explanationKey),
                technical);
            return Outcome(false, nameof(BetaAccessState.Unavailable), technical);
        }

        // The legacy copy is made only when no configuration was injected, so an injected
        // configuration skips that step.
        if (configuration is null && ReportDeliveryConfiguration.LegacyCopyPending())
            await ReportDeliveryConfiguration.EnsureLegacyCopyAsync();
        var configuredReporting = (configuration ?? (() => ReportDeliveryConfiguration.Load())).Invoke();

        // A configuration that is not Ready, or that has no protocol, ends the run as Unavailable
        // without any dialog.
        if (configuredReporting.Status != ReportDeliveryConfigurationStatus.Ready
            || configuredReporting.Protocol is not { } protocol)
        {
            CloseSplash();
            await RestoreLanguageAsync();
            return Outcome(false, BetaAccessState.Unavailable.ToString());
        }

        // The default gate talks to ReportingApi using the gate's own RequestTimeout.
        var gate = (gateFactory ?? (reporting => new BetaAccessGate(new ReportingApi(reporting, BetaAccessGate.RequestTimeout))))(
            protocol);

        BetaAccessResult result;
        while (true)
        {
            result = await gate.CheckAsync();

            switch (result.State)
            {
                case BetaAccessState.Granted:
                    CloseSplash();
                    await RestoreLanguageAsync();
                    return Outcome(true, result.State.ToString());

                case BetaAccessState.Remote:
                    return await Unavailable(
                        "BetaAccess.Remote.Body",
                        result.Error?.ToString() ?? result.State.ToString());

                case BetaAccessState.Revoked:
                    CloseSplash();
                    dialogs++;
                    StudioDiagnosticDialog.Show(
                        new LocalizedMessage("BetaAccess.Revoked.Title"),
                        new LocalizedMessage("BetaAccess.Revoked.Body"),
                        null);
                    return Outcome(false, nameof(BetaAccessState.Revoked));

                case BetaAccessState.Unreachable:
                case BetaAccessState.Action:
                case BetaAccessState.Unavailable:
                    {
                        // When the gate reports Stale, no retry or key dialog is offered. The
                        // detail is "stale", or for example "stale+Timeout" when an error is
                        // present.
                        if (gate.Stale)
                        {
                            return await Unavailable(
                                "BetaAccess.Startup.Incomplete",
                                "stale" + (result.Error is { } stale ? "+" + stale : null));
                        }

                        CloseSplash();
                        await RestoreLanguageAsync();
                        // Submit checks the key the user typed, while Retry calls CheckAsync with
                        // no key argument.
                        Task<BetaAccessResult> Submit(string typed) => gate.CheckAsync(typed);
                        Task<BetaAccessResult> Retry() => gate.CheckAsync();
                        // The link is built after the language is restored, so its segment follows
                        // the saved preference.
                        var link = RequestLink(protocol.Service, LocalizationService.Current.CurrentLanguage);
                        var reason = result.Reason;
                        while (true)
                        {
                            // A silent (handoff) launch retries an unreachable server
                            // without a dialog until its window has passed.
                            var retrySilently = silent && result.State == BetaAccessState.Unreachable
                                && watch.Elapsed < SilentRetryWindow;
                            // Only shown dialogs are counted. For example, at 58 seconds one more
                            // silent retry runs after its 5-second delay, and the next pass shows
                            // a dialog.
                            if (!retrySilently)
                            {
                                dialogs++;
                            }
                            else
                            {
                                await Task.Delay(SilentRetryInterval);
                            }

                            // A None or Unreachable reason opens the Unreachable dialog; any other
                            // reason opens the key dialog with that reason.
                            var answer = retrySilently
                                ? (result = await Retry())
                                : reason is BetaAccessReason.None or BetaAccessReason.Unreachable
                                    ? BetaAccessDialogs.Unreachable(Retry, result.Error?.ToString())
                                    : BetaAccessDialogs.Key(reason, link, Submit);

                            if (answer.State == BetaAccessState.Granted)
                            {
                                CloseSplash();
                                await RestoreLanguageAsync();
                                return Outcome(true, answer.State.ToString());
                            }

                            if (answer.State is BetaAccessState.Unreachable or BetaAccessState.Action)
                            {
                                // After any Unreachable or Action answer, staleness is checked
                                // again before the loop is allowed to continue.
                                gate.ReleaseHeldReport();
                                if (gate.Stale)
                                {
                                    return await Unavailable(
                                        "BetaAccess.Startup.Incomplete",
                                        (answer.Error?.ToString() ?? answer.State.ToString()) + "+stale");
                                }

                                // Setting the reason to Unreachable makes the next pass show the
                                // Unreachable dialog, even if this pass showed the key dialog.
                                reason = BetaAccessReason.Unreachable;
                                continue;
                            }

                            // Declined or closed unresolved: setup opens without access.
                            {
                                // Any remaining answer, such as a declined key or Unavailable,
                                // ends the run as denied and keeps its state and error.
                                return Outcome(false, answer.State.ToString(), answer.Error?.ToString());
                            }
                        }
                    }
            }

            // Every case above returns, so only a state that no case lists reaches this line. The
            // loop then ends and the run returns a denied outcome.
            break;
        }

        CloseSplash();
        return Outcome(false, result.State.ToString());
    }
}
