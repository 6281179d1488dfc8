using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace HikariDenwaPhone.Core;

/// <summary>
/// The settings the window loads at start and saves for the current Windows user, as JSON in the
/// user's application-data folder. The password is kept only when asked, protected by DPAPI.
/// </summary>
public sealed class PhonePreferences
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HikariDenwaPhone", "preferences.json");

    public string ServerAddress { get; set; } = "";
    public int ServerPort { get; set; } = new PhoneConnectionOptions().ServerPort;
    public string Extension { get; set; } = "";
    public string LocalAddress { get; set; } = "";
    public int LocalPort { get; set; } = new PhoneConnectionOptions().LocalPort;

    /// <summary>-1 is the Windows default device, item 0 of each device list.</summary>
    public int MicrophoneIndex { get; set; } = -1;
    public int SpeakerIndex { get; set; } = -1;
    public string? ProtectedPassword { get; set; }

    public static PhonePreferences Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<PhonePreferences>(File.ReadAllText(FilePath)) ?? new() : new();

    public string ReadPassword() => ProtectedPassword is null
        ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser));

    public void Save(string password, bool rememberPassword)
    {
        ProtectedPassword = rememberPassword
            ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser))
            : null;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
