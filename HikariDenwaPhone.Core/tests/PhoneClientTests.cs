/*
 * Checks, without the PBX, that PhoneClient refuses a call before connecting and rejects bad
 * options before starting anything. Also checks that PhonePreferences survives a save and load
 * through a temporary settings folder.
 */
using SIPSorcery.Media;

namespace HikariDenwaPhone.Core.Tests;

public class PhoneClientTests
{
    [Fact]
    public async Task CallBeforeConnectingIsRefused()
    {
        await using var phone = new PhoneClient(_ => new VoIPMediaSession(new VoIPMediaSessionConfig()));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.CallAsync("202"));
        Assert.Equal("先にPBXへ接続してください。", error.Message);
    }

    [Fact]
    public async Task InvalidOptionsFailConnectBeforeAnythingStarts()
    {
        await using var phone = new PhoneClient(_ => new VoIPMediaSession(new VoIPMediaSessionConfig()));
        var states = new List<RegistrationState>();
        phone.RegistrationStateChanged += states.Add;
        // No Password is set, so validation fails.
        await Assert.ThrowsAsync<ArgumentException>(() => phone.ConnectAsync(new PhoneConnectionOptions
        {
            ServerAddress = "127.0.0.1",
            Extension = "201",
            LocalAddress = "127.0.0.1",
        }));
        // The failure comes before registering starts, so no state change is raised and no SIP
        // port is bound, leaving BoundLocalPort at 0.
        Assert.Empty(states);
        Assert.Equal(0, phone.BoundLocalPort);
    }
}

public class PhonePreferencesTests
{
    [Fact]
    public void SaveThenLoadGivesTheSameSettingsWithoutARememberedPassword()
    {
        // On Linux the application-data folder is XDG_CONFIG_HOME.
        var folder = Directory.CreateTempSubdirectory().FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        try
        {
            // The fresh folder has no file yet, so Load gives the defaults: ports 5070 and 0 from
            // PhoneConnectionOptions, and -1 for both devices.
            var defaults = PhonePreferences.Load();
            Assert.Equal((5070, 0, -1, -1, ""), (defaults.ServerPort, defaults.LocalPort, defaults.MicrophoneIndex, defaults.SpeakerIndex, defaults.ServerAddress));

            new PhonePreferences
            {
                ServerAddress = "127.0.0.1",
                ServerPort = 5080,
                Extension = "201",
                LocalAddress = "127.0.0.2",
                LocalPort = 5062,
                MicrophoneIndex = 1,
                SpeakerIndex = 2,
            }.Save("secret", rememberPassword: false);

            var loaded = PhonePreferences.Load();
            Assert.Equal(("127.0.0.1", 5080, "201", "127.0.0.2", 5062, 1, 2),
                (loaded.ServerAddress, loaded.ServerPort, loaded.Extension, loaded.LocalAddress, loaded.LocalPort, loaded.MicrophoneIndex, loaded.SpeakerIndex));
            // With rememberPassword false, nothing goes through DPAPI, which only Windows
            // provides. ReadPassword on a null ProtectedPassword gives an empty string.
            Assert.Null(loaded.ProtectedPassword);
            Assert.Equal("", loaded.ReadPassword());
        }
        finally
        {
            // The variable is process-wide, so it is cleared; otherwise every later Load in the
            // run would read this folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
            Directory.Delete(folder, true);
        }
    }
}
