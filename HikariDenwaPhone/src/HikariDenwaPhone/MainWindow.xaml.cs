/*
 * Provides the window for a desktop SIP extension phone: it collects the connection settings,
 * registers through a PhoneClient, and places, answers, rejects and hangs up calls with a dial pad
 * and an activity log. Each PhoneClient event is routed through OnUi so that it runs later on the
 * dispatcher. There it updates _registration or _call and calls UpdateState, which rebuilds all
 * labels, lamps and button states from those fields plus _connecting and _closing. The client
 * builds its audio sessions through CreateMediaSession, using the device indices captured at
 * connect time. Closing happens in two phases: the first close is cancelled until DisconnectAsync
 * finishes, then the window closes again.
 */
using System.ComponentModel;
using System.Media;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using HikariDenwa.Core.Theme;
using HikariDenwaPhone.Core;
using NAudio.Wave;
using SIPSorcery.Media;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;

namespace HikariDenwaPhone;

public partial class MainWindow : Window
{
    private readonly PhoneClient _phone;
    /// <summary>
    /// Replays the exclamation sound every three seconds while a call is incoming; the
    /// CallStateChanged handler starts and stops it, and closing stops it.
    /// </summary>
    private readonly DispatcherTimer _ringTimer = new() { Interval = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// Set when closing begins; UpdateState then disables the call and connect buttons.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set once the disconnect on close has finished; OnUi then drops queued work, and the next
    /// Closing event is let through.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Guards Connect_Click against re-entry while ConnectAsync is awaited.
    /// </summary>
    private bool _connecting;
    private RegistrationState _registration;
    private PhoneCallState _call;
    /// <summary>
    /// A value of -1 selects the Windows default device. These are copied from the combo boxes in
    /// Connect_Click and read by CreateMediaSession.
    /// </summary>
    private int _microphoneIndex = -1;
    private int _speakerIndex = -1;

    public MainWindow()
    {
        InitializeComponent();
        // Clamps the size to the work area and centres the window once it has loaded.
        Loaded += (_, _) => CenterWindow();

        // PhoneClient calls CreateMediaSession whenever it needs an audio session.
        _phone = new PhoneClient(CreateMediaSession);
        _phone.RegistrationStateChanged += state => OnUi(() =>
        {
            _registration = state;
            UpdateState();
        });
        _phone.CallStateChanged += state => OnUi(() =>
        {
            _call = state;
            // Every state other than Incoming stops the ring timer, so ringing ends on answer,
            // reject or hang-up.
            if (state == PhoneCallState.Incoming)
            {
                _ringTimer.Start();
                SystemSounds.Exclamation.Play();
            }
            else
            {
                _ringTimer.Stop();
            }
            if (state == PhoneCallState.Idle)
            {
                // Resets the party text on Idle; the IncomingCall handler overwrites it when the
                // next call arrives.
                RemotePartyText.Text = "―";
            }
            UpdateState();
        });
        _phone.IncomingCall += caller => OnUi(() =>
        {
            RemotePartyText.Text = caller + " から着信";
            PhoneTab.IsSelected = true;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        });
        _phone.Log += message => OnUi(() => AddLog(message));

        _ringTimer.Tick += (_, _) => SystemSounds.Exclamation.Play();
        // Devices are loaded before the preferences so that the saved device index can be matched
        // against the filled lists and the saved address can override the chosen one. UpdateState
        // runs last to set the starting button states.
        LoadDevices();
        LoadPreferences();
        UpdateState();
    }

    private void CenterWindow()
    {
        var area = SystemParameters.WorkArea;
        // For example, a saved height of 900 on a work area 720 high becomes 720.
        Width = Math.Min(Width, area.Width);
        Height = Math.Min(Height, area.Height);
        WindowPlacement.CenterOnWorkArea(this);
    }

    private void OnUi(Action action)
    {
        // Checked both before queueing and inside the queued delegate, so work queued before the
        // close completed is still dropped once _closed is set.
        if (_closed || Dispatcher.HasShutdownStarted)
        {
            return;
        }
        Dispatcher.BeginInvoke(() =>
        {
            if (!_closed)
            {
                action();
            }
        });
    }

    private void LoadDevices()
    {
        var addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == OperationalStatus.Up)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
            .Where(address => address.Address.AddressFamily == AddressFamily.InterNetwork)
            .Select(address => address.Address.ToString())
            .Distinct()
            .OrderBy(address => address)
            .ToArray();
        LocalAddressBox.ItemsSource = addresses;
        LocalAddressBox.Text = addresses.FirstOrDefault(address => address != "127.0.0.1") ?? "127.0.0.1";

        // The -1 entry stands for the default device. The remaining entries use NAudio device
        // numbers 0 to DeviceCount-1, which are later passed to WindowsAudioEndPoint.
        var microphones = new List<AudioDevice> { new(-1, "Windowsの既定のマイク") };
        for (int i = 0; i < WaveIn.DeviceCount; i++)
        {
            microphones.Add(new(i, WaveIn.GetCapabilities(i).ProductName));
        }
        var speakers = new List<AudioDevice> { new(-1, "Windowsの既定のスピーカー") };
        for (int i = 0; i < WaveOut.DeviceCount; i++)
        {
            speakers.Add(new(i, WaveOut.GetCapabilities(i).ProductName));
        }
        MicrophoneBox.ItemsSource = microphones;
        SpeakerBox.ItemsSource = speakers;
        MicrophoneBox.SelectedIndex = SpeakerBox.SelectedIndex = 0;
    }

