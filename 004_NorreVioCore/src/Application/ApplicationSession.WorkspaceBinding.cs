using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Application;

public sealed partial class ApplicationSession
{
    /// <summary>Commits a workspace binding edit in its normalized assignment form.</summary>
    private Guid? SetBinding(ProfileDocument proposed, ProfileDocument assigned)
    {
        Commit(assigned.Id == proposed.Id ? assigned : proposed);
        return null;
    }

    /// <summary>Locates one binding conflict that refused a workspace binding edit.</summary>
    private LocatedAuthoringIssue LocateBindingConflict(ConfigurationValidation.BindingConflict conflict,
        WorkspaceAuthoringContext context)
        => Issue(context, AuthoringIssueCode.BindingConflict,
            $"{conflict.Assignment.Action} already uses this key in {conflict.Other.Action}.",
            AuthoringField.PositionBinding) with
        {
            AttemptedBinding = conflict.Assignment.Binding,
            BindingConflict = conflict,
            BindingPosition = conflict.Assignment.Position,
        };
}
