/*
 * Decides which member variant each operation gets, in Sequential or Random mode. An operation
 * first reserves a variant through Reserve or AssignReplacement, and ReconcileSequential may later
 * move that reservation. Consume then marks the variant as started and releases it, or Release
 * drops it without starting. The queued list sets whose turn it is in sequential mode. Every
 * release completes the Changed task, so waiting callers can check again.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Audio;

internal sealed class SelectionCycle
{
    /// <summary>
    /// Variants started in the current cycle; actualOrder keeps the order in which they were first
    /// started.
    /// </summary>
    private readonly HashSet<Guid> consumed = [];
    private readonly Dictionary<Guid, Guid> reservations = [];
    private readonly List<Guid> queued = [], actualOrder = [];
    /// <summary>
    /// previousOrder and previousEligible describe the last cycle whose eligible variants were all
    /// started.
    /// </summary>
    private Guid[] previousEligible = [], cycleEligible = [], previousOrder = [];
    private TaskCompletionSource changed;
    public SelectionCycle(SelectionMode mode, IEnumerable<Guid> members, Guid? lastStarted = null)
    {
        Mode=mode; Members=members.ToArray(); changed=Signal(); LastStarted=lastStarted;
    }
    internal SelectionMode Mode { get; } internal Guid[] Members { get; }
    private int next;
    private static TaskCompletionSource Signal()=>new(TaskCreationOptions.RunContinuationsAsynchronously);
    internal Task Changed=>changed.Task;
    /// <summary>
    /// The task is swapped before the old one completes, so a waiter that awaits Changed again gets
    /// the new, pending task.
    /// </summary>
    private void Pulse(){var previous=changed;changed=Signal();previous.TrySetResult();}
    internal Guid? LastStarted { get; private set; }
    /// <summary>
    /// Sequential mode needs the same member order; the other modes compare only the set of ids.
    /// </summary>
    internal bool Matches(SlotDocument slot)=>Mode==slot.Mode&&(Mode==SelectionMode.Sequential ? Members.SequenceEqual(slot.Variants.Select(v=>v.Id)) : new HashSet<Guid>(Members).SetEquals(slot.Variants.Select(v=>v.Id)));
    internal Guid? Reserved(Guid operation)=>reservations.TryGetValue(operation,out var id) ? id : null;
    internal bool IsTurn(Guid operation)=>Mode!=SelectionMode.Sequential||Members.Length==1||queued.FirstOrDefault()==operation;
    internal bool IsReplacementTurn(Guid operation,HashSet<Guid> replaced)=>Mode!=SelectionMode.Sequential||Members.Length==1||queued.FirstOrDefault(id=>!replaced.Contains(id))==operation;
    /// <summary>
    /// Rotates the members to start at the cursor: with members A, B, C and next 1, this yields B,
    /// C, A.
    /// </summary>
    private IEnumerable<Guid> SequentialOrder()=>Members.Skip(next).Concat(Members.Take(next));
    internal Guid? ReplacementCandidate(HashSet<Guid> eligible)
    {
        var selected=SequentialOrder().FirstOrDefault(id=>eligible.Contains(id)&&!consumed.Contains(id));
        // FirstOrDefault returns Guid.Empty when nothing matches; a lone eligible variant is still
        // returned even if it was already consumed.
        return selected!=Guid.Empty ? selected : eligible.Count==1 ? eligible.Single() : null;
    }
    internal void AssignReplacement(Guid operation,Guid variant)
    { reservations[operation]=variant; if(!queued.Contains(operation)) queued.Add(operation); }
    internal Guid? Reserve(Guid operation,HashSet<Guid> eligible,Random random)
    {
        if(eligible.Count==0) return null;
        if(eligible.Count==1)
        {
            var only=eligible.Single();
            reservations[operation]=only;
            if(!queued.Contains(operation)) queued.Add(operation);
            return only;
        }
        var candidates=eligible.Except(consumed).ToHashSet();
        // A new cycle starts only when nothing unconsumed remains and no reservation is
        // outstanding.
        if(candidates.Count==0&&reservations.Count==0) { if(actualOrder.Count>0&&cycleEligible.All(consumed.Contains)) { previousOrder=actualOrder.ToArray();previousEligible=cycleEligible;} consumed.Clear();actualOrder.Clear();candidates.UnionWith(eligible); }
        if(actualOrder.Count==0&&reservations.Count==0) cycleEligible=Members.Where(eligible.Contains).ToArray();
        candidates.ExceptWith(reservations.Values);
        if(Mode==SelectionMode.Random&&actualOrder.Count==0)
        {
            if(LastStarted is Guid excluded) candidates.Remove(excluded);
            // With at least three eligible variants matching the last full cycle, that cycle's
            // first pick cannot open this one.
            if(eligible.Count>=3&&previousEligible.ToHashSet().SetEquals(eligible)&&previousOrder.Length>0) candidates.Remove(previousOrder[0]);
        }
        if(candidates.Count==0) return null;
        var order=Mode==SelectionMode.Sequential ? SequentialOrder() : Members;
        var allowed=order.Where(candidates.Contains).ToArray();
        var selected=Mode==SelectionMode.Sequential ? allowed[0] : allowed[random.Next(allowed.Length)];
        reservations[operation]=selected;
        if(!queued.Contains(operation)) queued.Add(operation);
        return selected;
    }
    internal Guid? ReconcileSequential(Guid operation,HashSet<Guid> eligible)
    {
        if(Mode!=SelectionMode.Sequential||!IsTurn(operation)) return Reserved(operation);
        var desired=SequentialOrder().FirstOrDefault(id=>eligible.Contains(id)&&!consumed.Contains(id));
        if(desired==Guid.Empty&&eligible.Count==1) desired=eligible.Single();
        if(desired==Guid.Empty) return Reserved(operation);
        // A reservation is required, because any other operation that holds the desired variant is
        // given this operation's previous variant in a swap.
        if(!reservations.TryGetValue(operation,out var previous)) return null;
        var occupied=reservations.FirstOrDefault(p=>p.Key!=operation&&p.Value==desired);
        if(occupied.Key!=Guid.Empty) reservations[occupied.Key]=previous;
        reservations[operation]=desired;
        return desired;
    }
    /// <summary>
    /// Passing terminal as false keeps the operation's place in the queue.
    /// </summary>
    internal void Release(Guid operation,bool terminal=true){reservations.Remove(operation);if(terminal) queued.Remove(operation);Pulse();}
    internal void Consume(Guid operation,Guid id)
    {
        if(Reserved(operation)!=id) throw new InvalidOperationException("Start does not own its reservation.");
        if(consumed.Add(id)) actualOrder.Add(id);
        LastStarted=id;
        // For example, the member at index 2 of 3 sets next to 0.
        if(Mode==SelectionMode.Sequential)next=(Array.IndexOf(Members,id)+1)%Members.Length;
        Release(operation);
    }
}
