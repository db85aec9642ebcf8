/*
 * Names the thirteen phases of an import candidate; Pending, the zero member, is the default.
 */
namespace NorreVio.Core.Contracts;

public enum ImportCandidatePhase
{
    Pending,
    Open,
    Source,
    Staging,
    Staged,
    Registered,
    Validated,
    Ready,
    PreparingPromotion,
    Promoting,
    ProfileCommitted,
    ProfileRetired,
    Abandoned
}
