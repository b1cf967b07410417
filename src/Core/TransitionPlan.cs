namespace BigScale.Core;


public enum BoundaryAction
{
    None,
    Restore
}

public enum OwnershipState
{
    Idle,
    Probing,
    Owned,
    Faulted,
    Disabled,
    Unsupported
}

// Tracks whether the temporal upscale stage is owned and which action the next
// camera boundary must take.
public sealed class TransitionPlan
{
    private BoundaryAction _pending = BoundaryAction.None;
    private bool _commitRequested;

    public OwnershipState State { get; private set; } = OwnershipState.Idle;
    public string Reason { get; private set; } = "waiting for a supported camera";
    public bool OwnsRendering => State == OwnershipState.Owned;
    public bool Faulted => State == OwnershipState.Faulted;

    // True only while owned with no restore pending.
    public bool MayReplace => State == OwnershipState.Owned && _pending != BoundaryAction.Restore;

    // Request the commit for the next camera boundary. Ignored once owned or stopped.
    public void RequestCommit()
    {
        // Unsupported, Disabled and Faulted are terminal here; only Enable leaves them, and an
        // owned plan needs no second commit.
        if (State is OwnershipState.Unsupported or OwnershipState.Disabled or OwnershipState.Faulted ||
            State == OwnershipState.Owned)
        {
            return;
        }

        _commitRequested = true;
        // The plan stays in Probing until CommitDone, so CommitPending holds true only between
        // request and commit.
        State = OwnershipState.Probing;
        Reason = "capability probe answered; committing at the next camera boundary";
    }

    public bool CommitPending => _commitRequested && State == OwnershipState.Probing;

    // Returns and clears the action due at this boundary.
    public BoundaryAction OnBoundary()
    {
        // Handing out the action clears it, so a Restore is acted on at one boundary only, never
        // at two.
        BoundaryAction action = _pending;
        _pending = BoundaryAction.None;
        return action;
    }

    // Consumes a requested commit unless the plan has stopped.
    public bool TryBeginCommit()
    {
        if (!_commitRequested)
        {
            return false;
        }

        // A stop that lands after the request but before the boundary still wins over the commit.
        if (State is OwnershipState.Disabled or OwnershipState.Faulted or OwnershipState.Unsupported)
        {
            return false;
        }

        // The request is cleared before the commit runs, so one request yields at most one commit
        // attempt.
        _commitRequested = false;
        return true;
    }

    public void CommitDone()
    {
        State = OwnershipState.Owned;
        Reason = "replacing the temporal upscale stage";
    }

    public void Fail(string reason)
    {
        State = OwnershipState.Faulted;
        Reason = reason;
        _commitRequested = false;
        // Every stop queues a Restore, so the next boundary hands the stage back and MayReplace
        // turns false right away.
        _pending = BoundaryAction.Restore;
    }

    public void Disable(string reason)
    {
        State = OwnershipState.Disabled;
        Reason = reason;
        _commitRequested = false;
        _pending = BoundaryAction.Restore;
    }

    public void Unsupported(string reason)
    {
        State = OwnershipState.Unsupported;
        Reason = reason;
        _commitRequested = false;
        _pending = BoundaryAction.Restore;
    }

    // Releases the current temporal state so it can be acquired again for a new
    // output shape.
    public void Reacquire(string reason)
    {
        if (State is OwnershipState.Disabled or OwnershipState.Faulted or OwnershipState.Unsupported)
        {
            return;
        }

        // Unlike Enable, this keeps a terminal state and its reason untouched.
        State = OwnershipState.Probing;
        Reason = reason;
        _commitRequested = false;
        _pending = BoundaryAction.Restore;
    }

    // Starts over: the next boundary restores, then probing begins again.
    public void Enable(string reason)
    {
        // Enable is the one path out of Disabled, Faulted or Unsupported; a Restore still runs
        // first.
        _commitRequested = false;
        _pending = BoundaryAction.Restore;
        State = OwnershipState.Probing;
        Reason = reason;
    }

    public void Wait(string reason)
    {
        if (State == OwnershipState.Owned)
        {
            return;
        }

        // A failure, a kill switch or an unsupported answer keeps its own reason.
        if (State is OwnershipState.Disabled or OwnershipState.Faulted or OwnershipState.Unsupported)
        {
            return;
        }

        State = OwnershipState.Probing;
        Reason = reason;
    }
}
