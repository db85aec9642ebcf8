using NorreVio.Core.Contracts;

namespace NorreVio.Input;

/// One item of the observer's ordered stream: a key event, a relative mouse movement of the
/// current radial session, the release that ends that session, or a discontinuity that voids it.
public sealed record ObservedInput(
    KeyboardObservation? Keyboard = null,
    RelativeMouseObservation? Mouse = null,
    RadialReleaseObservation? Release = null,
    string? Discontinuity = null);

/// The controlling key of a radial session went up; every mouse movement before it is already in
/// the stream when OrderingValid.
public sealed record RadialReleaseObservation(Guid Source, long ReleaseSequence, bool OrderingValid);
