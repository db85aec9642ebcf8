/*
 * Names a value at a path, why it is depended on, and an optional use.
 */
namespace V40;
using System.Text.Json;
using System.Text.Json.Serialization;

internal record ContractDependency(string Path, string ValueName, string Reason, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DependencyUse? Use = null);
