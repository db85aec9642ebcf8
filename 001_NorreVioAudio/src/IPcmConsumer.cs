using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

/// <summary>Consumes a prepared stream.</summary>
public interface IPcmConsumer
{ Task ConsumeAsync(ControlledPlayback playback, CancellationToken cancellation); }
