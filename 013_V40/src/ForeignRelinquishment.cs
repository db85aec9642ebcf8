/*
 * Two records: a relinquishment binding owner, source operation and revision, observed contract
 * and private state; and an ownership observation with reason.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace V40;
internal record ForeignRelinquishment(EndpointOwner Owner,string SourceOperation,long SourceRevision,ContractState Observed,ForeignProviderEndpointState Private,DateTime Utc);
internal record ForeignOwnershipObservation(CurrentState State,bool Relinquished,string Reason);
