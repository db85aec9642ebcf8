namespace NorreVio.Core.Application;

/// <summary>
/// Where the moving item should land. Before/After are relative to an anchor item;
/// AtStart/AtEnd place it at the start or end of the collection.
/// </summary>
public abstract record ReorderDestination
{
    public sealed record Before(Guid AnchorId) : ReorderDestination;
    public sealed record After(Guid AnchorId) : ReorderDestination;
    public sealed record AtStart : ReorderDestination;
    public sealed record AtEnd : ReorderDestination;
}
