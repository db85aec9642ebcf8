/*
 * Declares the data passed through native consumer enrollment and release: options, an enrolled
 * instance, a released connection that projects its identity for the engine, a blittable identity
 * struct shared with native code, and an internal record of one accepted connection.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading.Channels;
namespace V40.NativeTransport
{
    public sealed record EnrollmentOptions(string PipeName, string MappingDirectory,
        int ControlTimeoutMs, int PollMs, int MaximumConsumers, long ByteBudget, uint MaximumScratchFrames);
    public sealed record EnrolledInstance(Guid Instance, EndpointBinding Endpoint, Identity Identity,
        double Rate, uint Channels, uint MaximumFrames, Producer Producer)
    {
        /// <summary>
        /// Init-only and outside the positional parameters, so construction does not require them
        /// and they stay 0 unless set in an object initializer.
        /// </summary>
        public uint ProcessId { get; init; }
        public long ProcessBirth { get; init; }
    };
    public sealed record ReleasedConnection(Guid Instance, EndpointBinding Endpoint, Identity Identity,
        string Criterion, long Tick)
    {
        /// <summary>
        /// Builds a new value on every read, passing all nine Identity fields in their declared
        /// order.
        /// </summary>
        public EngineConnectionIdentity ConnectionIdentity => new EngineConnectionIdentity(
            Identity.Session0, Identity.Session1, Identity.Consumer0, Identity.Consumer1, Identity.Epoch,
            Identity.Binding0, Identity.Binding1, Identity.Binding2, Identity.Binding3);
    };
}
namespace V40.NativeTransport
{
    /// <summary>The blittable connection identity shared with the native consumer: session, consumer, epoch and binding digest.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Identity
    {
        /// <summary>
        /// Sequential layout keeps these nine ulongs in this order, 72 bytes with no padding, so
        /// reordering or adding fields changes the layout native code sees.
        /// </summary>
        public ulong Session0, Session1, Consumer0, Consumer1, Epoch, Binding0, Binding1, Binding2, Binding3;
    }
}
namespace V40
{
    /// <summary>One exact accepted native consumer connection of an endpoint binding.</summary>
    internal sealed record NativeConnection(PlaybackBinding Binding, Guid Instance, ProcessIdentity Process,
        Guid Session, Guid Consumer, ulong Epoch, uint Abi, int Rate, int Channels, bool Connected);
}
