using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

/// <summary>One exact-reporter-confirmed host shortcut retained until its release.</summary>
public sealed class RadialShortcutGlobal
{
    internal readonly ApplicationSession Owner;
    internal readonly RadialKeyObservation Key;
    internal readonly GlobalAction Action;
    internal bool Consumed;

    public InputRelevance Relevance { get; }

    internal RadialShortcutGlobal(
        ApplicationSession owner,
        RadialKeyObservation key,
        GlobalAction action,
        InputRelevance relevance)
    {
        Owner = owner;
        Key = key;
        Action = action;
        Relevance = relevance;
    }
}

/// <summary>The platform-neutral host-shortcut decision keeps its identity for release and cancel.</summary>
public sealed record RadialShortcutDecision(
    TriggerResult Result,
    RadialShortcutGlobal Global);
