/*
 * Runs a UDP SIP phone on SIPSorcery. ConnectAsync builds the transport, user agent and
 * registration, then waits for the PBX to confirm registration. CallAsync, AnswerAsync, Reject,
 * Hangup and SendDtmfAsync move one call at a time through PhoneCallState, and DisconnectAsync or
 * DisposeAsync tears everything down. Connection changes are serialized by a one-slot semaphore
 * and call fields by a monitor lock. Each SIP handler captures a connection generation so events
 * from a closed connection are ignored. A separate call generation lets an awaited call or answer
 * detect that it was ended or replaced meanwhile.
 */
using System.Net;
using System.Threading;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;

namespace HikariDenwaPhone.Core;

/// <summary>
/// Forwards each member to the wrapped session except Start, which observes a cancellation token so
/// an in-flight answer can be abandoned.
/// </summary>
internal sealed class CancellableAnswerMediaSession : IMediaSession
{
    private readonly IMediaSession inner;
    /// <summary>
    /// Comes from the CancellationTokenSource that AnswerAsync creates and disposes; this wrapper
    /// only reads it.
    /// </summary>
    private readonly CancellationToken cancellation;

    public CancellableAnswerMediaSession(IMediaSession inner, CancellationToken cancellation)
    {
        this.inner = inner;
        this.cancellation = cancellation;
    }

    public bool HasText => inner.HasText;
    public bool HasAudio => inner.HasAudio;
    public bool HasVideo => inner.HasVideo;
    public bool IsClosed => inner.IsClosed;
    public SDP? RemoteDescription => inner.RemoteDescription;
    public IPAddress RtpBindAddress => inner.RtpBindAddress;

    /// <summary>
    /// The events attach and detach subscribers directly on the inner session, so handlers see the
    /// inner session's raising behaviour unchanged.
    /// </summary>
    public event Action<string>? OnRtpClosed { add => inner.OnRtpClosed += value; remove => inner.OnRtpClosed -= value; }
    public event Action<IPEndPoint, RTPEvent, RTPHeader>? OnRtpEvent { add => inner.OnRtpEvent += value; remove => inner.OnRtpEvent -= value; }
    public event Action<SDPMediaTypesEnum>? OnTimeout { add => inner.OnTimeout += value; remove => inner.OnTimeout -= value; }
    public SDP? CreateOffer(IPAddress? connectionAddress) => inner.CreateOffer(connectionAddress);
    public SDP? CreateAnswer(IPAddress? connectionAddress) => inner.CreateAnswer(connectionAddress);
    public SetDescriptionResultEnum SetRemoteDescription(SdpType type, SDP description) => inner.SetRemoteDescription(type, description);
    public void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status) => inner.SetMediaStreamStatus(kind, status);
    public Task SendDtmf(byte tone, CancellationToken token) => inner.SendDtmf(tone, token);
    public void Close(string? reason) => inner.Close(reason);

    /// <summary>
    /// If already cancelled, the inner Start is never called. WaitAsync stops the wait on
    /// cancellation but does not stop the inner Start. The last check makes a start that finished
    /// just as cancellation arrived still fail, so the answer is not reported as established.
    /// </summary>
    public async Task Start()
    {
        cancellation.ThrowIfCancellationRequested();
        await inner.Start().WaitAsync(cancellation).ConfigureAwait(false);
        cancellation.ThrowIfCancellationRequested();
    }
}

/// <summary>
/// Stateful wrapper around the SIPSorcery SIPUserAgent.
/// Call state is protected by a lock and connection changes by a gate; network setup is supervised with explicit timeouts.
/// </summary>
public sealed class PhoneClient : IAsyncDisposable
{
    /// <summary>
    /// Monitor locks are reentrant, so EndCall, Reject and SetCall can take _gate again from code
    /// that already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Invoked once for each outgoing or answered call with the current options; the returned
    /// session is closed by EndCall.
    /// </summary>
    private readonly Func<PhoneConnectionOptions, IMediaSession> _mediaFactory;

