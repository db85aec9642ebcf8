/*
 * Records a reorder operation's accepted revision, its current save durability, and its durable
 * revision with a SHA-256 string.
 */
using NorreVio.Core.Contracts;

namespace NorreVio.Core.Application;

public sealed record ReorderDurability(
    Guid OperationId,
    long? AcceptedRevision,
    Durability CurrentSave,
    long? DurableRevision,
    string? DurableSha256);
