/*
 * Looks up theme brushes by resource key in the running application's resources and names the
 * status and text brushes; nothing is cached, so each property read does a fresh lookup.
 */
using System.Windows;
using System.Windows.Media;

namespace HikariDenwa.Core.Theme;

public static class ThemeBrushes
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws when the resource is not a
    /// SolidColorBrush.
    /// </summary>
    public static SolidColorBrush Get(string key)
        => (SolidColorBrush)Application.Current.FindResource(key);

    public static SolidColorBrush Idle    => Get("Brush.Status.Idle");
    public static SolidColorBrush Ringing => Get("Brush.Status.Ringing");
    /// <summary>
    /// Talking uses the plain Ok status key, while Ok reads the Ok text key.
    /// </summary>
    public static SolidColorBrush Talking => Get("Brush.Status.Ok");
    public static SolidColorBrush Ok      => Get("Brush.Status.Ok.Text");
    public static SolidColorBrush Warn    => Get("Brush.Status.Warn.Text");
    public static SolidColorBrush Error   => Get("Brush.Status.Error.Text");

    public static SolidColorBrush TextPrimary   => Get("Brush.Text.Primary");
    public static SolidColorBrush TextSecondary => Get("Brush.Text.Secondary");
    public static SolidColorBrush TextMuted     => Get("Brush.Text.Muted");
}
