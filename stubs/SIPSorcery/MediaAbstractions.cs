// Stand-in for the SIPSorceryMedia.Abstractions package, which the NuGet registry here does not serve:
// the audio formats and the media end points that a VoIPMediaSession is made from.
namespace SIPSorceryMedia.Abstractions;

/// <summary>The values are the static RTP payload types (RFC 3551).</summary>
public enum AudioCodecsEnum { PCMU = 0, GSM = 3, PCMA = 8 }

public sealed record AudioFormat(AudioCodecsEnum Codec, int FormatID)
{
    /// <summary>All three codecs sample at 8 kHz.</summary>
    public string RtpMap => $"{Codec}/8000";
}

public interface IAudioSource
{
    List<AudioFormat> GetAudioSourceFormats();
}

/// <summary>Where received audio is played; the stand-ins play none, so it has no members.</summary>
public interface IAudioSink
{
}

public sealed class MediaEndPoints
{
    public IAudioSource? AudioSource { get; set; }
    public IAudioSink? AudioSink { get; set; }
}
