/*
 * Runs a reviewed plan end to end: it verifies the review, reserves the action under the state
 * directory and applies the direct effect. It then records that effect and completes successor
 * work before closing the reservation as complete.
 */
namespace V40;
internal static class ReviewedActions
{
 internal static EngineActionResult Execute(Review review,IEndpointPlatform platform,string state,string directory,FilePin payload,Action<Row> render,IQualificationFaultInjector? qualification=null,Func<CurrentState,(ContractState Contract,FilePin[] Payloads)>? nativeBaseline=null,Func<CurrentState,ContractState,ForeignProviderEndpointState>? privateEviction=null)
 {
  qualification??=NoFaultInjector.Instance;Planner.Verify(review,true);var plan=review.Plan;Evidence.Require(plan.PriorRemoval==null,"Previous-generation Foreign processing requires reviewed Replace; Remove requires current V40.3 ownership");platform.RequireExecutionAuthority();
  using(var reservation=ActionReservation.Begin(state,review,directory)){
   Applicability applicability=new(Path.Combine(state,"applicability"));ExecutionResult direct=new ActivationExecutor(applicability).Execute(review,platform,directory,true,qualification);
   // With no effect, the reservation is closed as rolled back or unmutated only when no recovery
   // is pending; with recovery it is left unclosed. Both returned flags are false.
   if(direct.Effect==null){ if(direct.Activation.Recovery==null){if(direct.Activation.Status=="ROLLED_BACK_UNCOMMITTED")reservation.CloseRolledBack(direct);else reservation.CloseUnmutated(direct);}return new(plan.Endpoint,plan.Id,direct.Activation.Status,false,false,directory);}
   qualification.Hit("AfterDirectEffectBeforePublication",review,directory);
   // The truth book records the effect before the successor coordinator runs, and the reservation
   // is completed only after the coordinator returns.
   new TruthBook(Path.Combine(state,"truth")).Direct(direct.Effect,applicability.Current(plan.Endpoint));var final=new SuccessorCoordinator(new OwnerStore(Path.Combine(state,"owners"))).Complete(review,direct,platform,directory,render,payload,nativeBaseline,privateEviction);reservation.Complete(final,directory);
   return new(plan.Endpoint,plan.Id,direct.Activation.Status,true,final.Usable,directory);
  }
 }
}
