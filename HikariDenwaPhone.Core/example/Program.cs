// One side of a call through the PBX, as a caller of the Core library: it connects, then either calls
// a number and sends digits, or answers a call and prints the digits it receives.
using System.Net;
using HikariDenwaPhone.Core;
using SIPSorcery.Media;

if (args.Length < 5)
{
    Console.WriteLine("使い方: <このPCのアドレス> <主装置のアドレス> <主装置のポート> <内線番号> <パスワード> [相手先番号 [プッシュ信号]]");
    return 1;
}
var options = new PhoneConnectionOptions
{
    LocalAddress = args[0],
    ServerAddress = args[1],
    // A port that is not a number is left 0, so that PhoneConnectionOptions reports it.
    ServerPort = int.TryParse(args[2], out var port) ? port : 0,
    Extension = args[3],
    Password = args[4],
};
await using var phone = new PhoneClient(o => new VoIPMediaSession(new VoIPMediaSessionConfig { BindAddress = IPAddress.Parse(o.LocalAddress) }));
var ended = new TaskCompletionSource();
var incoming = new TaskCompletionSource<string>();
phone.RegistrationStateChanged += state => Console.WriteLine($"登録状態: {state}");
phone.CallStateChanged += state =>
{
    Console.WriteLine($"通話状態: {state}");
    if (state == PhoneCallState.Idle) ended.TrySetResult();
};
phone.Log += Console.WriteLine;
phone.IncomingCall += caller => incoming.TrySetResult(caller);
phone.DtmfReceived += tone => Console.WriteLine($"プッシュ信号: {tone}");
try
{
    await phone.ConnectAsync(options);
    if (args.Length > 5)
    {
        if (await phone.CallAsync(args[5]))
        {
            foreach (var digit in args.ElementAtOrDefault(6) ?? "") await phone.SendDtmfAsync(digit);
            // The other side's media closes on the BYE, so its last digit is given time to arrive first.
            await Task.Delay(500);
            phone.Hangup();
        }
    }
    else
    {
        Console.WriteLine("着信を待っています。");
        Console.WriteLine($"{await incoming.Task} から着信");
        if (await phone.AnswerAsync()) await ended.Task;
    }
    await phone.DisconnectAsync();
    return 0;
}
catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
{
    Console.WriteLine(exception.Message);
    return 1;
}
