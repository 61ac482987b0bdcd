using System.Windows;

namespace ZalvoFen.Wpf.Behaviors;

/// <summary>
/// أداة مساعدة لإغلاق النوافذ من الواجهة (XAML) عندما تصبح خاصية CloseWhen=true، وذلك لفصل واجهة العرض عن منطق المعالج.
/// </summary>
public static class WindowCloseBehavior
{
    public static readonly DependencyProperty CloseWhenProperty =
        DependencyProperty.RegisterAttached("CloseWhen", typeof(bool), typeof(WindowCloseBehavior),
            new PropertyMetadata(false, OnCloseWhenChanged));

    public static bool GetCloseWhen(DependencyObject obj) => (bool)obj.GetValue(CloseWhenProperty);
    public static void SetCloseWhen(DependencyObject obj, bool value) => obj.SetValue(CloseWhenProperty, value);

    /// <summary>
    /// Only a change to true closes the window. Setting true while already true raises no change,
    /// so the bound value must go back to false before reuse. Non-Window targets are ignored.
    /// </summary>
    private static void OnCloseWhenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Window window && e.NewValue is bool b && b)
        {
            window.Close();
        }
    }
}