    private void LoadPreferences()
    {
        try
        {
            var prefs = PhonePreferences.Load();
            ServerBox.Text = prefs.ServerAddress;
            ServerPortBox.Text = prefs.ServerPort.ToString();
            ExtensionBox.Text = prefs.Extension;
            LocalPortBox.Text = prefs.LocalPort.ToString();
            // A blank saved address keeps the address chosen by LoadDevices.
            if (!string.IsNullOrWhiteSpace(prefs.LocalAddress))
            {
                LocalAddressBox.Text = prefs.LocalAddress;
            }
            PasswordInput.Password = prefs.ReadPassword();
            // The box is ticked only when a protected password was stored.
            RememberPasswordBox.IsChecked = prefs.ProtectedPassword is not null;
            // If the saved index no longer matches a device, for example after a device was
            // unplugged, selection falls back to the default entry at Items[0].
            MicrophoneBox.SelectedItem = MicrophoneBox.Items.Cast<AudioDevice>()
                .FirstOrDefault(item => item.Index == prefs.MicrophoneIndex) ?? MicrophoneBox.Items[0];
            SpeakerBox.SelectedItem = SpeakerBox.Items.Cast<AudioDevice>()
                .FirstOrDefault(item => item.Index == prefs.SpeakerIndex) ?? SpeakerBox.Items[0];
        }
        catch (Exception exception)
        {
            // Fields assigned before the failure keep their loaded values; the rest keep their
            // defaults.
            ReportError("設定を読み込めませんでした。入力し直してください。", exception);
        }
    }

    /// <summary>
    /// Throws ArgumentException on bad ports, which callers catch and log. For example, "5060x"
    /// fails TryParse, and 0 is rejected for the server port but accepted for the local one.
    /// Validate checks the remaining fields.
    /// </summary>
    private PhoneConnectionOptions ReadOptions()
    {
        var server = ServerBox.Text.Trim();
        if (!int.TryParse(ServerPortBox.Text, out var serverPort) || serverPort is < 1 or > 65535)
        {
            throw new ArgumentException("主装置のポートは1～65535で入力してください。");
        }
        if (!int.TryParse(LocalPortBox.Text, out var localPort) || localPort is < 0 or > 65535)
        {
            throw new ArgumentException("このPCのポートは0～65535で入力してください。");
        }
        var options = new PhoneConnectionOptions
        {
            ServerAddress = server,
            ServerPort = serverPort,
            Extension = ExtensionBox.Text.Trim(),
            Password = PasswordInput.Password,
            LocalAddress = LocalAddressBox.Text.Trim(),
            LocalPort = localPort
        };
        options.Validate();
        return options;
    }

    private void SavePreferences(PhoneConnectionOptions options)
    {
        // If nothing is selected, the default device (-1) is stored.
        var microphone = (MicrophoneBox.SelectedItem as AudioDevice)?.Index ?? -1;
        var speaker = (SpeakerBox.SelectedItem as AudioDevice)?.Index ?? -1;
        new PhonePreferences
        {
            ServerAddress = ServerBox.Text.Trim(),
            ServerPort = options.ServerPort,
            Extension = options.Extension,
            LocalAddress = LocalAddressBox.Text.Trim(),
            LocalPort = options.LocalPort,
            MicrophoneIndex = microphone,
            SpeakerIndex = speaker
        }.Save(PasswordInput.Password, RememberPasswordBox.IsChecked == true);
    }

