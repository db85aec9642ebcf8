/*
 * Bundles strings, file pins, integers and a timestamp into one immutable positional record
 * compared by value.
 */
using System;

namespace V40;

/// <summary>
/// Record equality compares Binaries by array reference, not element by element.
/// </summary>
internal record PlaybackGate(
    string Operation,
    string Endpoint,
    string Run,
    string Generation,
    string OwnerHash,
    long PriorApplicability,
    FilePin Inputs,
    FilePin Sample,
    FilePin[] Binaries,
    string ContractHash,
    string SharedHash,
    int Rate,
    int Channels,
    int Frames,
    DateTime PreparedUtc,
    string EvidenceClass);
