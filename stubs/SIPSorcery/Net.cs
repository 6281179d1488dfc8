// Stand-in for the SIPSorcery package's media types (namespace SIPSorcery.Net), which the NuGet registry
// here does not serve: the SDP of one audio stream, and RFC 4733 telephone events carried in RTP.
using System.Buffers.Binary;
using System.Net;

namespace SIPSorcery.Net;

public enum SDPMediaTypesEnum { audio }

public enum SdpType { offer, answer }

public enum SetDescriptionResultEnum { OK, AudioIncompatible }

public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

/// <summary>A session description with one audio stream, as RFC 4566 text.</summary>
public sealed class SDP
{
    public IPAddress ConnectionAddress { get; set; } = IPAddress.Any;
    public int AudioPort { get; set; }

    /// <summary>Payload types in order of preference, each with its rtpmap ("PCMU/8000"), blank where none was given.</summary>
    public List<(int ID, string RtpMap)> AudioFormats { get; } = [];

    public MediaStreamStatusEnum Status { get; set; }

    public override string ToString() =>
        $"v=0\r\no=- {AudioPort} 1 IN IP4 {ConnectionAddress}\r\ns=-\r\nc=IN IP4 {ConnectionAddress}\r\nt=0 0\r\n"
        + $"m=audio {AudioPort} RTP/AVP {string.Join(' ', AudioFormats.Select(f => f.ID))}\r\n"
        + string.Concat(AudioFormats.Select(f => $"a=rtpmap:{f.ID} {f.RtpMap}\r\n"))
        + string.Concat(AudioFormats.Where(f => f.RtpMap.StartsWith("telephone-event")).Select(f => $"a=fmtp:{f.ID} 0-16\r\n"))
        + $"a={Status.ToString().ToLowerInvariant()}\r\n";

    public static SDP ParseSDPDescription(string text)
    {
        var sdp = new SDP();
        foreach (var line in text.Split('\n').Select(l => l.Trim()))
        {
            var parts = line.Split(' ');
            if (line.StartsWith("c=IN IP4 ")) sdp.ConnectionAddress = IPAddress.Parse(parts[2]);
            else if (line.StartsWith("m=audio "))
            {
                sdp.AudioPort = int.Parse(parts[1]);
                sdp.AudioFormats.AddRange(parts.Skip(3).Select(id => (int.Parse(id), "")));
            }
            else if (line.StartsWith("a=rtpmap:"))
            {
                var id = int.Parse(parts[0]["a=rtpmap:".Length..]);
                var index = sdp.AudioFormats.FindIndex(f => f.ID == id);
                if (index >= 0) sdp.AudioFormats[index] = (id, parts[1]);
            }
        }
        return sdp;
    }
}

/// <summary>The payload of an RFC 4733 telephone-event packet.</summary>
public sealed class RTPEvent
{
    public RTPEvent(byte eventID, bool endOfEvent, ushort duration)
    {
        EventID = eventID;
        EndOfEvent = endOfEvent;
        Duration = duration;
    }

    public byte EventID { get; }
    public bool EndOfEvent { get; }
    public ushort Duration { get; }

    internal static RTPEvent Parse(ReadOnlySpan<byte> payload) =>
        new(payload[0], (payload[1] & 0x80) != 0, BinaryPrimitives.ReadUInt16BigEndian(payload[2..]));
}

public sealed class RTPHeader
{
    public RTPHeader(uint timestamp) => Timestamp = timestamp;

    /// <summary>Every packet of one telephone event carries the same timestamp.</summary>
    public uint Timestamp { get; }
}
