/*
 * Checks PhoneConnectionOptions without any network. Each case makes a record copy of one valid
 * set of options with fields changed and calls Validate. It then checks that the ArgumentException
 * message begins with the label of the field at fault. NormalizeDestination is checked on its own.
 */
namespace HikariDenwaPhone.Core.Tests;

public class PhoneConnectionOptionsTests
{
    private static readonly PhoneConnectionOptions Valid = new()
    {
        ServerAddress = "127.0.0.1",
        Extension = "201",
        Password = "secret",
        LocalAddress = "127.0.0.1",
    };

    /// <summary>
    /// Valid leaves LocalPort at its default of 0, and that passes.
    /// </summary>
    [Fact]
    public void ValidOptionsPassWithLocalPortZero() => Valid.Validate();

    [Theory]
    [InlineData("", "127.0.0.1", "接続先は")]
    [InlineData("192.168.01.1", "127.0.0.1", "接続先は")]
    [InlineData("127.0.0.1", "0.0.0.0", "このPCのアドレスは")]
    [InlineData("127.0.0.1", "255.255.255.255", "このPCのアドレスは")]
    [InlineData("224.0.0.1", "127.0.0.1", "接続先は")]
    [InlineData("::1", "127.0.0.1", "接続先は")]
    public void AddressesMustBeUsableIPv4(string server, string local, string label)
    {
        var error = Assert.Throws<ArgumentException>(() => (Valid with { ServerAddress = server, LocalAddress = local }).Validate());
        Assert.StartsWith(label, error.Message);
    }

    /// <summary>
    /// One field is out of range in each case: server port 0, local port -1, a letter in the
    /// extension, an empty password or one with CR LF, and an expiry of 59 seconds.
    /// </summary>
    [Theory]
    [InlineData(0, 0, "201", "secret", 300, "ポート番号")]
    [InlineData(5070, -1, "201", "secret", 300, "ポート番号")]
    [InlineData(5070, 0, "20a", "secret", 300, "内線番号")]
    [InlineData(5070, 0, "201", "", 300, "内線のパスワード")]
    [InlineData(5070, 0, "201", "se\r\ncret", 300, "内線のパスワード")]
    [InlineData(5070, 0, "201", "secret", 59, "登録の有効期間")]
    public void PortsExtensionPasswordAndExpiryAreChecked(int serverPort, int localPort, string extension, string password, int expiry, string message)
    {
        var options = Valid with
        {
            ServerPort = serverPort,
            LocalPort = localPort,
            Extension = extension,
            Password = password,
            RegistrationExpirySeconds = expiry,
        };
        var error = Assert.Throws<ArgumentException>(options.Validate);
        Assert.StartsWith(message, error.Message);
    }

    [Fact]
    public void NormalizeDestinationDropsSpacesAndHyphensOnly()
    {
        Assert.Equal("0312345678", PhoneConnectionOptions.NormalizeDestination(" 03-1234 5678 "));
        Assert.Equal("*21#", PhoneConnectionOptions.NormalizeDestination("*21#"));
        // Only spaces and hyphens are dropped. A dot is refused, and so is a number that is empty
        // once they are gone.
        Assert.Throws<ArgumentException>(() => PhoneConnectionOptions.NormalizeDestination("03.1234"));
        Assert.Throws<ArgumentException>(() => PhoneConnectionOptions.NormalizeDestination(" - "));
    }
}