    private SIPTransport? _transport;
    private SIPUserAgent? _agent;
    private SIPRegistrationUserAgent? _registration;
    private SIPServerUserAgent? _incoming;
    private IMediaSession? _media;
    private PhoneConnectionOptions? _options;
    /// <summary>
    /// Completes true on the first successful registration and false on an early failure.
    /// DisconnectAsync cancels it, so a pending ConnectAsync stops waiting.
    /// </summary>
    private TaskCompletionSource<bool>? _registered;
    private TaskCompletionSource<bool>? _unregistered;
    /// <summary>
    /// Non-null while an answer task is running; Hangup, Reject and EndCall then request
    /// cancellation instead of freeing the call.
    /// </summary>
    private Task<bool>? _pendingAnswer;
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    private CancellationTokenSource? _answerCancellation;
    /// <summary>
    /// Raised by each ConnectAsync and each CloseConnection; handlers compare it with the value
    /// they captured and ignore events from any other connection.
    /// </summary>
    private long _generation;
    /// <summary>
    /// Raised when a call is dialed or an incoming call is accepted, and by every EndCall that
    /// frees a call. An awaiting method that sees a different value knows its call was already
    /// ended.
    /// </summary>
    private long _callGeneration;
    private bool _disposed;

    public RegistrationState RegistrationState { get; private set; }
    public PhoneCallState CallState { get; private set; }
    public int BoundLocalPort { get; private set; }
    public string? RemoteParty { get; private set; }

    public event Action<RegistrationState>? RegistrationStateChanged;
    public event Action<PhoneCallState>? CallStateChanged;
    public event Action<string>? IncomingCall;
    public event Action<string>? Log;
    public event Action<byte>? DtmfReceived;

    public PhoneClient(Func<PhoneConnectionOptions, IMediaSession> mediaFactory)
    {
        _mediaFactory = mediaFactory ?? throw new ArgumentNullException(nameof(mediaFactory));
    }

    public async Task ConnectAsync(PhoneConnectionOptions options, CancellationToken cancellationToken = default)
    {
        // Validate before taking the exclusive lease so a malformed call
        // cannot queue and replace an otherwise healthy registration.
        options.Validate();
        await _connectionGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Only a connect that passed the already-connected check cleans up on failure, so a
        // rejected second call cannot close the live connection.
        var startedHere = false;
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_transport is not null) throw new InvalidOperationException("先に接続を解除してください。");
            startedHere = true;
            _options = options;
            // Each handler below captures this value.
            var generation = ++_generation;
            SetRegistration(RegistrationState.Registering);

            var transport = new SIPTransport();
            _transport = transport;

            // UDP only.
            var channel = new SIPUDPChannel(new IPEndPoint(IPAddress.Parse(options.LocalAddress), options.LocalPort), false);
            transport.AddSIPChannel(channel);
            // With LocalPort 0 the socket gets a system-chosen port, so the port actually bound is
            // read back here.
            BoundLocalPort = channel.ListeningSIPEndPoint.Port;
            var outbound = new SIPEndPoint(
                SIPProtocolsEnum.udp,
                new IPEndPoint(IPAddress.Parse(options.ServerAddress), options.ServerPort));
            var agent = new SIPUserAgent(transport, outbound, true);
            _agent = agent;
            // Blind REFER is intentionally rejected.
            agent.OnTransferRequested += (_, _) => false;
            agent.ClientCallRinging += (_, _) =>
            {
                // Only Dialing moves to Ringing, so a late ringing response cannot revive a call
                // already Ending or Idle. Checked and set under the lock, so a hang-up on another
                // thread cannot fall between the two.
                lock (_gate) { if (generation == _generation && CallState == PhoneCallState.Dialing) SetCall(PhoneCallState.Ringing); }
            };
            // A failed outgoing INVITE ends the call. This is also how an outgoing call left in
            // Ending by Hangup's Cancel returns to Idle.
            agent.ClientCallFailed += (_, _, _) =>
            {
                if (generation != _generation) return;
                WriteLog("発信できませんでした。");
                EndCall();
            };
            agent.OnCallHungup += _ =>
            {
                if (generation == _generation) EndCall();
            };
            agent.ServerCallCancelled += (_, _) =>
            {
                if (generation == _generation) EndCall();
            };
            agent.ServerCallRingTimeout += _ =>
            {
                if (generation == _generation) EndCall();
            };
            agent.OnDtmfTone += (tone, _) =>
            {
                if (generation == _generation) SafeNotify(DtmfReceived, tone);
            };
            // The captured generation lets HandleIncoming answer requests from an older connection
            // with nothing.
            agent.OnIncomingCall += (_, request) => HandleIncoming(generation, request);

