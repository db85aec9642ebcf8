/*
 * Records describing a strategy's preservation choice, preserved child slots, and policies.
 */
namespace V40;

internal record ChildPreservation(int Slot, string Clsid, string Relationship);
internal record StrategyDimensions(string Preservation, ChildPreservation[] Children,
  string ModePolicy, string EffectPolicy, string ResourceRequirement);
