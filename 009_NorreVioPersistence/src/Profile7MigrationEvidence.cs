/*
 * Bundles a Profile7 migration receipt with the source bytes, target bytes and converted document.
 */
namespace NorreVio.Persistence;

using NorreVio.Core.Domain;

internal sealed record Profile7MigrationEvidence(Profile7MigrationReceipt Receipt, byte[] Source, byte[] Target, Profile7Document Document);
