/*
 * Declares availability, intent-authority and runtime-readiness enums; the first member of each is
 * its default.
 */
namespace NorreVio.V38.Foundation;
public enum Availability{Present,Unavailable,BindingUnresolved}
public enum IntentAuthority{Current,PreviousContractGeneration}
public enum RuntimeReadiness{Unknown,Ready,Stale,Suspended}
