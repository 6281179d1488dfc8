/*
 * Runs pairs of PhoneClient instances through the kamailio PBX to check calls end to end:
 * answering, DTMF both ways and hangup, reject and cancel, calls to absent or busy extensions, and
 * an INVITE sent straight to a phone. Each test registers extensions of its own. States that the
 * other side's messages bring about are polled with Until. States that a call on the same client
 * sets are asserted at once.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using static HikariDenwaPhone.Core.Tests.PbxFixture;

namespace HikariDenwaPhone.Core.Tests;

/// <summary>
/// Joining the PBX collection gives the class the PbxFixture, so the PBX listens on 5070 before any
/// test. xUnit runs the collection's tests one at a time.
/// </summary>
[Collection("PBX")]
public class CallTests
{
    [Fact]
    public async Task ACallIsAnsweredCarriesDtmfBothWaysAndEndsOnHangup()
    {
        await using var caller = await ConnectAsync("201");
        await using var callee = await ConnectAsync("202");
        // Events may be raised on the SIP receive thread, so concurrent queues hold them. The
        // caller's queue must end up exactly Dialing, Ringing, InCall, with no state repeated or
        // skipped.
        var callerStates = new ConcurrentQueue<PhoneCallState>();
        caller.CallStateChanged += callerStates.Enqueue;
        string? from = null;
        callee.IncomingCall += party => from = party;
        var toCaller = new ConcurrentQueue<byte>();
        var toCallee = new ConcurrentQueue<byte>();
        caller.DtmfReceived += toCaller.Enqueue;
        callee.DtmfReceived += toCallee.Enqueue;

        // The task is held, not awaited, because its result comes only after the callee answers.
        var call = caller.CallAsync("202");
        await Until(() => callee.CallState == PhoneCallState.Incoming);
        Assert.Equal("201", from);
        Assert.True(await callee.AnswerAsync());
        Assert.True(await call);
        Assert.Equal([PhoneCallState.Dialing, PhoneCallState.Ringing, PhoneCallState.InCall], callerStates);
        Assert.Equal(PhoneCallState.InCall, callee.CallState);

        await caller.SendDtmfAsync('5');
        await callee.SendDtmfAsync('#');
        await Until(() => toCallee.Count == 1 && toCaller.Count == 1);
        // Tones arrive as RFC 4733 event codes: '5' gives 5 and '#' gives 11.
        Assert.Equal([(byte)5], toCallee);
        Assert.Equal([(byte)11], toCaller);

        caller.Hangup();
        // Hangup sets the caller to Idle at once, but the callee becomes Idle only when its
        // messages arrive.
        Assert.Equal(PhoneCallState.Idle, caller.CallState);
        await Until(() => callee.CallState == PhoneCallState.Idle);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ARejectedOrCancelledCallFailsAndBothEndIdle(bool rejected)
    {
        // Each case uses its own pair of extensions.
        await using var caller = await ConnectAsync(rejected ? "211" : "213");
        await using var callee = await ConnectAsync(rejected ? "212" : "214");
        var call = caller.CallAsync(rejected ? "212" : "214");
        await Until(() => callee.CallState == PhoneCallState.Incoming && caller.CallState == PhoneCallState.Ringing);
        // In both cases the call ends before anyone answers, and CallAsync gives false.
        if (rejected) callee.Reject();
        else caller.Hangup();
        Assert.False(await call);
        Assert.Equal(PhoneCallState.Idle, caller.CallState);
        await Until(() => callee.CallState == PhoneCallState.Idle);
    }

    [Fact]
    public async Task ACallToAnExtensionNotRegisteredOrDisconnectedFails()
    {
        var log = new List<string>();
        await using var caller = await ConnectAsync("221", log);
        // Extension 229 is never registered, and 222 registers and then disconnects. Both calls
        // give false and each logs the same line.
        Assert.False(await caller.CallAsync("229"));
        await using var gone = await ConnectAsync("222");
        await gone.DisconnectAsync();
        Assert.False(await caller.CallAsync("222"));
        Assert.Equal(2, log.Count(line => line == "発信できませんでした。"));
        Assert.Equal(PhoneCallState.Idle, caller.CallState);
    }

    [Fact]
    public async Task ACallToAPhoneInACallFails()
    {
        await using var caller = await ConnectAsync("231");
        await using var callee = await ConnectAsync("232");
        await using var third = await ConnectAsync("233");
        var call = caller.CallAsync("232");
        await Until(() => callee.CallState == PhoneCallState.Incoming);
        Assert.True(await callee.AnswerAsync());
        Assert.True(await call);
        // A third phone calling 232 mid-call fails, and the call already up stays InCall.
        Assert.False(await third.CallAsync("232"));
        Assert.Equal(PhoneCallState.InCall, callee.CallState);
    }

    [Fact]
    public async Task AnInviteFromAnotherAddressThanThePbxIsForbidden()
    {
        await using var phone = await ConnectAsync("241");
        var incoming = false;
        phone.IncomingCall += _ => incoming = true;
        using var stranger = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var invite = "INVITE sip:241@127.0.0.1 SIP/2.0\r\nVia: SIP/2.0/UDP 127.0.0.1;branch=z9hG4bKstranger\r\n"
            + "From: <sip:999@127.0.0.1>;tag=1\r\nTo: <sip:241@127.0.0.1>\r\nCall-ID: stranger\r\nCSeq: 1 INVITE\r\nContent-Length: 0\r\n\r\n";
        var data = Encoding.UTF8.GetBytes(invite);
        await stranger.SendAsync(data, new IPEndPoint(IPAddress.Loopback, phone.BoundLocalPort));
        // The five-second limit makes a missing response fail the test instead of hanging it.
        var response = await stranger.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.StartsWith("SIP/2.0 403 ", Encoding.UTF8.GetString(response.Buffer));
        Assert.False(incoming);
        Assert.Equal(PhoneCallState.Idle, phone.CallState);
    }
}
