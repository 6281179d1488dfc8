// Stand-in for the SIPSorcery package (namespace SIPSorcery.SIP), which the NuGet registry here does
// not serve: SIP messages as RFC 3261 text over one UDP socket, with the members PhoneClient calls.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SIPSorcery.SIP;

public enum SIPProtocolsEnum { udp }

/// <summary>The values are the status codes, and the names give the reason phrases.</summary>
public enum SIPResponseStatusCodesEnum
{
    Trying = 100,
    Ringing = 180,
    Ok = 200,
    Forbidden = 403,
    TemporarilyUnavailable = 480,
    CallLegTransactionDoesNotExist = 481,
    BusyHere = 486,
    RequestTerminated = 487,
    NotAcceptableHere = 488,
    NotImplemented = 501,
    Decline = 603,
}

public sealed class SIPEndPoint
{
    /// <param name="protocol">UDP, the only one here.</param>
    public SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint) => EndPoint = endPoint;

    internal IPEndPoint EndPoint { get; }
    public IPAddress Address => EndPoint.Address;
    public int Port => EndPoint.Port;
    public override string ToString() => EndPoint.ToString();
}

public sealed class SIPURI
{
    private readonly string _text;

    public SIPURI(string text) => _text = text;

    /// <summary>The part between "sip:" and "@"; null where the URI names no user.</summary>
    public string? User => _text.IndexOf('@') is var at and > 0 ? _text[(_text.IndexOf(':') + 1)..at] : null;

    /// <summary>Where a request to this URI goes: its host and port, 5060 where it names none.</summary>
    internal SIPEndPoint ToSIPEndPoint()
    {
        var host = _text[(_text.IndexOf('@') + 1)..].Split(';')[0];
        if (host.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) host = host[4..];
        return new(SIPProtocolsEnum.udp, IPEndPoint.Parse(host.Contains(':') ? host : host + ":5060"));
    }

    public override string ToString() => _text;
}

public sealed class SIPFromHeader
{
    private readonly string _value;

    public SIPFromHeader(string value) => _value = value;

    public SIPURI FromURI => new(SIPHeader.UriOf(_value));
}

public sealed class SIPHeader
{
    private readonly List<KeyValuePair<string, string>> _fields = [];

    public SIPFromHeader From => new(this["From"] ?? "");

    /// <summary>The first field of that name; setting one replaces every field of that name.</summary>
    internal string? this[string name]
    {
        get => _fields.FirstOrDefault(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        set
        {
            _fields.RemoveAll(f => f.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (value is not null) _fields.Add(new(name, value));
        }
    }

    internal void Add(string name, string value) => _fields.Add(new(name, value));

    internal void CopyFrom(SIPHeader other, params string[] names)
    {
        foreach (var field in other._fields.Where(f => names.Contains(f.Key, StringComparer.OrdinalIgnoreCase))) _fields.Add(field);
    }

    /// <summary>The URI of a name-addr such as "Name" &lt;sip:100@host&gt;;tag=1, or of a bare URI.</summary>
    internal static string UriOf(string value)
    {
        var open = value.IndexOf('<');
        return open >= 0 ? value[(open + 1)..value.IndexOf('>', open)] : value.Split(';')[0].Trim();
    }

    internal static string NewId() => Guid.NewGuid().ToString("N")[..16];

    public override string ToString() => string.Concat(_fields.Select(f => $"{f.Key}: {f.Value}\r\n"));
}

public abstract class SIPMessage
{
    public SIPHeader Header { get; } = new();
    internal string Body { get; set; } = "";

    /// <summary>For a received message, where it came from; for a response made to send, where it goes.</summary>
    public SIPEndPoint? RemoteSIPEndPoint { get; internal set; }

    internal string CallId => Header["Call-ID"] ?? "";
    internal string CSeqMethod => (Header["CSeq"] ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";

    /// <summary>The branch of the top Via, which with the CSeq method names the transaction.</summary>
    internal string TransactionKey => Regex.Match(Header["Via"] ?? "", @"branch=([^;,\s]+)").Groups[1].Value + " " + CSeqMethod;

    internal abstract string StartLine { get; }

    public override string ToString()
    {
        Header["Content-Length"] = Encoding.UTF8.GetByteCount(Body).ToString();
        return $"{StartLine}\r\n{Header}\r\n{Body}";
    }

    internal static SIPMessage Parse(string text, SIPEndPoint from)
    {
        var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var lines = text[..(end < 0 ? text.Length : end)].Split("\r\n");
        var first = lines[0].Split(' ', 3);
        SIPMessage message = first[0] == "SIP/2.0"
            ? new SIPResponse(int.Parse(first[1]), first.ElementAtOrDefault(2) ?? "")
            : new SIPRequest(first[0], first[1]);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0) message.Header.Add(line[..colon].Trim(), line[(colon + 1)..].Trim());
        }
        message.Body = end < 0 ? "" : text[(end + 4)..];
        message.RemoteSIPEndPoint = from;
        return message;
    }
}

public sealed class SIPRequest : SIPMessage
{
    internal SIPRequest(string method, string uri)
    {
        Method = method;
        URI = uri;
    }

