namespace V40;

/// <summary>Which dispatch an integrated endpoint's transport allows, with or without a post-integration action in flight.</summary>
internal static class PostOrderDispatch
{
    /// <summary>
    /// An integrated endpoint whose source is current and whose native consumer is ready may be dispatched to:
    /// through its settling post-integration action when one owns it, otherwise ordinarily.
    /// </summary>
    internal static TransportPreconditionFacts TransportFacts(EnginePostAction? workflow, EngineObservation observation, bool sourceCurrent)
    {
        if (observation.State.Owner is null || sourceCurrent && !observation.SourceCurrent || observation.Recovery != "None" || !observation.TransportReady)
            return TransportPreconditionFacts.NotReady;
        return workflow is null || workflow.Retirement is { IsCompleted: true }
            ? TransportPreconditionFacts.OrdinaryDispatch : TransportPreconditionFacts.PostOrderDispatchIsReady;
    }
}
