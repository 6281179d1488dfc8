namespace HikariDenwa.Core.Theme;

/// <summary>
/// What a status element shows. Idle is first, so it is the default that StatusProps reports.
/// </summary>
public enum StatusState
{
    Idle,
    Ok,
    Info,
    Error,
    Ringing,
    Talking,
}
