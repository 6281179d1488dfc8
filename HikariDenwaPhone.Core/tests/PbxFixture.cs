using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using SIPSorcery.Media;

namespace HikariDenwaPhone.Core.Tests;

/// <summary>Starts kamailio with the project's config from stubs/pbx, as the README does, and stops it when the tests end.</summary>
public sealed class PbxFixture : IDisposable
{
    public const string Password = "hikari-pbx";
    private readonly Process? _kamailio;

    public PbxFixture()
    {
        // A PBX already started by hand as the README says serves the tests as well.
        if (Listening()) return;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs/pbx/kamailio.cfg"))) root = Path.GetDirectoryName(root)!;
        _kamailio = Process.Start(new ProcessStartInfo("kamailio", "-DD -E -f stubs/pbx/kamailio.cfg")
        {
            WorkingDirectory = root,
            RedirectStandardError = true,
        })!;
        // Its log is read and dropped, so a full pipe never blocks it.
        _kamailio.BeginErrorReadLine();
        for (var i = 0; i < 100 && !Listening(); i++) Thread.Sleep(100);
    }

    private static bool Listening() =>
        IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == 5070);

    /// <summary>A phone joined as MainWindow joins it: each call's media is a VoIPMediaSession on the options' LocalAddress.</summary>
    public static async Task<PhoneClient> ConnectAsync(string extension, List<string>? log = null)
    {
        var phone = new PhoneClient(options => new VoIPMediaSession(new VoIPMediaSessionConfig { BindAddress = IPAddress.Parse(options.LocalAddress) }));
        if (log is not null) phone.Log += message => { lock (log) log.Add(message); };
        await phone.ConnectAsync(Options(extension));
        return phone;
    }

    public static PhoneConnectionOptions Options(string extension, string password = Password) => new()
    {
        ServerAddress = "127.0.0.1",
        Extension = extension,
        Password = password,
        LocalAddress = "127.0.0.1",
    };

    /// <summary>Waits up to five seconds for what the other side's messages bring about.</summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    public void Dispose()
    {
        _kamailio?.Kill(entireProcessTree: true);
        _kamailio?.WaitForExit();
    }
}

[CollectionDefinition("PBX")]
public sealed class PbxCollection : ICollectionFixture<PbxFixture>;
