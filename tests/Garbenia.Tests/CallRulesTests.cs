using Garbenia.Services;

namespace Garbenia.Tests;

public sealed class CallRulesTests
{
    [Fact]
    public void RegistrationRetriesBackOffToAMinuteAndIgnoreStaleAttempts()
    {
        var state = new RegistrationState();
        var delays = new List<double>();
        for (var attempt = 0; attempt < 8; attempt++)
            delays.Add(state.Lost(state.Start(recovering: true))!.Value.TotalSeconds);
        Assert.Equal([1, 2, 4, 8, 16, 32, 60, 60], delays);

        var stale = state.Start(recovering: false);
        var current = state.Start(recovering: false);
        Assert.Equal(RegistrationUpdate.Ignored, state.Success(stale, inCall: false));
        Assert.Null(state.Lost(stale));
        Assert.Equal(RegistrationUpdate.Idle, state.Success(current, inCall: false));
        Assert.Equal(RegistrationUpdate.Renewed, state.Success(current, inCall: true));
        // A success resets the backoff.
        Assert.Equal(1, state.Lost(current)!.Value.TotalSeconds);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task TransferSucceedsOnlyWithBothTheAcceptAndTheMatchingNotify(bool notifyFirst)
    {
        var confirmed = 0;
        var transfer = new ReferSubscription(7, () => confirmed++);
        const string Frag = "message/sipfrag;version=2.0";

        // A NOTIFY for another REFER, or one without an id, says nothing about this one.
        transfer.Notify("refer;id=8", Frag, "SIP/2.0 200 OK", allowMissingId: false);
        transfer.Notify("refer", Frag, "SIP/2.0 200 OK", allowMissingId: false);
        if (notifyFirst) transfer.Notify("refer;id=7", Frag, "SIP/2.0 200 OK", false);
        else transfer.Response(202);
        transfer.Notify("refer;id=7", Frag, "SIP/2.0 100 Trying", false);
        Assert.False(transfer.Result.IsCompleted);
        if (notifyFirst) transfer.Response(202);
        else transfer.Notify("refer;id=7", Frag, "SIP/2.0 200 OK", false);

        Assert.True(await transfer.Result);
        Assert.Equal(1, confirmed);
    }

    [Fact]
    public async Task TransferFailsOnARefusalAFailedNotifyOrATimeout()
    {
        var refused = new ReferSubscription(1);
        refused.Response(403);
        Assert.False(await refused.Result);

        var failed = new ReferSubscription(2);
        failed.Response(202);
        failed.Notify("refer;id=2", "message/sipfrag", "SIP/2.0 486 Busy Here", false);
        Assert.False(await failed.Result);

        var confirmed = false;
        var silent = new ReferSubscription(3, () => confirmed = true);
        silent.Response(202);
        Assert.False(await silent.WaitAsync(TimeSpan.FromMilliseconds(50)));
        // A late NOTIFY cannot turn a timed-out transfer into a success.
        silent.Notify("refer;id=3", "message/sipfrag", "SIP/2.0 200 OK", false);
        Assert.False(await silent.Result);
        Assert.False(confirmed);
    }
}
