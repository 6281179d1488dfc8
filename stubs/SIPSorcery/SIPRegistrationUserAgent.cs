// Stand-in for the SIPSorcery package's registration agent (namespace SIPSorcery.SIP.App), which the
// NuGet registry here does not serve: REGISTER with digest credentials, refreshed before it expires.
namespace SIPSorcery.SIP.App;

public sealed class SIPRegistrationUserAgent
{
    private readonly SIPTransport _transport;
    private readonly string _username;
    private readonly string _password;
    private readonly string _server;
    private readonly int _expiry;
    private readonly int _attemptTimeout;
    private readonly int _retryInterval;
    private readonly int _maxAttempts;
    private readonly bool _exitOnUnequivocalFailure;
    private readonly bool _sendUsernameInContact;
    private readonly string _callId = SIPHeader.NewId();
    private readonly string _tag = SIPHeader.NewId();
    private int _cseq;
    private CancellationTokenSource? _running;

    public SIPRegistrationUserAgent(SIPTransport transport, string username, string password, string server, int expiry,
        int attemptTimeoutSeconds, int retryIntervalSeconds, int maxRegistrationAttempts, bool exitOnUnequivocalFailure, bool sendUsernameInContact)
    {
        _transport = transport;
        _username = username;
        _password = password;
        _server = server;
        _expiry = expiry;
        _attemptTimeout = attemptTimeoutSeconds;
        _retryInterval = retryIntervalSeconds;
        _maxAttempts = maxRegistrationAttempts;
        _exitOnUnequivocalFailure = exitOnUnequivocalFailure;
        _sendUsernameInContact = sendUsernameInContact;
    }

    public SIPEndPoint? OutboundProxy { get; set; }
    public string? UserAgent { get; set; }
    private string AddressOfRecord => $"sip:{_username}@{_server}";

    public event Action<string, SIPResponse>? RegistrationSuccessful;
    public event Action<string, SIPResponse?, string>? RegistrationFailed;
    public event Action<string, SIPResponse?, string>? RegistrationTemporaryFailure;
    public event Action<string, SIPResponse>? RegistrationRemoved;

    public void Start()
    {
        _running = new CancellationTokenSource();
        _ = RunAsync(_running.Token);
    }

    /// <summary>Stops refreshing; with unregister, also removes the binding with Expires 0.</summary>
    public void Stop(bool unregister)
    {
        _running?.Cancel();
        if (unregister) _ = UnregisterAsync();
    }

    private async Task RunAsync(CancellationToken stop)
    {
        var temporaryFailures = 0;
        while (true)
        {
            var response = await RegisterAsync(_expiry).ConfigureAwait(false);
            if (stop.IsCancellationRequested) return;
            var wait = TimeSpan.FromSeconds(_retryInterval);
            if (response?.Status is >= 200 and < 300)
            {
                temporaryFailures = 0;
                // Refreshed at four fifths of the expiry, so the binding never lapses between two.
                wait = TimeSpan.FromSeconds(_expiry * 0.8);
                RegistrationSuccessful?.Invoke(AddressOfRecord, response);
            }
            else if (response is null || response.Status >= 500)
            {
                RegistrationTemporaryFailure?.Invoke(AddressOfRecord, response, response is null ? "応答がありません。" : response.Reason);
                if (++temporaryFailures >= _maxAttempts) return;
            }
            else
            {
                // In this stub a 423 Interval Too Brief counts as a final failure like any other
                // 3xx to 4xx answer, and the REGISTER is never sent again with the server's
                // Min-Expires, unlike SIPSorcery, which takes the larger expiry and registers
                // again.
                RegistrationFailed?.Invoke(AddressOfRecord, response, response.Reason);
                if (_exitOnUnequivocalFailure) return;
            }
            try { await Task.Delay(wait, stop).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task UnregisterAsync()
    {
        var response = await RegisterAsync(0).ConfigureAwait(false);
        if (response?.Status is >= 200 and < 300) RegistrationRemoved?.Invoke(AddressOfRecord, response);
    }

    /// <summary>One REGISTER, answering one challenge with credentials; a second challenge is returned as the answer.</summary>
    private async Task<SIPResponse?> RegisterAsync(int expiry)
    {
        SIPResponse? challenge = null;
        while (true)
        {
            var request = SIPRequest.Create(_transport, "REGISTER", $"sip:{_server}", $"<{AddressOfRecord}>;tag={_tag}", $"<{AddressOfRecord}>",
                _callId, Interlocked.Increment(ref _cseq));
            var contact = _transport.LocalSIPEndPoint;
            request.Header.Add("Contact", _sendUsernameInContact ? $"<sip:{_username}@{contact}>" : $"<sip:{contact}>");
            request.Header.Add("Expires", expiry.ToString());
            if (UserAgent is not null) request.Header.Add("User-Agent", UserAgent);
            if (challenge is not null) SIPDigest.Authorize(request, challenge, _username, _password);
            var response = await _transport.SendRequestAsync(OutboundProxy!, request, TimeSpan.FromSeconds(_attemptTimeout)).ConfigureAwait(false);
            if (challenge is not null || response?.Status is not (401 or 407)) return response;
            challenge = response;
        }
    }
}
