/*
 * Checks registration against the PBX: the states on connect, a refused second connect, a wrong
 * password, and an unregister the PBX answers on disconnect.
 */
using static HikariDenwaPhone.Core.Tests.PbxFixture;

namespace HikariDenwaPhone.Core.Tests;

[Collection("PBX")]
public class RegistrationTests
{
    [Fact]
    public async Task ConnectRegistersAndRefusesASecondConnect()
    {
        // No call is placed here, so the media factory only throws.
        await using var phone = new PhoneClient(_ => throw new InvalidOperationException());
        var states = new List<RegistrationState>();
        phone.RegistrationStateChanged += states.Add;
        await phone.ConnectAsync(Options("101"));
        // Both states are raised, in order, before ConnectAsync returns.
        Assert.Equal([RegistrationState.Registering, RegistrationState.Registered], states);
        Assert.NotEqual(0, phone.BoundLocalPort);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.ConnectAsync(Options("101")));
        Assert.Equal("先に接続を解除してください。", error.Message);
    }

    [Fact]
    public async Task AWrongPasswordFailsConnect()
    {
        await using var phone = new PhoneClient(_ => throw new InvalidOperationException());
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => phone.ConnectAsync(Options("102", "wrong")));
        Assert.StartsWith("PBXへ接続できませんでした。", error.Message);
        Assert.Equal(RegistrationState.Failed, phone.RegistrationState);
    }

    [Fact]
    public async Task DisconnectUnregistersWithThePbxAnswering()
    {
        var log = new List<string>();
        await using var phone = await ConnectAsync("103", log);
        await phone.DisconnectAsync();
        Assert.Equal(RegistrationState.Disconnected, phone.RegistrationState);
        // The log would hold this line if the PBX had not answered the unregister.
        Assert.DoesNotContain("登録解除の応答を待たずに接続を閉じました。", log);
    }
}
