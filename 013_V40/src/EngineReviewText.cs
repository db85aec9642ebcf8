using System.Collections.Concurrent;
using System.Collections.Immutable;

namespace V40;

/// <summary>
/// The engine's review and recovery wording as text descriptors: a stable code for the presentation layer to
/// localize, the canonical English text and its arguments. Recovery reasons are registered with their code where
/// the engine states them, so a presented state can be described again by its code.
/// </summary>
public static class EngineReviewText
{
    static readonly ConcurrentDictionary<string, string> codes = new(StringComparer.Ordinal);
    const string Unknown = "Engine.Recovery.Reason.Unknown";
    internal const string NormalInterruption =
        "Reviewed action briefly disables and re-enables only this endpoint; recording on it pauses during that window. " +
        "Bound default capture roles must return exactly before direct commit.";

    static string Register(string text, string code) { if (text is not null) codes[text] = code; return code; }
    static EngineTextDescriptor Text(string code, string canonical) => new(code, canonical ?? "", ImmutableArray<object>.Empty);

    /// <summary>A prepared action is presented only for its own reviewed endpoint and activation.</summary>
    internal static PreparedEngineAction Prepared(PreparedEngineAction action, ActivationStrategy activation, bool candidate)
    {
        Evidence.Require(activation.Endpoint == action.Endpoint && activation.Mechanism == action.Review.Plan.Activation.Mechanism,
            "Prepared review differs from its reviewed activation");
        Evidence.Require(candidate == (action.Review.Plan.CandidateSearch is not null), "Candidate preparation scope differs from the review");
        return action;
    }

    /// <summary>The ordinary activation wording of an endpoint-local disable/enable.</summary>
    internal static ActivationStrategy NormalActivation(ActivationStrategy strategy) => strategy with { Interruption = NormalInterruption };

    /// <summary>Registers the reason of a recovery state under its code and returns the state.</summary>
    internal static EngineRecoveryState RecoveryState(EngineRecoveryState state, string code)
    {
        Register(state.Reason, code);
        return state;
    }

    /// <summary>An obligation stated now, with the code of its required action.</summary>
    internal static RecoveryObligation KnownRequiredAction(RecoveryObligation obligation, string code)
    {
        Register(obligation.RequiredAction, code);
        return obligation;
    }

    /// <summary>An obligation read back from an earlier receipt; its wording keeps a recorded-obligation code unless already known.</summary>
    internal static RecoveryObligation? LegacyRequiredAction(RecoveryObligation? obligation)
    {
        if (obligation?.RequiredAction is { } text) codes.TryAdd(text, "Engine.Recovery.Reason.RecordedObligation");
        return obligation;
    }

    /// <summary>The code of an obligation's required action, or the fallback code (with its text) when there is none.</summary>
    internal static string RequiredActionText(RecoveryObligation? obligation, string fallbackCode, string fallbackText)
    {
        if (obligation?.RequiredAction is { } text) return codes.GetValueOrDefault(text, fallbackCode);
        return Register(fallbackText, fallbackCode);
    }

    /// <summary>The code of a reason extended by a missing created-resource receipt.</summary>
    internal static string MissingRecoveryReceipt(string reason, string shownCode) =>
        Register(reason, shownCode + ".MissingCreatedReceipt");

    /// <summary>Describes a prepared action's review for presentation.</summary>
    public static EngineReviewDescription Describe(PreparedEngineAction action)
    {
        var p = action.Presentation;
        var kind = action.Kind;
        return new(Text("Engine.Review.Change." + kind, p.Change), Text("Engine.Review.Preservation." + kind, p.Preservation),
            Text("Engine.Review.Activation." + kind, p.Activation), Text("Engine.Review.Restoration." + kind, p.Restoration),
            Text("Engine.Review.RecoveryConsequence." + kind, p.RecoveryConsequence));
    }

    /// <summary>Describes a recovery state's reason by its registered code.</summary>
    public static EngineTextDescriptor Describe(EngineRecoveryState state) =>
        Text(state.Reason is null ? Unknown : codes.GetValueOrDefault(state.Reason, Unknown), state.Reason);

    /// <summary>Describes a prepared recovery by its mode.</summary>
    public static EngineTextDescriptor Describe(PreparedEngineRecovery recovery) =>
        Text("Engine.Recovery.Mode." + recovery.Mode, recovery.ReviewText);
}
