/*
 * Records describing foreign attachments and a per-endpoint layout review that pairs native and
 * current layout hashes.
 */
namespace V40;

internal record ForeignAttachment(string Slot, string Clsid, string BinaryHash);

internal record ForeignLayoutReview(
    string Endpoint,
    ForeignAttachment[] Attachments,
    ValueEdit[] Displacement,
    string NativeLayoutHash,
    string CurrentLayoutHash,
    string Classification);
