/*
 * Reads an encoded flag value as enabled, disabled or unknown. SameActive uses that reading to
 * decide whether a prior applied state and a current state keep the same active contract. It
 * compares one flag by meaning rather than encoding, then passes a normalized current state to
 * ContractResolver.
 */
namespace V40;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

internal static class ContractSemantics
{
    internal enum SystemEffects { Unknown=0, Enabled=1, Disabled=2 }
    /// <summary>
    /// A null value counts as Enabled, and a type other than 4 or any byte count other than four is
    /// Unknown. For example, bytes 01 00 00 00 read as little-endian 1 and give Disabled, while 02
    /// 00 00 00 gives Unknown.
    /// </summary>
    internal static SystemEffects Bypass(Value value)
    {
        if (value == null) return SystemEffects.Enabled;
        if (value.Type != 4) return SystemEffects.Unknown;
        try
        {
            var bytes = Convert.FromBase64String(value.Bytes);
            if (bytes.Length != 4) return SystemEffects.Unknown;
            return BinaryPrimitives.ReadUInt32LittleEndian(bytes) switch
            {
                0u => SystemEffects.Enabled,
                1u => SystemEffects.Disabled,
                _ => SystemEffects.Unknown
            };
        }
        catch (FormatException) { return SystemEffects.Unknown; }
    }
    internal static bool Enabled(Value value) => Bypass(value) == SystemEffects.Enabled;
    internal static bool Equivalent(Value left, Value right)
    {
        var a = Bypass(left);
        // An Unknown left side never matches, so two unreadable values are not equivalent even
        // when identical.
        return a != SystemEffects.Unknown && a == Bypass(right);
    }
    internal static bool SameActive(ContractProvenance prior, ContractState current)
    {
        const string key = "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5";
        const string systemMaster = "{c876062a-a276-4ed6-b15b-3962e69007f8},2";
        var oldEffective = prior.Applied.Snapshot.Fx.Values.GetValueOrDefault(key);
        var newEffective = current.Snapshot.Fx.Values.GetValueOrDefault(key);
        if (!Equivalent(oldEffective, newEffective) || !CandidateProfile.SameOperands(prior.Applied.Snapshot.Fx, current.Snapshot.Fx)) return false;
        var sameEffective = new SortedDictionary<string, Value>(current.Snapshot.Fx.Values);
        // Putting the prior flag value into the current values, or removing the key when it was
        // absent, lets the resolver see only differences other than this flag's encoding.
        if (oldEffective == null) sameEffective.Remove(key); else sameEffective[key] = oldEffective;
        var normalized = current with { Snapshot = current.Snapshot with { Fx = current.Snapshot.Fx with { Values = sameEffective } } };
        var external = ContractResolver.ExternalNow(prior, normalized); var recognized = ContractResolver.Resolve(external, prior.Contract.Capabilities);
        // The second key's property value must compare equal with == in the prior applied and
        // current properties.
        return ContractRoles.RequiredProperties(prior, current) && ContractResolver.SameContract(prior, external, recognized) && prior.Applied.Properties.Values.GetValueOrDefault(systemMaster) == current.Properties.Values.GetValueOrDefault(systemMaster);
    }
}
