/*
 * Immutable inputs for reviewing a recovery and any reenable authorization.
 */
namespace V40;

record RecoveryReview(string Endpoint,string Operation,string CurrentScopeHash,int CurrentState,long ExternalIntentSequence,bool ExplicitlyAuthorizeReenable,string ExternalIntentEvidence);
