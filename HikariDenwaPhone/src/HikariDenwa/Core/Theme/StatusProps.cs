/*
 * Registers an attached State property of type StatusState that any WPF element can carry, read
 * and written through the static SetState and GetState accessors.
 */
using System.Windows;

namespace HikariDenwa.Core.Theme;

public static class StatusProps
{
    public static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached(
            "State",
            typeof(StatusState),
            typeof(StatusProps),
            new FrameworkPropertyMetadata(StatusState.Idle));

    public static void SetState(DependencyObject element, StatusState value)
        => element.SetValue(StateProperty, value);

    /// <summary>
    /// Elements that were never set return Idle, the metadata default.
    /// </summary>
    public static StatusState GetState(DependencyObject element)
        => (StatusState)element.GetValue(StateProperty);
}
