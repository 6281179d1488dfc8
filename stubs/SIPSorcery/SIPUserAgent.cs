// Stand-in for the SIPSorcery package's call agents (namespace SIPSorcery.SIP.App), which the NuGet
// registry here does not serve: one call at a time, placed or answered through the PBX, with its
// dialog's BYE, CANCEL and REFER, and DTMF through the media session.
using System.Net;
using SIPSorcery.Net;

namespace SIPSorcery.SIP.App;

public interface IMediaSession
{
    bool HasText { get; }
    bool HasAudio { get; }
    bool HasVideo { get; }
    bool IsClosed { get; }
    SDP? RemoteDescription { get; }
    IPAddress RtpBindAddress { get; }
    event Action<string>? OnRtpClosed;
    event Action<IPEndPoint, RTPEvent, RTPHeader>? OnRtpEvent;
    event Action<SDPMediaTypesEnum>? OnTimeout;
    SDP? CreateOffer(IPAddress? connectionAddress);
    SDP? CreateAnswer(IPAddress? connectionAddress);
    SetDescriptionResultEnum SetRemoteDescription(SdpType type, SDP description);
    void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status);
    Task SendDtmf(byte tone, CancellationToken token);
    void Close(string? reason);
    Task Start();
}

/// <summary>The answering side of one incoming INVITE, from its provisional responses to its final one.</summary>
public sealed class SIPServerUserAgent
{
    private readonly SIPTransport _transport;
    private readonly string _tag = SIPHeader.NewId();
    private int _final;

    internal SIPServerUserAgent(SIPTransport transport, SIPRequest request)
    {
        _transport = transport;
        Request = request;
    }

    internal SIPRequest Request { get; }

    /// <summary>A response to the INVITE; all but 100 carry this side's To tag.</summary>
    internal SIPResponse Response(SIPResponseStatusCodesEnum status, string? reason = null)
    {
        var response = SIPResponse.GetResponse(Request, status, reason);
        if (status != SIPResponseStatusCodesEnum.Trying) response.Header["To"] += ";tag=" + _tag;
        return response;
    }

    /// <summary>True for the first final response only: an INVITE has one.</summary>
    internal bool TakeFinal() => Interlocked.Exchange(ref _final, 1) == 0;

    public void Reject(SIPResponseStatusCodesEnum failureStatus, string? reasonPhrase, string[]? customHeaders)
    {
        if (!TakeFinal()) return;
        var response = Response(failureStatus, reasonPhrase);
        foreach (var header in customHeaders ?? [])
        {
            var parts = header.Split(':', 2);
            response.Header.Add(parts[0].Trim(), parts[1].Trim());
        }
        _transport.SendResponseAsync(response);
    }
}

public sealed class SIPUserAgent : IDisposable
{
    /// <summary>How long an incoming call rings unanswered before it is given up with 480.</summary>
    private static readonly TimeSpan ServerRingTimeout = TimeSpan.FromSeconds(60);

    private readonly SIPTransport _transport;
    private readonly SIPEndPoint _outboundProxy;
    private readonly bool _isExclusive;
    private SIPRequest? _invite;
    private SIPServerUserAgent? _ringing;
    private Dialog? _dialog;
    private IMediaSession? _media;
    private uint? _lastDtmfTimestamp;

    /// <summary>The From and To that this side sends in the dialog, and where the other side takes requests.</summary>
    private sealed record Dialog(string CallId, string Local, string Remote, string RemoteTarget)
    {
        public int CSeq { get; set; } = 100;
    }

    /// <param name="isExclusive">Whether new calls on the transport are this agent's; without, it takes only its own dialog's requests.</param>
    public SIPUserAgent(SIPTransport transport, SIPEndPoint outboundProxy, bool isExclusive)
    {
        _transport = transport;
        _outboundProxy = outboundProxy;
        _isExclusive = isExclusive;
        transport.RequestReceived += OnRequest;
    }

    public event Func<string, SIPRequest, bool>? OnTransferRequested;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallRinging;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action<SIPRequest>? OnCallHungup;
    public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;
    public event Action<SIPServerUserAgent>? ServerCallRingTimeout;
    public event Action<byte, int>? OnDtmfTone;
    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;

