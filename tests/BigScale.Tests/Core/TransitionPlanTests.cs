/*
 * Walks TransitionPlan through its ownership states. A request leads to exactly one commit and
 * then ownership. Fail and Unsupported are terminal. Disable, Enable and Reacquire each queue a
 * Restore that OnBoundary hands out once.
 */
using BigScale.Core;
using Xunit;

namespace BigScale.Tests.Core;

public class TransitionPlanTests
{
    [Fact]
    public void OneRequestYieldsOneCommitAndOwnership()
    {
        var plan = new TransitionPlan();
        // A request moves the plan to Probing with a commit pending, but replacing is not allowed
        // until the commit finishes.
        plan.RequestCommit();
        Assert.Equal(OwnershipState.Probing, plan.State);
        Assert.True(plan.CommitPending);
        Assert.False(plan.MayReplace);

        // Only the first TryBeginCommit for a request succeeds.
        Assert.True(plan.TryBeginCommit());
        Assert.False(plan.TryBeginCommit());
        // Finishing the commit grants ownership and replacement and clears the pending request.
        plan.CommitDone();
        Assert.True(plan.OwnsRendering);
        Assert.True(plan.MayReplace);
        Assert.False(plan.CommitPending);

        // An owned plan ignores further requests and waits.
        plan.RequestCommit();
        plan.Wait("waiting");
        Assert.False(plan.TryBeginCommit());
        Assert.Equal(OwnershipState.Owned, plan.State);
    }

    [Fact]
    public void AStopQueuesOneRestoreAndCancelsTheRequest()
    {
        var plan = new TransitionPlan();
        plan.RequestCommit();
        // A failure cancels the pending request and makes the plan faulted.
        plan.Fail("device lost");
        Assert.True(plan.Faulted);
        Assert.False(plan.TryBeginCommit());
        // The failure queues a single Restore; the next boundary has nothing to do.
        Assert.Equal(BoundaryAction.Restore, plan.OnBoundary());
        Assert.Equal(BoundaryAction.None, plan.OnBoundary());

        // Terminal: requests, waits and reacquires leave the failure and its reason alone.
        plan.RequestCommit();
        plan.Wait("waiting");
        plan.Reacquire("resized");
        Assert.Equal(OwnershipState.Faulted, plan.State);
        Assert.Equal("device lost", plan.Reason);
        Assert.Equal(BoundaryAction.None, plan.OnBoundary());

        // Unsupported is terminal too: a wait for a camera does not reopen the commit.
        plan = new TransitionPlan();
        plan.Unsupported("mode unsupported");
        plan.Wait("waiting for a supported camera");
        plan.RequestCommit();
        Assert.Equal(OwnershipState.Unsupported, plan.State);
        Assert.False(plan.TryBeginCommit());
    }

    [Fact]
    public void EnableLeavesAStopButRestoresFirst()
    {
        var plan = new TransitionPlan();
        plan.Disable("off");
        // This boundary takes the Restore queued by Disable.
        plan.OnBoundary();
        // Enable moves the plan back to Probing with the new reason and queues another Restore for
        // the next boundary.
        plan.Enable("on");
        Assert.Equal(OwnershipState.Probing, plan.State);
        Assert.Equal("on", plan.Reason);
        Assert.Equal(BoundaryAction.Restore, plan.OnBoundary());
        plan.RequestCommit();
        Assert.True(plan.CommitPending);
    }

    [Fact]
    public void ReacquireHandsBackAnOwnedStage()
    {
        var plan = new TransitionPlan();
        plan.RequestCommit();
        plan.TryBeginCommit();
        plan.CommitDone();
        // Reacquiring an owned plan returns it to Probing, takes away replacement and any pending
        // commit, and queues a Restore.
        plan.Reacquire("output resized");
        Assert.Equal(OwnershipState.Probing, plan.State);
        Assert.False(plan.MayReplace);
        Assert.False(plan.CommitPending);
        Assert.Equal(BoundaryAction.Restore, plan.OnBoundary());
    }
}
