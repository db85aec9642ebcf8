/*
 * Runs the studio's asynchronous startup: a beta access check that may show a splash, then opening
 * the product, wiring tray-driven exit and restore, registering Windows autostart, and either
 * showing the studio or starting hidden. Each stage is recorded in a startup log. Shutdown mode is
 * explicit, so the process ends only through Shutdown calls, on denied access or on the joined
 * exit. A failure after access is granted closes the splash, cleans up whatever was acquired, and
 * throws every collected error as one AggregateException.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using NorreVio.Core;
using NorreVio.Cover.Windows;
using NorreVio.Desktop.Studio;
using NorreVio.Localization;
using NorreVio.MicrophoneIntegration;
namespace NorreVio.Desktop;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    DesktopInstance? desktopInstance;
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args=e.Args;
        // An installer step or the elevated engine worker runs alone and ends the process with its
        // code, before any language, instance or product is touched.
        if(args is ["--install-package" or "--remove-integrations",..])
        {
            Shutdown(await ProductInstallerStep.RunAsync(args[0],args.Skip(1).Contains("--silent"),args));return;
        }
        if(ProductEngineDispatch.TryParseWorkerArguments(args,out var selection,out var token,out var evidence,out var recovery,out var expectedToken,out var expectedSelection))
        {
            Shutdown(ProductEngineDispatch.RunWorker(selection,token,evidence,recovery,expectedToken,expectedSelection));return;
        }
        await StudioStartupLanguage.ApplyAsync(args,AppContext.BaseDirectory);
        var launch=ProductLaunchRequest.Parse(args,AppContext.BaseDirectory);
        if(launch==null)
        {
            StudioDiagnosticDialog.Show(new LocalizedMessage("Startup.InvalidArguments.Title"),new LocalizedMessage("Startup.InvalidArguments.Explanation"),string.Join(" ",args));
            Shutdown(2);return;
        }
        // A second start only asks the running one to show its Studio.
        desktopInstance=DesktopInstance.TryAcquire();
        if(desktopInstance==null)
        {
            DesktopInstance.RequestExistingRestore();Shutdown(0);return;
        }
        try{await OpenProductAsync(ProductStartupOptions.Load(launch.Configuration),launch);}
        catch(Exception error)when(error is not OutOfMemoryException)
        {
            new ProductStartupLog().Write("StartupAborted",error.ToString());
            StudioDiagnosticDialog.Show(new LocalizedMessage("Startup.Failed.Title"),new LocalizedMessage("Startup.Failed.Explanation"),
                string.Join("\n",((error as AggregateException)?.InnerExceptions??(IReadOnlyList<Exception>)[error]).Select(DiagnosticDetail.Describe)));
            Shutdown(1);
        }
    }
    protected override void OnExit(ExitEventArgs e)
    {
        // Clearing the field after Dispose means a repeated OnExit does nothing more.
        desktopInstance?.Dispose(); desktopInstance = null;
        base.OnExit(e);
    }
    async Task OpenProductAsync(ProductStartupOptions options,ProductLaunchRequest launch)
    {
        var log=new ProductStartupLog();
        log.Write("Startup",new{Environment.ProcessPath,Version=Environment.Version.ToString()});
        StudioProductComposition? product=null;
        ITrayIconAdapter? tray=null;
        // Explicit mode stops the splash or access dialogs from ending the process when they close
        // before the studio window exists.
        ShutdownMode=ShutdownMode.OnExplicitShutdown;
        var placement=Path.Combine(options.SettingsRoot,"studio-window.json");
        // The flow receives a splash factory rather than a started splash, and any splash it
        // creates comes back as access.Splash.
        var access=await BetaAccessFlow.RunAsync(options.SettingsRoot,launch.Silent,()=>StartupSplash.TryStart(placement));
        log.Write("BetaAccess",new{access.Result,access.Dialogs,access.ElapsedMilliseconds,launch.Silent,access.Detail});
        if(!access.Granted)
        {
            log.Write("BetaAccessClosed",null);Shutdown(0);return;
        }
        // The trace exists only when requested, and it is finished either on joined exit or in the
        // failure path.
        var playbackTrace=launch.CapturePlaybackTrace?new PlaybackTraceFile():null;
        StartupSplash? splash=access.Splash;
        try
        {
            if(splash!=null)splash.SetLanguage(await StudioStartupLanguage.ReadPreferenceAsync(options.SettingsRoot));
            var coverCodec=new WindowsProfileCoverCodec(options.CoverWorker,options.CoverWorkerSha256,Path.Combine(options.SettingsRoot,"cover-processing"));
            product=await StudioNativeProduct.OpenAsync(
                options.ProfileRoot,
                options.SettingsRoot,
                options.EngineConfiguration,
                Dispatcher,
                coverCodec,
                authorizeSettings3Migration:options.AuthorizeSettings3Migration,
                playbackTrace:playbackTrace?.Capture,
                audioCacheRoot:options.EffectiveAudioCacheRoot);
            ShutdownMode=ShutdownMode.OnExplicitShutdown;
            MainWindow=product.Studio;
            tray=new TrayIconAdapter();
            // The trace is finished before Shutdown so that it is complete before the process
            // ends.
            async Task JoinedExitAsync()
            {
                try{if(playbackTrace!=null)await playbackTrace.FinishAsync();}
                catch(Exception exception)when(exception is not OutOfMemoryException){log.Write("PlaybackTraceFailure",exception.ToString());}
                log.Write("JoinedExit",null);Shutdown();
            }
            var lifetime=product.AttachLifetime(tray,()=>_=JoinedExitAsync());
            // The exit-anyway dialog text is built from the last exit result plus the unconfirmed
            // transmission-end and Ptt release flags, and the dialog's answer is returned to the
            // lifetime.
            lifetime.ConfirmExitAnyway=()=>{
                var (unknown,transmission,ptt,release)=StudioIssuesWindow.ExitAnywayLines(lifetime.ExitResult?.Application,product.ViewModel.TransmissionEndUnconfirmed,product.ViewModel.PttReleaseUnconfirmed);
                return StudioConfirmationDialog.ExitAnyway(product.Studio,unknown,transmission,ptt,release);
            };
            lifetime.ExitAttemptFailed+=result=>log.Write("ExitFailure",result);
            lifetime.ExitForced+=result=>log.Write("ExitAnyway",result);
            desktopInstance.BindRestore(Dispatcher,()=>_=lifetime.RestoreAsync());
            try
            {
                // A configuration path is registered only when it is not the default file beside
                // the executable. For example, with a base directory of C:\App\, a path of
                // c:\app\NORREVIO.runtime.json compares equal ignoring case, so null is
                // registered.
                var configuration=Path.GetFullPath(launch.Configuration).Equals(Path.Combine(AppContext.BaseDirectory,"norrevio.runtime.json"),StringComparison.OrdinalIgnoreCase)?null:launch.Configuration;
                product.ViewModel.ConfigureWindowsStartup(new WindowsStartupRegistration(Environment.ProcessPath!,configuration));
            }
            catch(Exception exception) when(exception is not OutOfMemoryException){product.ViewModel.ReportWindowsStartupUnavailable(exception);}
            product.Studio.PlacementPath=Path.Combine(options.SettingsRoot,"studio-window.json");
            if(launch.Silent)await lifetime.StartHiddenAsync();
            else
            {
                // Placement is applied before Show so the window first appears at its saved
                // position.
                product.Studio.ApplyStartupPlacement();
                if(splash!=null)
                {
                    splash.CloseWhenRendered(product.Studio,TimeSpan.FromSeconds(5));
                    // The handler is declared as null first so the lambda can unsubscribe itself,
                    // which logs the splash timing only once.
                    EventHandler?logged=null;
                    logged=(_,_)=>
                    {
                        product.Studio.ContentRendered-=logged!;
                        log.Write("StartupSplash",new{splash.ShownAfterMilliseconds,splash.Failure});
                    };
                    product.Studio.ContentRendered+=logged;
                }
                product.Studio.Show();
            }
            log.Write(launch.Silent?"SilentStartup":"StudioShown",new{
                product.Session.View.ActiveProfile,
                product.Session.View.InteractionState,
                product.Studio.IsVisible,
                tray.IsAvailable,
                SessionId=RuntimeHelpers.GetHashCode(product.Session),
                product.Session.Profile8LifecycleEnabled,
                product.Session.Profile7LifecycleEnabled,
                product.InitialCatalog.Length,
                Overlay=product.Overlay.GetType().FullName,
                Input=product.Input.GetType().FullName,
                product.ViewModel.Microphones.Status});
            // The last active Profile comes back once the Studio exists; its outcome is logged and shown in the
            // Studio's restore row (this continuation runs on the dispatcher).
            var restored=await product.RestoreStartupAsync();
            log.Write("StartupRestore",new{restored.Runs.Status,ColdStart=restored.ColdStart?.Disposition,restored.ColdStart?.DiagnosticCode,DefaultLaunch=restored.DefaultLaunch?.Disposition});
            product.ViewModel.ReportStartupRestoration(restored.Runs,restored.ColdStart!);
        }
        catch(Exception original)when(original is not OutOfMemoryException)
        {
            if(splash!=null)
            {
                // On failure the splash stays until another window, such as an error report,
                // shows, for up to 10 seconds.
                splash.CloseWhenAnotherWindowShows(Dispatcher,TimeSpan.FromSeconds(10));
                log.Write("StartupSplash",new{splash.ShownAfterMilliseconds,splash.Failure,Abnormal=true});
            }
            log.Write("StartupFailure",original.ToString());
            if(playbackTrace!=null)await playbackTrace.FinishAsync();
            // The original exception is listed first, followed by any cleanup errors.
            var errors=new List<Exception>{original};
            if(product!=null)
            {
                // An unsaved shutdown becomes one IOException that joins its operation errors with
                // "; ".
                try{var cleanup=await product.ShutdownAsync();if(!cleanup.Saved)errors.Add(new IOException(string.Join("; ",cleanup.OperationErrors)));}
                catch(Exception exception)when(exception is not OutOfMemoryException){errors.Add(exception);}
            }
            try
            {
                // A tray disposal issue is reported through DisposalIssue, not thrown, so it is
                // checked after Dispose.
                tray?.Dispose();var trayIssue=tray?.DisposalIssue;
                if(trayIssue!=null)errors.Add(new IOException(trayIssue));
            }
            catch(Exception exception)when(exception is not OutOfMemoryException){errors.Add(exception);}
            throw new AggregateException("NorreVio startup failed; all acquired cleanup was attempted.",errors);
        }
    }
}
