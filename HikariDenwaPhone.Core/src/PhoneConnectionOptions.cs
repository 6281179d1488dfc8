/*
 * Holds the server, extension, password and local binding settings as an immutable record and
 * checks them before use. Validate throws ArgumentException on the first bad address, port,
 * extension, password or expiry. NormalizeDestination turns a typed number into a dialable string.
 * ToString returns a fixed text, so the password does not appear in logs.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace HikariDenwaPhone.Core;

public sealed record PhoneConnectionOptions
{
    public string ServerAddress { get; init; } = "";
    public int ServerPort { get; init; } = 5070;
    public string Extension { get; init; } = "";
    public string Password { get; init; } = "";
    public string LocalAddress { get; init; } = "";
    public int LocalPort { get; init; }
    public int RegistrationExpirySeconds { get; init; } = 300;

    public void Validate()
    {
        ValidateAddress(ServerAddress, "接続先");
        ValidateAddress(LocalAddress, "このPCのアドレス");

        // LocalPort may be 0, while ServerPort must be at least 1.
        if (ServerPort is < 1 or > 65535 || LocalPort is < 0 or > 65535)
            throw new ArgumentException("ポート番号を正しく入力してください。");

        if (!Regex.IsMatch(Extension, "^[0-9]{1,16}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("内線番号は1〜16桁の半角数字で入力してください。");

        // Besides being non-empty, the password may not hold CR, LF or NUL characters.
        if (string.IsNullOrEmpty(Password) || Password.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException("内線のパスワードを入力してください。");

        if (RegistrationExpirySeconds is < 60 or > 3600)
            throw new ArgumentException("登録の有効期間は60〜3600秒にしてください。");
    }

    public static string NormalizeDestination(string value)
    {
        // Only spaces and hyphens are removed after trimming, so "03-1234 5678" becomes
        // "0312345678", but an inner tab stays and fails the pattern below.
        var normalized = value.Trim().Replace("-", "", StringComparison.Ordinal)
                                     .Replace(" ", "", StringComparison.Ordinal);

        if (!Regex.IsMatch(normalized, "^[0-9*#]{1,32}$", RegexOptions.CultureInvariant))
            throw new ArgumentException("発信先は半角数字、＊、＃で入力してください。");

        return normalized;
    }

    private static void ValidateAddress(string value, string label)
    {
        var parts = value.Split('.');
        var strict = parts.Length == 4
            && !parts.Any(p => p.Length is 0 or > 3
                || p.Any(c => c is < '0' or > '9')
                || (p.Length > 1 && p[0] == '0')
                || !byte.TryParse(p, out _));

        if (!IPAddress.TryParse(value, out var address)
            || !strict
            || address.AddressFamily != AddressFamily.InterNetwork
            || Equals(address, IPAddress.Any)
            || Equals(address, IPAddress.Broadcast)
            || address.GetAddressBytes()[0] >= 224)
        {
            throw new ArgumentException(label + "は、使用するIPv4アドレスを入力してください。");
        }
    }

    /// <summary>保存したパスワードをログへ残さない。</summary>
    public override string ToString() => "電話の接続設定（認証情報は非表示）";
}
