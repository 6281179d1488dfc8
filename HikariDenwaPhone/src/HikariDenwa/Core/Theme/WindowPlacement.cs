using System;
using System.Windows;

namespace HikariDenwa.Core.Theme;

/// <summary>
/// Helpers for placing a Window within the working area of the screen.
/// Useful when a previously saved Left/Top would land off-screen
/// (e.g., when the user disconnects the monitor that hosted us).
/// </summary>
public static class WindowPlacement
{
    /// <summary>
    /// Move the window so it sits in the center of the primary work area.
    /// Width/Height should be set before calling so the math reads correctly.
    /// </summary>
    public static void CenterOnWorkArea(Window window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));

        var area = SystemParameters.WorkArea;
        // NaN means the size is automatic, so fall back to the rendered size.
        double w = double.IsNaN(window.Width)  ? window.ActualWidth  : window.Width;
        double h = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
        if (w <= 0 || h <= 0) return; // Window not yet measured; caller should re-invoke after Loaded.

        // Example: a work area 1920 wide and w of 800 gives left 560.
        double left = area.Left + (area.Width  - w) / 2;
        double top  = area.Top  + (area.Height - h) / 2;

        // Clamp inside area so the window never lands partially offscreen.
        left = Clamp(left, area.Left, Math.Max(area.Left, area.Right  - w));
        top  = Clamp(top,  area.Top,  Math.Max(area.Top,  area.Bottom - h));

        window.Left = left;
        window.Top  = top;
    }

    /// <summary>
    /// If the window's current Left/Top produces visible bounds outside the
    /// work area, re-center it. No-op if already visible.
    /// </summary>
    public static void EnsureOnScreen(Window window)
    {
        if (window is null) throw new ArgumentNullException(nameof(window));

        var area = SystemParameters.WorkArea;
        // Prefers the rendered size, unlike CenterOnWorkArea. Width may be NaN, which is caught
        // below.
        double w = window.ActualWidth  > 0 ? window.ActualWidth  : window.Width;
        double h = window.ActualHeight > 0 ? window.ActualHeight : window.Height;
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;

        // Any overlap with the work area counts as visible. NaN compares false, so an unset Left
        // or Top needs its own check.
        bool offscreen =
            window.Left + w <= area.Left  ||
            window.Left     >= area.Right ||
            window.Top  + h <= area.Top   ||
            window.Top      >= area.Bottom ||
            double.IsNaN(window.Left) ||
            double.IsNaN(window.Top);

        if (offscreen)
            CenterOnWorkArea(window);
    }

    /// <summary>
    /// Expects min &lt;= max. Callers use Math.Max so a window larger than the area pins to the
    /// left or top edge.
    /// </summary>
    private static double Clamp(double value, double min, double max)
        => value < min ? min : value > max ? max : value;
}