    /// <returns>True when the call is answered and its media started.</returns>
    public async Task<bool> Call(string dst, string username, string password, IMediaSession mediaSession, int ringTimeout)
    {
        _media = mediaSession;
        var from = $"<sip:{username}@{_outboundProxy}>;tag={SIPHeader.NewId()}";
        var callId = SIPHeader.NewId();
        var offer = mediaSession.CreateOffer(null)!.ToString();
        SIPResponse? challenge = null;
        for (var cseq = 1; ; cseq++)
        {
            var invite = SIPRequest.Create(_transport, "INVITE", dst, from, $"<{dst}>", callId, cseq);
            invite.Header.Add("Contact", $"<sip:{username}@{_transport.LocalSIPEndPoint}>");
            invite.Header.Add("Content-Type", "application/sdp");
            invite.Body = offer;
            if (challenge is not null) SIPDigest.Authorize(invite, challenge, username, password);
            _invite = invite;
            SIPResponse? response;
            using (new Timer(_ => Cancel(), null, TimeSpan.FromSeconds(ringTimeout), Timeout.InfiniteTimeSpan))
            {
                // Past the ring timeout the CANCEL's 487 is awaited for as long as RFC 3261's Timer B.
                response = await _transport.SendRequestAsync(_outboundProxy, invite, TimeSpan.FromSeconds(ringTimeout + 32),
                    provisional => { if (provisional.Status is 180 or 183) ClientCallRinging?.Invoke(this, provisional); }).ConfigureAwait(false);
            }
            _invite = null;
            if (response is null)
            {
                ClientCallFailed?.Invoke(this, "応答がありません。", null);
                return false;
            }
            if (response.Status >= 300)
            {
                // A final failure is acknowledged in the INVITE's own transaction, through the PBX.
                _transport.Send(_outboundProxy, InTransaction(invite, "ACK", response.Header["To"]!));
                if (response.Status is 401 or 407 && challenge is null)
                {
                    challenge = response;
                    continue;
                }
                ClientCallFailed?.Invoke(this, $"{response.Status} {response.Reason}", response);
                return false;
            }
            var dialog = new Dialog(callId, from, response.Header["To"]!, SIPHeader.UriOf(response.Header["Contact"]!));
            _dialog = dialog;
            // The 2xx's ACK goes straight to the answering phone, like every request in the dialog.
            Send(dialog, "ACK", cseq);
            if (mediaSession.SetRemoteDescription(SdpType.answer, SDP.ParseSDPDescription(response.Body)) != SetDescriptionResultEnum.OK)
            {
                Hangup();
                return false;
            }
            mediaSession.OnRtpEvent += OnRtpEvent;
            await mediaSession.Start().ConfigureAwait(false);
            return true;
        }
    }

    /// <summary>Cancels the outgoing INVITE in progress; its 487 then ends the call.</summary>
    public void Cancel()
    {
        if (_invite is { } invite) _transport.Send(_outboundProxy, InTransaction(invite, "CANCEL", invite.Header["To"]!));
    }

    /// <summary>An ACK or CANCEL for an INVITE, which shares its Via branch, From, Call-ID and CSeq number.</summary>
    private static SIPRequest InTransaction(SIPRequest invite, string method, string to)
    {
        var request = new SIPRequest(method, invite.URI);
        request.Header.CopyFrom(invite.Header, "Via", "Max-Forwards", "From", "Call-ID");
        request.Header.Add("To", to);
        request.Header.Add("CSeq", $"{invite.CSeq} {method}");
        return request;
    }

    public void Hangup()
    {
        if (Interlocked.Exchange(ref _dialog, null) is { } dialog) Send(dialog, "BYE", ++dialog.CSeq);
        _media?.Close("通話終了");
    }

    public Task SendDtmf(byte tone) => _media!.SendDtmf(tone, CancellationToken.None);

    /// <summary>Sends 100 Trying and 180 Ringing for an incoming INVITE, and rings until it is answered, rejected or cancelled.</summary>
    public SIPServerUserAgent AcceptCall(SIPRequest inviteRequest)
    {
        var uas = new SIPServerUserAgent(_transport, inviteRequest);
        _ringing = uas;
        _transport.SendResponseAsync(uas.Response(SIPResponseStatusCodesEnum.Trying));
        _transport.SendResponseAsync(uas.Response(SIPResponseStatusCodesEnum.Ringing));
        _ = Task.Delay(ServerRingTimeout).ContinueWith(_ =>
        {
            if (!uas.TakeFinal()) return;
            _transport.SendResponseAsync(uas.Response(SIPResponseStatusCodesEnum.TemporarilyUnavailable));
            ServerCallRingTimeout?.Invoke(uas);
        }, TaskScheduler.Default);
        return uas;
    }

