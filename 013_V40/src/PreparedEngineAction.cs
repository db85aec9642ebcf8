/*
 * Wraps a reviewed engine plan so it can be serialized and restored, with its properties read
 * through the held Review; FromJson rebuilds one only after Planner.Verify has run on it.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;

namespace V40;

public record EngineFormalReference(
    string Endpoint,
    string Request,
    int Rate,
    ImmutableArray<float> MonoPcm,
    string EvidenceClass);

public sealed class PreparedEngineAction
{
    internal readonly Review Review; internal PreparedEngineAction(Review review) { Review = review; }
    public string Operation => Review.Plan.Id;
    public string Endpoint => Review.Plan.Endpoint;
    public string Kind => Review.Plan.Kind.ToString();
    public string ReviewText => Review.ReviewText;
    /// <summary>
    /// The seal is computed again from Review on each read and is not cached.
    /// </summary>
    public string Seal => Evidence.Digest(Review);
    public EngineReviewPresentation Presentation => EnginePresentation.Review(Review);
    public string ToJson() => Evidence.Serialize(Review);
    public static PreparedEngineAction FromJson(string json)
    {
        var review = JsonSerializer.Deserialize<Review>(json)
            ?? throw new IOException("Reviewed action absent");
        Planner.Verify(review, true);
        return new(review);
    }
}
