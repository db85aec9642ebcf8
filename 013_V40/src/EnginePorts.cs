namespace V40;

/// <summary>One accepted native consumer of an endpoint that the engine publishes managed playback into.</summary>
internal interface IManagedPlaybackPort
{
    NativeConnection Connection { get; }
    bool StrongFenceCapability { get; }
    ManagedConnectionRetirement? ConnectionRetirement { get; }
    void RequestConnectionRetirement(NativeConnection identity);
    ManagedPublication Begin(ManagedLease lease, int totalFrames, ReadOnlyMemory<float> initial, long tick);
    bool Write(ManagedLease lease, int offset, ReadOnlyMemory<float> pcm, long tick);
    ManagedObservation Observe(ManagedLease lease);
    void RequestRetirement(ManagedLease lease, string cause);
}

/// <summary>Lane reservations a port holds for an operation before it is authorized to publish.</summary>
internal interface IManagedPlaybackReservations
{
    bool PrepareReservation(Guid op, int lane, Guid[] roots);
    void CommitReservation(Guid op, int lane);
    void AuthorizeReservation(Guid op, int lane);
    bool ReleaseReservation(Guid op, int lane);
}

/// <summary>An environment that carries diagnostic reference PCM over the engine's own playback.</summary>
internal interface IEngineDiagnosticPublication
{
    void BindReferencePublisher(Func<FunctionalRequest, float[], CancellationToken, DiagnosticPublication> publisher);
}

/// <summary>A provider-private registry store read and compare-and-set by the eviction of a foreign provider.</summary>
internal interface IForeignPrivateStore
{
    Tree Read(string path);
    void SetMember(string path, string name, Value before, Value after);
    void SetChild(string path, string name, Tree before, Tree after);
}

/// <summary>A qualified provider whose private endpoint membership can be described and evicted.</summary>
internal interface IForeignEndpointEvictionAdapter
{
    string Id { get; }
    string RootPath { get; }
    bool Supports(ForeignAttachment attachment);
    void RequireTakeover(ForeignProviderEndpointState state, string slot, string foreignClsid);
    ForeignProviderEndpointState Describe(string endpoint, Tree current);
}

/// <summary>A named point of a reviewed action where qualification may inject a fault.</summary>
internal interface IQualificationFaultInjector
{
    void Hit(string point, Review review, string directory);
}

/// <summary>The Windows surface a candidate package installation observes and writes.</summary>
internal interface ICandidatePackagePlatform
{
    void RequireAuthority();
    PackageFacts Observe(PackageSpec s);
    void Write(string operand, PackageSpec package, PackageFacts before, Tree? tree, bool remove);
}

/// <summary>The Windows surface a candidate package transition observes, retargets and reads endpoints through.</summary>
internal interface ICandidatePackageTransitionPlatform : ICandidatePackagePlatform
{
    PackageFacts ObserveTransition(PackageSpec s, string? ownOperation = null);
    CurrentState ReadEndpoint(PackageSpec package);
    void Retarget(PackageSpec package, PackageFacts before, Tree after);
}
