/*
 * Attached bool property that calls Close on the Window it is set on when the value becomes true.
 * Non-Window targets and false values are ignored.
 */
using System.Windows;

namespace ZalvoFen.Wpf.Behaviors;

public static class WindowCloseBehavior
{
    public static readonly DependencyProperty CloseWhenProperty =
        DependencyProperty.RegisterAttached("CloseWhen", typeof(bool), typeof(WindowCloseBehavior), new PropertyMetadata(false, OnCloseWhenChanged));

    public static bool GetCloseWhen(DependencyObject obj) => (bool)obj.GetValue(CloseWhenProperty);
    public static void SetCloseWhen(DependencyObject obj, bool value) => obj.SetValue(CloseWhenProperty, value);

    private static void OnCloseWhenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Window window)
        {
            // The callback fires only on a change, so the value must go from false to true to
            // trigger a close.
            if (e.NewValue is bool b && b)
            {
                window.Close();
            }
        }
    }
}
