// Stand-in for the SIPSorceryMedia.Windows package, which the NuGet registry here does not serve. It
// stands for the Windows sound devices and captures and plays nothing: it only says which of its
// encoder's formats a session may offer.
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Windows;

public sealed class WindowsAudioEndPoint : IAudioSource, IAudioSink
{
    private readonly AudioEncoder _encoder;
    private Func<AudioFormat, bool> _filter = _ => true;

    /// <param name="audioOutDeviceIndex">The speaker, -1 for the Windows default; no device is opened here.</param>
    /// <param name="audioInDeviceIndex">The microphone, -1 for the Windows default; no device is opened here.</param>
    public WindowsAudioEndPoint(AudioEncoder audioEncoder, int audioOutDeviceIndex, int audioInDeviceIndex) => _encoder = audioEncoder;

#pragma warning disable CS0067 // Raised by a real device's failure, which no stand-in has.
    public event Action<string>? OnAudioSourceError;
    public event Action<string>? OnAudioSinkError;
#pragma warning restore CS0067

    public void RestrictFormats(Func<AudioFormat, bool> filter) => _filter = filter;

    public List<AudioFormat> GetAudioSourceFormats() => _encoder.SupportedFormats.Where(_filter).ToList();
}
