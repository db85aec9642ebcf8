/*
 * Wraps a binding refresh plan that has passed BindingRefresh.VerifyPlan, so every instance,
 * whether built internally or parsed from JSON, holds a verified plan. It exposes the source and
 * target builds and a fixed review text, and serializes back through Evidence.
 */
using System.Text.Json;

namespace V40;

public sealed class PreparedEngineBindingRefresh
{
    internal readonly BindingRefreshPlan Plan;

    internal PreparedEngineBindingRefresh(BindingRefreshPlan plan)
    {
        BindingRefresh.VerifyPlan(plan);
        Plan = plan;
    }

    public string Operation => Plan.Operation;
    public string SourceBuild => Plan.Before.WindowsBuild;
    public string TargetBuild => Plan.Environment.Build;
    /// <summary>
    /// Ordinal string comparison: a plan whose recorded Windows build already equals the
    /// environment build reports no change.
    /// </summary>
    public bool Unchanged => SourceBuild == TargetBuild;
    public string ReviewText =>
        "Refresh only the explicitly selected Engine discovery binding from " + SourceBuild + " to "
            + TargetBuild + ". Preserve the original discovery, all endpoint ownership, Use, native restoration and installed APO state. The result is a separate immutable file; selecting it for deployment requires explicit approval. Read-only COM availability is not Windows activation, restoration, PCM or physical qualification. Every subsequent endpoint operation retains current review, restoration, CAS, coordination and UAC requirements.";
    public string ToJson() => Evidence.Serialize(Plan);
    public static PreparedEngineBindingRefresh FromJson(string json)
    {
        try
        {
            // A JSON null raises the "absent" IOException directly, because IOException is not in
            // the filter. The listed deserialization or constructor failures are rewrapped as
            // "Invalid", with the original kept as the inner exception.
            return new PreparedEngineBindingRefresh(System.Text.Json.JsonSerializer.Deserialize<BindingRefreshPlan>(json)
                ?? throw new IOException("Binding refresh proposal absent"));
        }
        catch (Exception error) when (error is JsonException or NullReferenceException or ArgumentException
            or InvalidOperationException)
        {
            throw new IOException("Invalid binding refresh proposal", error);
        }
    }
}
