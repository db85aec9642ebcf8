namespace NorreVio.Desktop;

/// <summary>
/// A named Profile the user has asked to delete. The delete confirmation shows
/// <see cref="Name"/> and carries the identity forward on Yes.
/// </summary>
public sealed record ProfileDeletion(Guid Id, string Name);
