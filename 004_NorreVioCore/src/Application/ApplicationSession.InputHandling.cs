using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>One observed key as <see cref="HandleTrigger"/> receives it.</summary>
    private readonly record struct InputHandlingContext(
        NormalizedInput Input,
        RadialKeyObservation Key,
        EarlyKeyboardCapture? EarlyInput,
        bool InteractionOnly);

    /// <summary>The binding target the observed key resolved to, if any.</summary>
    private readonly record struct InputTargetResolution(InputTarget? DirectTarget);
}
