/*
 * Turns a completed execution into a successor receipt. It checks the effect against the reviewed
 * plan and its activation, publishes the effect to the owner store, re-reads the endpoint and
 * renders its row. It then chooses the next operation kind, prepares the next plan, and saves both
 * the preparation and the receipt as JSON in the given directory. Timings are marked after
 * publication, rendering and preparation.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;

namespace V40;

record A7Receipt(string Endpoint, string Operation, string EffectHash, long PublicationRevision, Row Rendered, OperationKind NextKind, string NextPreparationHash, bool Usable, Timing[] Timings);

sealed class SuccessorCoordinator
{
    readonly OwnerStore store;
    internal SuccessorCoordinator(OwnerStore s) => store = s;
    internal A7Receipt Complete(Review review, ExecutionResult result, IEndpointPlatform platform, string directory, Action<Row> render, FilePin payload = null, Func<CurrentState, (ContractState State, FilePin[] ProviderPins)> nativeBaseline = null, Func<CurrentState, ContractState, ForeignProviderEndpointState> privateEviction = null)
    {
        var timings = new Timings();
        // With no direct effect there is nothing to publish, so this throws before any store or
        // platform call.
        var effect = result.Effect ?? throw new IOException("No direct effect: successor cannot be fabricated");
        // Require only the association independently proved by the receipt; public acquisition remains false.
        Evidence.Require(effect.PlanHash==review.PlanHash && effect.Operation==review.Plan.Id && effect.ActivationHash==Evidence.Digest(result.Activation) && result.Activation.Status=="COMPLETED_DIAGNOSTIC_NOT_ACQUIRED","Invalid local effect/activation authority");var pub=store.Publish(effect,review.Plan.Before.Owner);
        // The fresh platform read is overlaid with the just-published owner, and the row's state
        // comes from the device's "state" value read as an int.
        timings.Mark("SuccessorPublication","observed");var current=platform.Read(effect.Endpoint) with {Owner=pub.Owner};var row=Presentation.Project(effect.Endpoint,pub.Owner,current.Contract.Device["state"].GetValue<int>(),false,false);render(row);timings.Mark("Render","observed");
        // A published owner leads to Remove; otherwise foreign processing seen in the contract
        // leads to Replace, and anything else leads to Integrate.
        var kindA7 = pub.Owner != null ? OperationKind.Remove : ForeignProcessing.Observe(current.Contract).Present ? OperationKind.Replace : OperationKind.Integrate;
        // A native baseline is requested only for Replace when a delegate is supplied; otherwise
        // the state is null and there are no extra pins.
        var baseline = kindA7 == OperationKind.Replace && nativeBaseline != null ? nativeBaseline(current) : (null, Array.Empty<FilePin>());
        var a7Baseline=baseline.State;
        // When Replace has no baseline after a reviewed Remove, the removed owner's applied
        // contract can serve as one, but only if device and driver shape still match.
        if(kindA7==OperationKind.Replace && a7Baseline==null && review.Plan.Kind==OperationKind.Remove)
        {
            var completedOwner=review.Plan.Before.Owner;
            if(completedOwner is not null)
            {
                Evidence.Require(RestoreStatus.SameDevice(completedOwner.Contract.Applied.Device, current.Contract.Device) && ContractResolver.DriverShape(completedOwner.Contract.Applied.Device)==ContractResolver.DriverShape(current.Contract.Device),"Completed Remove native provenance cannot transfer endpoint/driver identity");
                a7Baseline=ForeignOwnership.NativeBaseline(current,completedOwner);
            }
        }
        var eviction=a7Baseline==null?null:privateEviction?.Invoke(current,a7Baseline);
        // The pins are the reviewed plan's pins plus the baseline's provider pins, deduplicated,
        // and the activation is recomputed for this endpoint while keeping the reviewed
        // qualification.
        var next=Planner.Prepare(kindA7,OpenFailures.Without(current),review.Plan.Activation.WindowsBuild,review.Plan.Pins.Concat(baseline.Item2).Distinct().ToArray(),payload,null,kindA7==OperationKind.Replace,a7Baseline,eviction) with {Activation = Planner.Strategy(effect.Endpoint,review.Plan.Activation.WindowsBuild,kindA7==OperationKind.Replace) with{Qualification=review.Plan.Activation.Qualification}};timings.Mark("ActualNextPreparationA7","observed");
        // The receipt stores digests of the effect and the next preparation, which tie it to both
        // saved files.
        var receipt=new A7Receipt(effect.Endpoint,effect.Operation,Evidence.Digest(effect),pub.Revision,row,kindA7,Evidence.Digest(next),true,timings.Values.ToArray());Evidence.Save(Path.Combine(directory,"next-preparation.json"),next);Evidence.Save(Path.Combine(directory,"a7.json"),receipt);return receipt;
    }
}
