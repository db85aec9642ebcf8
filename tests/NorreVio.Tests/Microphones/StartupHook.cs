/// <summary>Entry of the protected worker's step when this test assembly is run again as its own process (see
/// NorreVio.Tests.Microphones.WorkerStep); the runtime calls it, named in DOTNET_STARTUP_HOOKS, before Main.</summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        var args = Environment.GetCommandLineArgs();
        if (NorreVio.Tests.Microphones.WorkerStep.Requested(args)) NorreVio.Tests.Microphones.WorkerStep.Run(args);
    }
}