    /// <returns>True when the call is answered and its media started; false when no audio format is in common or the call already ended.</returns>
    public async Task<bool> Answer(SIPServerUserAgent uas, IMediaSession mediaSession, IPAddress publicIpAddress)
    {
        var invite = uas.Request;
        if (mediaSession.SetRemoteDescription(SdpType.offer, SDP.ParseSDPDescription(invite.Body)) != SetDescriptionResultEnum.OK)
        {
            uas.Reject(SIPResponseStatusCodesEnum.NotAcceptableHere, null, null);
            return false;
        }
        if (!uas.TakeFinal()) return false;
        var ok = uas.Response(SIPResponseStatusCodesEnum.Ok);
        // The request URI is the Contact this phone registered, since the PBX looked it up.
        ok.Header.Add("Contact", $"<{invite.URI}>");
        ok.Header.Add("Content-Type", "application/sdp");
        ok.Body = mediaSession.CreateAnswer(publicIpAddress)!.ToString();
        _media = mediaSession;
        _dialog = new Dialog(invite.CallId, ok.Header["To"]!, invite.Header["From"]!, SIPHeader.UriOf(invite.Header["Contact"]!));
        await _transport.SendResponseAsync(ok).ConfigureAwait(false);
        mediaSession.OnRtpEvent += OnRtpEvent;
        await mediaSession.Start().ConfigureAwait(false);
        return true;
    }

    private void Send(Dialog dialog, string method, int cseq)
    {
        var request = SIPRequest.Create(_transport, method, dialog.RemoteTarget, dialog.Local, dialog.Remote, dialog.CallId, cseq);
        _transport.Send(new SIPURI(dialog.RemoteTarget).ToSIPEndPoint(), request);
    }

    private void OnRequest(SIPRequest request)
    {
        var inDialog = request.CallId == _dialog?.CallId;
        switch (request.Method)
        {
            case "ACK":
                break;
            case "INVITE" when _isExclusive:
                OnIncomingCall?.Invoke(this, request);
                break;
            case "CANCEL" when _ringing is { } uas && request.CallId == uas.Request.CallId:
                Respond(request, SIPResponseStatusCodesEnum.Ok);
                if (!uas.TakeFinal()) break;
                _transport.SendResponseAsync(uas.Response(SIPResponseStatusCodesEnum.RequestTerminated));
                ServerCallCancelled?.Invoke(uas, request);
                break;
            case "BYE" when inDialog:
                _dialog = null;
                Respond(request, SIPResponseStatusCodesEnum.Ok);
                _media?.Close("相手が切断");
                OnCallHungup?.Invoke(request);
                break;
            case "REFER" when inDialog:
                // The stand-in carries out no transfer, so an agreed one is answered as not implemented.
                var agreed = OnTransferRequested?.Invoke(request.Header["Refer-To"] ?? "", request) == true;
                Respond(request, agreed ? SIPResponseStatusCodesEnum.NotImplemented : SIPResponseStatusCodesEnum.Decline);
                break;
            default:
                if (_isExclusive || inDialog) Respond(request, SIPResponseStatusCodesEnum.CallLegTransactionDoesNotExist);
                break;
        }
    }

    private void Respond(SIPRequest request, SIPResponseStatusCodesEnum status) =>
        _transport.SendResponseAsync(SIPResponse.GetResponse(request, status, null));

    /// <summary>Each event comes in several packets that share a timestamp; the first end packet reports it.</summary>
    private void OnRtpEvent(IPEndPoint remote, RTPEvent rtpEvent, RTPHeader header)
    {
        if (!rtpEvent.EndOfEvent || header.Timestamp == _lastDtmfTimestamp) return;
        _lastDtmfTimestamp = header.Timestamp;
        OnDtmfTone?.Invoke(rtpEvent.EventID, rtpEvent.Duration);
    }

    public void Dispose() => _transport.RequestReceived -= OnRequest;
}
