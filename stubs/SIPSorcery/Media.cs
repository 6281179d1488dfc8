// Stand-in for the SIPSorcery package's media session (namespace SIPSorcery.Media), which the NuGet
// registry here does not serve: one RTP socket that negotiates audio formats by SDP and sends and
// receives RFC 4733 telephone events. It carries no audio itself.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

public sealed class AudioEncoder
{
    public List<AudioFormat> SupportedFormats =>
        [new(AudioCodecsEnum.PCMU, 0), new(AudioCodecsEnum.PCMA, 8), new(AudioCodecsEnum.GSM, 3)];
}

public sealed class VoIPMediaSessionConfig
{
    public MediaEndPoints? MediaEndPoint { get; set; }
    public IPAddress? BindAddress { get; set; }
}

public sealed class VoIPMediaSession : IMediaSession
{
    private const string TelephoneEvent = "telephone-event/8000";
    private readonly UdpClient _socket;
    private List<AudioFormat> _formats;
    private int _telephoneEventID = 101;
    private MediaStreamStatusEnum _status;
    private IPEndPoint? _remote;
    private ushort _sequence = (ushort)Random.Shared.Next();
    private uint _timestamp = (uint)Random.Shared.Next();
    private readonly uint _ssrc = (uint)Random.Shared.Next();

    public VoIPMediaSession(VoIPMediaSessionConfig config)
    {
        RtpBindAddress = config.BindAddress ?? IPAddress.Any;
        _socket = new UdpClient(new IPEndPoint(RtpBindAddress, 0));
        // This stub reads only the AudioSource from the media end points and ignores the
        // AudioSink. SIPSorcery's VoIPMediaSession passes received audio to that sink.
        _formats = config.MediaEndPoint?.AudioSource?.GetAudioSourceFormats() ?? new AudioEncoder().SupportedFormats;
    }

    public bool HasText => false;
    public bool HasAudio => true;
    public bool HasVideo => false;
    public bool IsClosed { get; private set; }
    public SDP? RemoteDescription { get; private set; }
    public IPAddress RtpBindAddress { get; }

    public event Action<string>? OnRtpClosed;
    public event Action<IPEndPoint, RTPEvent, RTPHeader>? OnRtpEvent;
#pragma warning disable CS0067 // Raised when no RTP arrives for a while; no audio flows here to watch.
    public event Action<SDPMediaTypesEnum>? OnTimeout;
#pragma warning restore CS0067

    public SDP? CreateOffer(IPAddress? connectionAddress) => Describe(connectionAddress);

    /// <summary>After SetRemoteDescription, the formats are those in common with the offer.</summary>
    public SDP? CreateAnswer(IPAddress? connectionAddress) => Describe(connectionAddress);

    private SDP Describe(IPAddress? connectionAddress)
    {
        var sdp = new SDP
        {
            ConnectionAddress = connectionAddress ?? RtpBindAddress,
            AudioPort = ((IPEndPoint)_socket.Client.LocalEndPoint!).Port,
            Status = _status
        };
        sdp.AudioFormats.AddRange(_formats.Select(f => (f.FormatID, f.RtpMap)));
        sdp.AudioFormats.Add((_telephoneEventID, TelephoneEvent));
        return sdp;
    }

    public SetDescriptionResultEnum SetRemoteDescription(SdpType type, SDP description)
    {
        // Static payload types name their codec, so formats are matched by payload type.
        var common = _formats.Where(f => description.AudioFormats.Any(r => r.ID == f.FormatID)).ToList();
        if (common.Count == 0) return SetDescriptionResultEnum.AudioIncompatible;
        _formats = common;
        var telephoneEvent = description.AudioFormats.FindIndex(f => f.RtpMap.Equals(TelephoneEvent, StringComparison.OrdinalIgnoreCase));
        if (telephoneEvent >= 0) _telephoneEventID = description.AudioFormats[telephoneEvent].ID;
        _remote = new IPEndPoint(description.ConnectionAddress, description.AudioPort);
        RemoteDescription = description;
        return SetDescriptionResultEnum.OK;
    }

    public void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status) => _status = status;

    /// <summary>
    /// Start here opens only the receive loop, whereas SIPSorcery's VoIPMediaSession also starts
    /// its audio source.
    /// </summary>
    public Task Start()
    {
        _ = ReceiveAsync();
        return Task.CompletedTask;
    }

    private async Task ReceiveAsync()
    {
        while (true)
        {
            UdpReceiveResult packet;
            try { packet = await _socket.ReceiveAsync().ConfigureAwait(false); }
            catch (SocketException) when (!IsClosed) { continue; }
            catch { return; }
            var data = packet.Buffer;
            // Audio packets are dropped: nothing here plays them.
            var payload = 12 + 4 * (data.Length > 0 ? data[0] & 0x0f : 0);
            if (data.Length < payload + 4 || (data[1] & 0x7f) != _telephoneEventID) continue;
            var header = new RTPHeader(BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(4)));
            OnRtpEvent?.Invoke(packet.RemoteEndPoint, RTPEvent.Parse(data.AsSpan(payload)), header);
        }
    }

    /// <summary>
    /// Sends one event as RFC 4733 asks: packets 20 ms apart that share a timestamp, the first
    /// marked, the duration growing, and the end packet sent three times.
    /// </summary>
    public async Task SendDtmf(byte tone, CancellationToken token)
    {
        var timestamp = _timestamp += 8000;
        for (var i = 1; i <= 6; i++)
        {
            var packet = new byte[16];
            packet[0] = 0x80;
            packet[1] = (byte)(_telephoneEventID | (i == 1 ? 0x80 : 0));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), _sequence++);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), timestamp);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), _ssrc);
            packet[12] = tone;
            packet[13] = (byte)((i >= 4 ? 0x80 : 0) | 10);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(14), (ushort)(Math.Min(i, 4) * 160));
            await _socket.SendAsync(packet, _remote, token).ConfigureAwait(false);
            if (i < 4) await Task.Delay(20, token).ConfigureAwait(false);
        }
    }

    public void Close(string? reason)
    {
        if (IsClosed) return;
        IsClosed = true;
        _socket.Dispose();
        OnRtpClosed?.Invoke(reason ?? "");
    }
}