        var registration = new SIPRegistrationUserAgent(
            transport,
            options.Extension,
            options.Password,
            $"{options.ServerAddress}:{options.ServerPort}",
            options.RegistrationExpirySeconds,
            8,
            30,
            2,
            true,
            true);
            _registration = registration;
            registration.OutboundProxy = outbound;
            registration.UserAgent = "HikariDenwaPhone";
            // Fresh completions for each connect; CloseConnection nulls them, which makes late
            // handlers' null-conditional calls do nothing.
            _registered = NewCompletion();
            _unregistered = NewCompletion();
            registration.RegistrationSuccessful += (_, _) =>
            {
                // A success that arrives during disconnect must not flip the state back to
                // Registered.
                if (generation != _generation || RegistrationState == RegistrationState.Disconnecting) return;
                SetRegistration(RegistrationState.Registered);
                _registered?.TrySetResult(true);
            };
            registration.RegistrationFailed += (_, _, _) => RegistrationFailed(generation);
            registration.RegistrationTemporaryFailure += (_, _, _) => RegistrationFailed(generation);
            // DisconnectAsync waits up to two seconds for this after stopping the registration.
            registration.RegistrationRemoved += (_, _) => _unregistered?.TrySetResult(true);
            registration.Start();

            // A bad password may be rejected after the transaction timeout. This keeps the UI from waiting forever.
            if (!await _registered.Task.WaitAsync(TimeSpan.FromSeconds(20), cancellationToken).ConfigureAwait(false))
                throw new InvalidOperationException("PBXへの内線登録に失敗しました。接続先・内線番号・パスワードを確認してください。");
            // Reached only when _registered completed true within 20 seconds. A false result
            // throws above, and WaitAsync's TimeoutException goes to the general catch below.
            WriteLog("PBXへ内線登録しました。");
        }
        catch (Exception ex) when (startedHere && ex is not OperationCanceledException)
        {
            // Any non-cancellation error closes the connection, marks Failed and is replaced by
            // one connection error. Cancellation from the token or from DisconnectAsync takes the
            // next catch and is rethrown unchanged.
            CloseConnection();
            SetRegistration(RegistrationState.Failed);
            throw new InvalidOperationException("PBXへ接続できませんでした。接続先・内線番号・パスワードと、このPCのアドレスを確認してください。");
        }
        catch when (startedHere)
        {
            CloseConnection();
            SetRegistration(RegistrationState.Failed);
            throw;
        }
        finally { _connectionGate.Release(); }
    }

    /// <summary>
    /// Before the first success, a failure marks Failed and completes _registered with false so
    /// ConnectAsync fails at once. After a success it counts as a lost registration and the
    /// connection is closed in the background.
    /// </summary>
    private void RegistrationFailed(long generation)
    {
        if (generation != _generation || RegistrationState == RegistrationState.Disconnecting) return;
        var registered = _registered?.Task;
        if (registered?.IsCompletedSuccessfully == true && registered.Result)
        {
            // Not awaited because this runs inside a SIP callback. The task takes the connection
            // gate, so it cannot interleave with a connect or disconnect.
            _ = CloseAfterRegistrationLossAsync(generation);
            return;
        }
        SetRegistration(RegistrationState.Failed);
        _registered?.TrySetResult(false);
        WriteLog("内線登録を確認できません。接続先と認証設定を確認してください。");
    }

    private async Task CloseAfterRegistrationLossAsync(long generation)
    {
        await _connectionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Rechecked because a disconnect or reconnect may have run while this waited for the
            // gate.
            if (generation != _generation || RegistrationState == RegistrationState.Disconnecting) return;
            try { Hangup(); } catch { }
            Task<bool>? answer;
            lock (_gate) answer = _pendingAnswer;
            if (answer is not null)
            {
                // Gives an in-flight answer up to 35 seconds to finish its own cleanup before the
                // agent is disposed; timeouts and errors are ignored.
                try { await answer.WaitAsync(TimeSpan.FromSeconds(35)).ConfigureAwait(false); } catch { }
            }
            CloseConnection();
            SetRegistration(RegistrationState.Failed);
            WriteLog("内線登録の更新に失敗したため接続を閉じました。設定を確認して接続し直してください。");
        }
        finally { _connectionGate.Release(); }
    }

    public async Task DisconnectAsync()
    {
        // Done before taking the gate because ConnectAsync holds it for up to 20 seconds while
        // waiting. Cancelling makes that connect take its cancellation path, close and release.
        _registered?.TrySetCanceled();
        await _connectionGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // With nothing connected, the state is only set to Disconnected, which also clears an
            // earlier Failed.
            if (_transport is null)
            {
                SetRegistration(RegistrationState.Disconnected);
                return;
            }
            SetRegistration(RegistrationState.Disconnecting);
            try
            {
                Hangup();
                Task<bool>? answer; lock (_gate) answer = _pendingAnswer;
                if (answer is not null)
                {
                    try { await answer.WaitAsync(TimeSpan.FromSeconds(35)).ConfigureAwait(false); } catch { }
                }
                // The registration is stopped, then RegistrationRemoved gets two seconds; a
                // TimeoutException is logged below and the close still runs.
                _registration?.Stop(true);
                if (_unregistered is not null) await _unregistered.Task.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                // Some PBXes close unregister silently; ensure resources are still released.
                WriteLog("登録解除の応答を待たずに接続を閉じました。");
            }
            catch
            {
                WriteLog("登録解除の通信を完了できなかったため、接続を閉じました。");
            }
            finally
            {
                // The close runs on every path, whether unregistering succeeded, timed out or
                // failed.
                CloseConnection();
                SetRegistration(RegistrationState.Disconnected);
            }
        }
        finally { _connectionGate.Release(); }
    }

    /// <returns>True when the call was established; false when the other party did not complete it.</returns>
    public async Task<bool> CallAsync(string destination)
    {
        string normalized = PhoneConnectionOptions.NormalizeDestination(destination);
        Task<bool> call; long generation;
        lock (_gate)
        {
            RequireRegistered();
            if (CallState != PhoneCallState.Idle) throw new InvalidOperationException("現在の通話を終了してください。");
            // Saved so the await below can tell whether a hang-up or a newer call changed the call
            // generation meanwhile.
            generation = ++_callGeneration;
            RemoteParty = normalized;
            SetCall(PhoneCallState.Dialing);
            try
            {
                // If the media factory or Call throws, EndCall closes any created media and
                // returns the state to Idle before the error is rethrown.
                _media = _mediaFactory(_options!);
                call = _agent!.Call($"sip:{normalized}@{_options!.ServerAddress}:{_options.ServerPort}", _options.Extension, _options.Password, _media, 45);
            }
            catch { EndCall(); throw new InvalidOperationException("発信の準備に失敗しました。音声機器と接続状態を確認してください。"); }
        }
        try
        {
            // Awaited outside the lock so Hangup and SIP callbacks can run while the call is being
            // set up.
            var established = await call.ConfigureAwait(false);
            lock (_gate)
            {
                // The call was already ended elsewhere, so its state is left alone and false is
                // returned.
                if (generation != _callGeneration) return false;
                // Example: Hangup during Dialing sets Ending and sends Cancel; if the far end
                // still answers, established is true but the state is Ending, so the dialog is
                // hung up, EndCall runs and false is returned.
                if (established && CallState != PhoneCallState.Ending) SetCall(PhoneCallState.InCall);
                else { if (established) _agent?.Hangup(); EndCall(); }
                return established && CallState == PhoneCallState.InCall;
            }
        }
        catch
        {
            // Ends the call only if it is still the current one; the failure becomes one generic
            // error.
            lock (_gate) { if (generation == _callGeneration) EndCall(); }
            throw new InvalidOperationException("発信を完了できませんでした。接続状態を確認してください。");
        }
    }

    private void HandleIncoming(long generation, SIPRequest request)
    {
        lock (_gate)
        {
            // Isolate transport identity, registration and call state so a stale request cannot acquire media.
            if (generation != _generation || _agent is null || _options is null) return;
            var remote = request.RemoteSIPEndPoint;
            // Only requests from the configured server address and port are accepted; others get
            // 403 Forbidden.
            if (remote is null || !remote.Address.Equals(IPAddress.Parse(_options.ServerAddress)) || remote.Port != _options.ServerPort)
            { _transport!.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Forbidden, null)); return; }
            // While not registered, or when a call already exists, the request gets 486 Busy Here.
            if (RegistrationState != RegistrationState.Registered || CallState != PhoneCallState.Idle)
            { _transport!.SendResponseAsync(SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null)); return; }
            // Raising the generation makes awaits still held for an earlier call treat it as
            // ended.
            _callGeneration++;
            _incoming = _agent.AcceptCall(request);
            RemoteParty = SanitizeParty(request.Header.From.FromURI.User);
            SetCall(PhoneCallState.Incoming);
            // Subscribers run on the SIP callback thread with _gate held.
            SafeNotify(IncomingCall, RemoteParty);
        }
    }

    /// <returns>True when the call was answered and established; false when it was cancelled or not completed.</returns>
    public async Task<bool> AnswerAsync()
    {
        Task<bool> answer; long generation; SIPUserAgent answeringAgent; CancellationTokenSource cancellation;
        lock (_gate)
        {
            RequireRegistered();
            if (CallState != PhoneCallState.Incoming || _incoming is null) throw new InvalidOperationException("応答できる着信がありません。");
            // Not incremented here: HandleIncoming already did, and this value identifies the
            // accepted call.
            generation = _callGeneration;
            answeringAgent = _agent!;
            cancellation = new CancellationTokenSource();
            _answerCancellation = cancellation;
            SetCall(PhoneCallState.Answering);
            // A media creation failure is turned into an explicit rejection of the incoming call.
            try
            {
                // The wrapper lets RequestAnswerCancellation abort the media start while the
                // answer is pending.
                _media = new CancellableAnswerMediaSession(_mediaFactory(_options!), cancellation.Token);
                answer = answeringAgent.Answer(_incoming, _media, IPAddress.Parse(_options!.LocalAddress));
                // From here Hangup, Reject and EndCall only cancel, and this method does the
                // cleanup after the answer task returns.
                _pendingAnswer = answer;
            }
            catch
            {
                // _pendingAnswer is not yet set, so Reject sends 486 to the INVITE and ends the
                // call.
                try { Reject(); } catch { }
                _answerCancellation = null;
                cancellation.Dispose();
                throw new InvalidOperationException("応答の準備に失敗しました。音声機器と接続状態を確認してください。");
            }
        }
        try
        {
            var ok = await answer.ConfigureAwait(false);
            lock (_gate)
            {
                // Cleared first so the EndCall calls below free the call instead of requesting
                // cancellation again.
                if (ReferenceEquals(_pendingAnswer, answer)) _pendingAnswer = null;
                if (generation != _callGeneration) return false; // The caller cancelled/ended while awaiting.
                // Cancellation requested while negotiation finished: the dialog is hung up and the
                // call freed, whatever the answer result.
                if (cancellation.IsCancellationRequested)
                {
                    // Cancelled exactly when negotiation finished: tear down established state, including media.
                    try { answeringAgent.Hangup(); }
                    finally { EndCall(); }
                    return false;
                }
                // _incoming is cleared on success so a later Hangup hangs up the dialog instead of
                // rejecting.
                if (ok) { _incoming = null; SetCall(PhoneCallState.InCall); }
                else EndCall();
                return ok;
            }
        }
        catch
        {
            lock (_gate)
            {
                if (ReferenceEquals(_pendingAnswer, answer)) _pendingAnswer = null;
                // Do not report or tear down a new call.
                if (generation != _callGeneration) return false;
                try { answeringAgent.Hangup(); }
                catch { /* The dialog may already have been terminated by the peer/timeout path. */ }
                EndCall();
                // A failure caused by cancellation is reported as false, not as an error.
                if (cancellation.IsCancellationRequested) return false;
            }
            throw new InvalidOperationException("着信への応答を完了できませんでした。接続状態を確認してください。");
        }
        finally
        {
            // The field is cleared only if it still refers to this answer's source.
            lock (_gate) { if (ReferenceEquals(_answerCancellation, cancellation)) _answerCancellation = null; }
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// During a pending answer only cancellation is requested. Otherwise an unanswered call gets
    /// 486 Busy Here, and EndCall runs even when sending fails.
    /// </summary>
    public void Reject()
    {
        lock (_gate)
        {
            var answering = CallState is PhoneCallState.Answering or PhoneCallState.Ending;
            if (answering && _pendingAnswer is not null) { RequestAnswerCancellation(); return; }
            if (_incoming is null) return;
            try { _incoming.Reject(SIPResponseStatusCodesEnum.BusyHere, null, null); }
            catch { throw new InvalidOperationException("着信拒否の通信を完了できませんでした。"); }
            finally { EndCall(); }
        }
    }

    /// <summary>
    /// Checked in order: pending answer, unanswered incoming call, nothing to end, outgoing setup,
    /// established call.
    /// </summary>
    public void Hangup()
    {
        lock (_gate)
        {
            var answering = CallState is PhoneCallState.Answering or PhoneCallState.Ending;
            if (answering && _pendingAnswer is not null) { RequestAnswerCancellation(); return; }
            if (_incoming is not null) { Reject(); return; }
            if (_agent is null || CallState == PhoneCallState.Idle) return;
            var outgoing = CallState is PhoneCallState.Dialing or PhoneCallState.Ringing;
            SetCall(PhoneCallState.Ending);
            // For an outgoing call the state stays Ending after Cancel; EndCall comes from
            // ClientCallFailed or from CallAsync when the call task returns.
            try { if (outgoing) _agent.Cancel(); else { try { _agent.Hangup(); } finally { EndCall(); } } }
            catch { EndCall(); throw new InvalidOperationException("切断の通信を完了できませんでした。"); }
        }
    }

    public async Task SendDtmfAsync(char digit)
    {
        Task transmission;
        lock (_gate)
        {
            if (CallState != PhoneCallState.InCall || _agent is null) throw new InvalidOperationException("通話中だけプッシュ信号を送信できます。");
            // Digits map to their value and '*' and '#' to 10 and 11; for example '7' gives 7. Any
            // other character throws ArgumentException.
            byte tone = digit switch { >= '0' and <= '9' => (byte)(digit - '0'), '*' => 10, '#' => 11, _ => throw new ArgumentException("プッシュ信号は0〜9、＊、＃を指定してください。")};
            // The send starts under the lock so the call cannot end between the check and the
            // start; it is awaited outside.
            try { transmission = _agent.SendDtmf(tone); }
            catch { throw new InvalidOperationException("プッシュ信号を送信できませんでした。"); }
        }
        try { await transmission.ConfigureAwait(false); }
        catch { throw new InvalidOperationException("プッシュ信号を送信できませんでした。"); }
    }

    private void RequireRegistered()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (RegistrationState != RegistrationState.Registered || _agent is null) throw new InvalidOperationException("先にPBXへ接続してください。");
    }

    /// <summary>
    /// Called from inside and outside the lock; the reentrant lock makes both work.
    /// </summary>
    private void EndCall()
    {
        lock (_gate)
        {
            // Preserve a cancellable lifecycle while the accepted 200 OK is still in flight.
            // Resources are cleaned by AnswerAsync after the SIPUserAgent completion returns.
            if (_pendingAnswer is { IsCompleted: false }) { RequestAnswerCancellation(); return; }
            // Raising the generation makes any awaiting CallAsync or AnswerAsync return false
            // without touching state again.
            _callGeneration++;
            var media = _media;
            _media = null;
            _incoming = null;
            RemoteParty = null;
            // A media close error is logged and the state still goes to Idle.
            try { media?.Close("通話終了"); } catch { WriteLog("音声の終了処理を継続しました。"); }
            SetCall(PhoneCallState.Idle);
        }
    }

    private void RequestAnswerCancellation()
    {
        // The state moves to Ending while the answer task winds down; AnswerAsync then moves it to
        // Idle.
        SetCall(PhoneCallState.Ending);
        _answerCancellation?.Cancel();
        // Closing the pending media session makes an in-flight answer observe failure.
        try { _media?.Close("応答中に切断"); } catch { }
    }

    /// <summary>
    /// Field changes happen under the lock, and the captured objects are stopped, disposed and shut
    /// down after it is released, with their errors ignored.
    /// </summary>
    private void CloseConnection()
    {
        SIPRegistrationUserAgent? registration; SIPUserAgent? agent; SIPTransport? transport;
        lock (_gate)
        {
            // Raised first so callbacks fired during teardown see a stale generation and do
            // nothing.
            _generation++;
            _answerCancellation?.Cancel();
            // Dropping the pending answer lets the EndCall below free media at once instead of
            // only requesting cancellation.
            _pendingAnswer = null;
            EndCall();
            registration = _registration; agent = _agent; transport = _transport;
            _registration = null; _agent = null; _transport = null; _options = null;
            _registered = null; _unregistered = null; BoundLocalPort = 0;
        }
        try { registration?.Stop(false); } catch { }
        try { agent?.Dispose(); } catch { }
        try { transport?.Shutdown(); } catch { }
    }

    private void SetRegistration(RegistrationState state)
    {
        // Repeated values raise no event, so subscribers see only real transitions.
        if (RegistrationState == state) return;
        RegistrationState = state;
        SafeNotify(RegistrationStateChanged, state);
    }

    private void SetCall(PhoneCallState state)
    {
        if (CallState == state) return;
        CallState = state;
        SafeNotify(CallStateChanged, state);
    }

    private void WriteLog(string message) => SafeNotify(Log, message);
    /// <summary>
    /// Awaiters of these completions resume asynchronously instead of inline inside the SIP
    /// callback that completes them.
    /// </summary>
    private static TaskCompletionSource<bool> NewCompletion() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Control characters are removed and at most 64 characters kept; for example a user part of
    /// "10", a control character, then "12" becomes "1012". Null or empty returns a fixed label.
    /// </summary>
    private static string SanitizeParty(string? value)
    {
        // SIP URI user can be a phone number/name; drop control characters and limit the length.
        if (string.IsNullOrEmpty(value)) return "番号非通知";
        return new string(value.Where(c => !char.IsControl(c)).Take(64).ToArray());
    }

    // A faulting subscriber must not corrupt SIP dialog/registration state
    // or propagate into the SIP callback.
    private static void SafeNotify<T>(Action<T>? action, T value)
    {
        if (action is null) return;
        foreach (Delegate invocation in action.GetInvocationList())
        {
            try { ((Action<T>)invocation)(value); } catch { /* observer isolation */ }
        }
    }

    /// <summary>
    /// The flag is set once under the lock; later calls return at once, and ConnectAsync and
    /// RequireRegistered then throw ObjectDisposedException.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        lock (_gate) { if (_disposed) return; _disposed = true; }
        await DisconnectAsync().ConfigureAwait(false);
    }
}
