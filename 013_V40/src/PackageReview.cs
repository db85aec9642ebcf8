/*
 * Immutable records that carry a package operation's review, its before-and-after facts per step,
 * its outcome and its installation receipt, with a JSON hint on the receipt.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace V40;

internal sealed record PackageReview(string Operation, string Kind, PackageSpec Package, PackageFacts Before, FilePin Installation, string Text, string Seal)
{
    public string ExecutionDirectory { get; init; } = "";
    /// <summary>
    /// Holds CONTROLLED_FIXTURE unless an object initializer sets another value.
    /// </summary>
    public string EvidenceClass { get; init; } = "CONTROLLED_FIXTURE";
}

internal sealed record PackageStep(string Operand, PackageFacts Before, PackageFacts After);
internal sealed record PackageResult(string Status, string Operation, bool Committed, string Witness, string[] Retained, string Failure);

internal sealed record PackageInstallationReceipt(string Operation, PackageSpec Package, PackageFacts Installed, FilePin Review, FilePin[] Writes)
{
    public string Status { get; init; } = "COMMITTED";

    /// <summary>
    /// When Transition is null, serialization leaves the property out of the JSON instead of
    /// writing a null field.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public FilePin? Transition { get; init; }
}