    internal string Method { get; }
    internal string URI { get; }
    internal int CSeq => int.Parse((Header["CSeq"] ?? "0").Split(' ')[0]);
    internal override string StartLine => $"{Method} {URI} SIP/2.0";

    /// <summary>A new request with a transaction of its own, sent from the transport's socket.</summary>
    internal static SIPRequest Create(SIPTransport transport, string method, string uri, string from, string to, string callId, int cseq)
    {
        var request = new SIPRequest(method, uri);
        request.Header.Add("Via", $"SIP/2.0/UDP {transport.LocalSIPEndPoint};branch=z9hG4bK{SIPHeader.NewId()};rport");
        request.Header.Add("Max-Forwards", "70");
        request.Header.Add("From", from);
        request.Header.Add("To", to);
        request.Header.Add("Call-ID", callId);
        request.Header.Add("CSeq", $"{cseq} {method}");
        return request;
    }
}

public sealed class SIPResponse : SIPMessage
{
    internal SIPResponse(int status, string reason)
    {
        Status = status;
        Reason = reason;
    }

    internal int Status { get; }
    internal string Reason { get; }
    internal override string StartLine => $"SIP/2.0 {Status} {Reason}";

    public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reason)
    {
        var response = new SIPResponse((int)status, reason ?? Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " "));
        response.Header.CopyFrom(request.Header, "Via", "From", "To", "Call-ID", "CSeq");
        response.RemoteSIPEndPoint = request.RemoteSIPEndPoint;
        return response;
    }
}

public sealed class SIPUDPChannel
{
    private readonly UdpClient _socket;
    private volatile bool _closed;

    /// <param name="useDualMode">Only an IPv6 socket has a dual mode; this stand-in is IPv4 only, so it goes unused.</param>
    public SIPUDPChannel(IPEndPoint endPoint, bool useDualMode)
    {
        _socket = new UdpClient(endPoint);
        ListeningSIPEndPoint = new(SIPProtocolsEnum.udp, (IPEndPoint)_socket.Client.LocalEndPoint!);
    }

    public SIPEndPoint ListeningSIPEndPoint { get; }

    internal void Send(SIPEndPoint to, SIPMessage message)
    {
        var data = Encoding.UTF8.GetBytes(message.ToString());
        _socket.Send(data, data.Length, to.EndPoint);
    }

    internal async Task ReceiveAsync(Action<SIPMessage> handle)
    {
        while (true)
        {
            UdpReceiveResult datagram;
            try { datagram = await _socket.ReceiveAsync().ConfigureAwait(false); }
            // Windows reports an ICMP port unreachable on the next receive; the socket stays usable.
            catch (SocketException) when (!_closed) { continue; }
            catch { return; }
            // A datagram that is not SIP, or a handler that fails, must not stop the receiving.
            try { handle(SIPMessage.Parse(Encoding.UTF8.GetString(datagram.Buffer), new(SIPProtocolsEnum.udp, datagram.RemoteEndPoint))); }
            catch { }
        }
    }

    internal void Close()
    {
        _closed = true;
        _socket.Dispose();
    }
}