    private IMediaSession CreateMediaSession(PhoneConnectionOptions options)
    {
        // A single endpoint serves as both microphone source and speaker sink, and only the GSM
        // codec is offered.
        var audio = new WindowsAudioEndPoint(new AudioEncoder(), _speakerIndex, _microphoneIndex);
        audio.RestrictFormats(format => format.Codec == AudioCodecsEnum.GSM);
        audio.OnAudioSourceError += reason => OnUi(() => AddLog("マイクのエラー: " + reason));
        audio.OnAudioSinkError += reason => OnUi(() => AddLog("スピーカーのエラー: " + reason));
        return new VoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new MediaEndPoints
            {
                AudioSource = audio,
                AudioSink = audio
            },
            BindAddress = IPAddress.Parse(options.LocalAddress)
        });
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_connecting)
        {
            return;
        }
        // While this is set, UpdateState disables Connect, Save and the settings grid.
        _connecting = true;
        UpdateState();
        try
        {
            var options = ReadOptions();
            // The indices are captured before ConnectAsync so that CreateMediaSession uses the
            // devices selected at this moment.
            _microphoneIndex = (MicrophoneBox.SelectedItem as AudioDevice)?.Index ?? -1;
            _speakerIndex = (SpeakerBox.SelectedItem as AudioDevice)?.Index ?? -1;
            await _phone.ConnectAsync(options);
            // Completion does not mean registration succeeded; that result arrives later through
            // RegistrationStateChanged.
            NoticeText.Text = "登録結果は上部の接続状態で確認できます。";
        }
        catch (Exception exception)
        {
            ReportError("接続できませんでした。", exception);
        }
        finally
        {
            _connecting = false;
            UpdateState();
        }
    }

    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _phone.DisconnectAsync();
        }
        catch (Exception exception)
        {
            ReportError("接続解除中にエラーが発生しました。", exception);
        }
    }

    private async void Call_Click(object sender, RoutedEventArgs e)
    {
        await PlaceCall();
    }

    private async Task PlaceCall()
    {
        // Shared by the button and the Enter key. CallButton.IsEnabled is used as the gate, so
        // Enter obeys the same rule: registered, idle and not closing.
        if (!CallButton.IsEnabled)
        {
            return;
        }
        try
        {
            RemotePartyText.Text = DestinationBox.Text.Trim() + " を呼び出しています。";
            // The untrimmed text is passed on; only the display text is trimmed.
            await _phone.CallAsync(DestinationBox.Text);
        }
        catch (Exception exception)
        {
            ReportError("発信できませんでした。", exception);
        }
    }

    private async void Answer_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _phone.AnswerAsync();
        }
        catch (Exception exception)
        {
            ReportError("応答できませんでした。", exception);
        }
    }

    private void Hangup_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _phone.Hangup();
        }
        catch (Exception exception)
        {
            ReportError("切断中にエラーが発生しました。", exception);
        }
    }

    private void Reject_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            _phone.Reject();
        }
        catch (Exception exception)
        {
            ReportError("着信を拒否できませんでした。", exception);
        }
    }

    private async void Digit_Click(object sender, RoutedEventArgs e)
    {
        // Takes the first character of the button caption, so "#" gives '#'. During a call the
        // digit is sent as DTMF; when idle it is appended to the destination up to MaxLength; in
        // any other state it is ignored.
        var digit = ((System.Windows.Controls.Button)sender).Content.ToString()![0];
        if (_call == PhoneCallState.InCall)
        {
            try
            {
                await _phone.SendDtmfAsync(digit);
            }
            catch (Exception exception)
            {
                ReportError("プッシュ信号を送れませんでした。", exception);
            }
            return;
        }
        if (_call == PhoneCallState.Idle && DestinationBox.Text.Length < DestinationBox.MaxLength)
        {
            DestinationBox.Text += digit;
        }
    }

    private void Backspace_Click(object sender, RoutedEventArgs e)
    {
        if (_call == PhoneCallState.Idle && DestinationBox.Text.Length > 0)
        {
            // Removes the last character only while idle.
            DestinationBox.Text = DestinationBox.Text[..^1];
        }
    }

    private async void Destination_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Marks Enter as handled so that no other handler processes the key.
            e.Handled = true;
            await PlaceCall();
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SavePreferences(ReadOptions());
            NoticeText.Text = "このWindowsユーザーの設定を保存しました。";
        }
        catch (Exception exception)
        {
            ReportError("設定を保存できませんでした。", exception);
        }
    }

    private void ClearLog_Click(object sender, RoutedEventArgs e)
    {
        LogBox.Clear();
    }

    private void UpdateState()
    {
        RegistrationText.Text = _registration switch
        {
            RegistrationState.Registering => "登録中",
            RegistrationState.Registered => "接続済み",
            RegistrationState.Failed => "登録失敗",
            RegistrationState.Disconnecting => "接続解除中",
            _ => "未接続"
        };
        var registered = _registration == RegistrationState.Registered;
        // Failed counts as disconnected so the user can edit the settings and connect again.
        var disconnected = _registration is RegistrationState.Disconnected or RegistrationState.Failed;
        ConnectButton.IsEnabled = disconnected && !_connecting && !_closing;
        // Disconnect stays available during Registering and Disconnecting, not only when
        // registered.
        DisconnectButton.IsEnabled = !disconnected && !_closing;
        SettingsGrid.IsEnabled = disconnected && !_connecting;
        SaveButton.IsEnabled = disconnected && !_connecting;
        ConnectionHint.Text = registered
            ? "内線 " + ExtensionBox.Text + " ・ 主装置 " + ServerBox.Text
            : _registration == RegistrationState.Registering
                ? "主装置からの応答を待っています。"
                : _registration == RegistrationState.Failed
                    ? "設定と主装置の稼働状態を確認してください。"
                    : "設定を入力して、接続してください。";

        CallStateText.Text = _call switch
        {
            PhoneCallState.Dialing => "発信中",
            PhoneCallState.Ringing => "呼び出し中",
            PhoneCallState.Incoming => "着信中",
            PhoneCallState.Answering => "応答中",
            PhoneCallState.InCall => "通話中",
            PhoneCallState.Ending => "終了中",
            _ => "待機中"
        };
        // The same status value drives the banner, lamp and text styling for registration; the
        // call status below is handled the same way.
        var regState = _registration switch { RegistrationState.Registered => StatusState.Ok, RegistrationState.Failed => StatusState.Error, RegistrationState.Registering or RegistrationState.Disconnecting => StatusState.Info, _ => StatusState.Idle };
        StatusProps.SetState(RegistrationBanner, regState);
        StatusProps.SetState(RegistrationLamp, regState);
        StatusProps.SetState(RegistrationText, regState);
        var callState = _call switch { PhoneCallState.Incoming => StatusState.Ringing, PhoneCallState.InCall => StatusState.Talking, PhoneCallState.Idle => StatusState.Idle, _ => StatusState.Info };
        StatusProps.SetState(CallBanner, callState);
        StatusProps.SetState(CallLamp, callState);
        StatusProps.SetState(CallStateText, callState);
        CallButton.IsEnabled = registered && _call == PhoneCallState.Idle && !_closing;
        AnswerButton.IsEnabled = _call == PhoneCallState.Incoming && !_closing;
        RejectButton.IsEnabled = _call == PhoneCallState.Incoming && !_closing;
        // Incoming is absent because an incoming call is ended with Reject. Ending is absent so the
        // hang-up cannot be sent twice.
        HangupButton.IsEnabled = _call is PhoneCallState.Dialing or PhoneCallState.Ringing or PhoneCallState.Answering or PhoneCallState.InCall;
        // The destination can be edited only while no call is in progress.
        DestinationBox.IsReadOnly = _call != PhoneCallState.Idle;
    }

    private void AddLog(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} {message}{Environment.NewLine}";
        // Newest lines go first. Past 60000 characters the text is cut to its first 50000, which
        // keeps the newest entries and leaves room so the cut is not repeated on every line; the
        // cut may split a line.
        LogBox.Text = line + LogBox.Text;
        if (LogBox.Text.Length > 60000)
        {
            LogBox.Text = LogBox.Text[..50000];
        }
        // The latest log message is also shown as the notice.
        NoticeText.Text = message;
    }

    private void ReportError(string context, Exception exception)
    {
        // Only the exception message is logged, not its type or stack.
        AddLog(context + " " + exception.Message);
    }

    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closed)
        {
            return;
        }
        // Cancels every close request until the disconnect has finished; repeated close requests
        // during that time return here.
        e.Cancel = true;
        if (_closing)
        {
            return;
        }
        _closing = true;
        _ringTimer.Stop();
        UpdateState();
        try
        {
            await _phone.DisconnectAsync();
        }
        catch
        {
            // 終了時は登録解除のタイムアウトなどを復旧不能なエラーにしない。
        }
        finally
        {
            _closed = true;
            // Posts a new Close. That call re-enters this handler, sees _closed and returns
            // without cancelling, so the window actually closes.
            Dispatcher.BeginInvoke(Close);
        }
    }

    /// <summary>
    /// Pairs a device index (-1 for the default device) with its display name for the device combo
    /// boxes.
    /// </summary>
    private sealed record AudioDevice(int Index, string Name);
}
