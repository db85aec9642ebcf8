/*
 * Decides which named values under one endpoint's properties path count as inputs, and compares
 * registry trees only over those values. Update rebuilds the set from the contract's dependencies
 * on that path, leaving out observations. A dependency with no value name makes the whole tree
 * count. The set is replaced as one immutable record through Volatile, so Consumes and
 * AuthorityChanged each work from a single consistent snapshot even while Update runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace V40;

internal sealed class PropertySourceInputs
{
    /// <summary>
    /// Names that are always inputs: each Update starts again from this list, so they can never be
    /// dropped.
    /// </summary>
    private static readonly string[] core =
    [
        "{f19f064d-082c-4e27-bc73-6882a1bb8e4c},0", "{c876062a-a276-4ed6-b15b-3962e69007f8},2",
        "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},0", "{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},4",
        "{78c34fc8-104a-4aca-9ea4-524d52996e57},256"
    ];

    private string cph;
    private Inputs inputs;

    public PropertySourceInputs(string endpoint)
    {
        cph = endpoint;
        // Until the first Update, only the fixed names count and the whole tree does not.
        inputs = new Inputs(false, core.ToHashSet(StringComparer.OrdinalIgnoreCase));
    }

    internal void Update(ContractProvenance provenance)
    {
        // A null provenance gives no dependencies, which resets the set to the fixed names alone;
        // path matching ignores case.
        var dependencies = provenance is null ? [] : ContractRoles.Dependencies(provenance.External, provenance.Contract)
            .Where(d => d.Path.Equals(EffectPolicyIntent.PropertiesPath(cph), StringComparison.OrdinalIgnoreCase) &&
                d.Use != DependencyUse.Observation).ToArray();
        // For example, dependencies named "A" and unnamed give Whole true and Names of the fixed
        // list plus "A".
        Volatile.Write(ref inputs, new Inputs(dependencies.Any(d => d.ValueName is null),
            core.Concat(dependencies.Where(d => d.ValueName is not null).Select(d => d.ValueName!))
            .ToHashSet(StringComparer.OrdinalIgnoreCase)));
    }

    internal bool Consumes(string name)
    {
        Inputs current = Volatile.Read(in inputs);
        // When Whole is set, every name is consumed, even one absent from Names.
        return current.Whole || current.Names.Contains(name);
    }

    internal bool AuthorityChanged(Tree before, Tree after)
    {
        Inputs current = Volatile.Read(in inputs);
        // The snapshot is read once so both trees are projected with the same inputs.
        return !RegistryState.Equal(Project(before, current), Project(after, current));
    }

    /// <summary>
    /// Keeps only listed values and drops all children, so changes outside the inputs or in subkeys
    /// compare as equal.
    /// </summary>
    private static Tree Project(Tree value, Inputs current) => current.Whole ? value : value with
    {
        Values = new(value.Values.Where(p => current.Names.Contains(p.Key))
            .ToDictionary(p => p.Key, p => p.Value), StringComparer.OrdinalIgnoreCase),
        Children = new(StringComparer.OrdinalIgnoreCase)
    };

    private sealed record Inputs(bool Whole, HashSet<string> Names);
}