public sealed class SIPTransport
{
    private readonly ConcurrentDictionary<string, (TaskCompletionSource<SIPResponse> Final, Action<SIPResponse>? Provisional)> _transactions = new();
    private readonly ConcurrentDictionary<string, SIPResponse?> _answered = new();
    private SIPUDPChannel? _channel;

    /// <summary>Each agent on this transport sees every request and takes its own.</summary>
    internal event Action<SIPRequest>? RequestReceived;

    internal SIPEndPoint LocalSIPEndPoint => _channel!.ListeningSIPEndPoint;

    public void AddSIPChannel(SIPUDPChannel channel)
    {
        _channel = channel;
        _ = channel.ReceiveAsync(message =>
        {
            if (message is SIPRequest { Method: "ACK" } ack) RequestReceived?.Invoke(ack);
            else if (message is SIPRequest request)
            {
                // A request sent again, as the PBX does when no answer came soon enough, gets its last
                // response again and is not handed on as a new one (RFC 3261 17.2).
                var key = request.TransactionKey;
                if (!_answered.TryAdd(key, null))
                {
                    if (_answered.TryGetValue(key, out var last) && last is not null) Send(last.RemoteSIPEndPoint!, last);
                    return;
                }
                _ = Task.Delay(TimeSpan.FromSeconds(32)).ContinueWith(_ => _answered.TryRemove(key, out var _), TaskScheduler.Default);
                RequestReceived?.Invoke(request);
            }
            // A response that matches no waiting transaction, such as the 200 to a CANCEL, is dropped.
            else if (message is SIPResponse response && _transactions.TryGetValue(response.TransactionKey, out var transaction))
            {
                if (response.Status < 200) transaction.Provisional?.Invoke(response);
                else transaction.Final.TrySetResult(response);
            }
        });
    }

    internal void Send(SIPEndPoint to, SIPMessage message) => _channel!.Send(to, message);

    /// <summary>Sends a request and waits for its final response; null when none came in time.</summary>
    internal async Task<SIPResponse?> SendRequestAsync(SIPEndPoint to, SIPRequest request, TimeSpan timeout, Action<SIPResponse>? provisional = null)
    {
        var key = request.TransactionKey;
        var final = new TaskCompletionSource<SIPResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        _transactions[key] = (final, provisional);
        try
        {
            Send(to, request);
            return await final.Task.WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException) { return null; }
        finally { _transactions.TryRemove(key, out _); }
    }

    public Task SendResponseAsync(SIPResponse response)
    {
        if (_answered.ContainsKey(response.TransactionKey)) _answered[response.TransactionKey] = response;
        Send(response.RemoteSIPEndPoint!, response);
        return Task.CompletedTask;
    }

    public void Shutdown() => _channel?.Close();
}

/// <summary>RFC 2617 MD5 digest credentials for a 401 or 407 challenge.</summary>
internal static class SIPDigest
{
    internal static void Authorize(SIPRequest request, SIPResponse challenge, string username, string password)
    {
        var proxy = challenge.Status == 407;
        var header = challenge.Header[proxy ? "Proxy-Authenticate" : "WWW-Authenticate"] ?? "";
        string Param(string name) => Regex.Match(header, $@"\b{name}=""?([^"",]*)").Groups[1].Value;
        var realm = Param("realm");
        var nonce = Param("nonce");
        var opaque = Param("opaque");
        var qop = Param("qop") == "auth";
        var cnonce = SIPHeader.NewId();
        var ha1 = Md5($"{username}:{realm}:{password}");
        var ha2 = Md5($"{request.Method}:{request.URI}");
        var response = qop ? Md5($"{ha1}:{nonce}:00000001:{cnonce}:auth:{ha2}") : Md5($"{ha1}:{nonce}:{ha2}");
        request.Header[proxy ? "Proxy-Authorization" : "Authorization"] =
            $"Digest username=\"{username}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{request.URI}\", response=\"{response}\", algorithm=MD5"
            + (qop ? $", qop=auth, nc=00000001, cnonce=\"{cnonce}\"" : "")
            + (opaque.Length > 0 ? $", opaque=\"{opaque}\"" : "");
    }

    private static string Md5(string text) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(text)));
}
