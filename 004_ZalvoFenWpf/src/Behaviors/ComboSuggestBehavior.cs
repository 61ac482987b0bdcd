/*
 * Adds suggestions to an editable ComboBox once the attached IsEnabled value is set to true. On
 * Loaded, it builds a popup ListBox under the template's editor text box. While the user types, it
 * filters the string items of ItemsSource by a case-insensitive substring match, puts prefix
 * matches first and then sorts alphabetically, and keeps at most 12. The Down key moves focus into
 * the list. Enter or a mouse click there writes the chosen string into the combo's text and
 * returns focus to the editor. The popup is stored in combo.Tag, which also marks the combo as
 * already attached.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalvoFen.Wpf.Behaviors;

/// <summary>
/// Shows a suggestion list under an editable <see cref="ComboBox"/> while typing.
/// </summary>
public static class ComboSuggestBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(ComboSuggestBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private const int MaxSuggestions = 12;

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ComboBox combo && (bool)e.NewValue)
        {
            // Loaded can fire again, for example when the control is re-added to the visual tree,
            // so Attach guards itself against attaching twice.
            combo.Loaded += (_, _) => Attach(combo);
        }
    }

    private static void Attach(ComboBox combo)
    {
        // A Popup already in Tag means the handlers exist, so a repeated Loaded event adds no
        // duplicate handlers.
        if (combo.Tag is Popup)
        {
            return;
        }

        // Applying the template first makes the template's named parts findable; a combo without a
        // PART_EditableTextBox text box gets nothing attached.
        combo.ApplyTemplate();
        var template = combo.Template;
        var editorObj = template?.FindName("PART_EditableTextBox", combo);
        if (editorObj is not TextBox editor)
        {
            return;
        }

        var list = new ListBox
        {
            MaxHeight = 220,
            MinWidth = Math.Max(combo.ActualWidth, 150),
            FontSize = combo.FontSize,
            FlowDirection = combo.FlowDirection,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(212, 175, 55)),
            BorderThickness = new Thickness(1),
            Focusable = true
        };

        var popup = new Popup
        {
            PlacementTarget = combo,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = list
        };
        combo.Tag = popup;

        editor.TextChanged += (_, _) =>
        {
            // Text changes made while the editor lacks keyboard focus, such as writes from code or
            // bindings, do not open the popup.
            if (!editor.IsKeyboardFocusWithin)
            {
                return;
            }

            var typed = editor.Text?.Trim() ?? string.Empty;
            if (typed.Length == 0 || combo.ItemsSource is not { } itemsSource)
            {
                popup.IsOpen = false;
                return;
            }

            // OfType skips non-string items. For example, typing "al" against "Gold", "Salt" and
            // "Alpha" gives "Alpha" (prefix, key 0) and then "Salt" (key 1); "Gold" has no match.
            var matches = itemsSource
                .OfType<string>()
                .Where(s => s.Contains(typed, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.StartsWith(typed, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(s => s)
                .Take(MaxSuggestions)
                .ToList();

            // A single suggestion equal to the typed text, ignoring case, offers nothing new, so
            // the popup closes.
            if (matches.Count == 0 || (matches.Count == 1 &&
                                       string.Equals(matches[0], typed, StringComparison.OrdinalIgnoreCase)))
            {
                popup.IsOpen = false;
                return;
            }

            list.ItemsSource = matches;
            // The width is recomputed because the combo may have been resized since Attach ran.
            list.MinWidth = Math.Max(combo.ActualWidth, 150);
            popup.IsOpen = true;
        };

        editor.PreviewKeyDown += (_, e) =>
        {
            if (!popup.IsOpen)
            {
                return;
            }

            if (e.Key == Key.Down)
            {
                // ContainerFromIndex can return null if the containers are not generated yet; in
                // that case only the selection changes.
                list.SelectedIndex = 0;
                (list.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter in the editor only closes the popup and keeps the typed text as it is.
                popup.IsOpen = false;
                e.Handled = true;
            }
        };

        // A value that is not a string, such as null when nothing is selected, is ignored;
        // otherwise the caret ends after the inserted text.
        void Commit(object? value)
        {
            if (value is not string text)
            {
                return;
            }

            popup.IsOpen = false;
            combo.Text = text;
            editor.Focus();
            editor.CaretIndex = text.Length;
        }

        list.PreviewMouseLeftButtonUp += (_, e) =>
        {
            // ContainerFromElement maps the clicked inner visual to its ListBoxItem; a click on
            // empty list space finds none and does nothing.
            if (ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem li)
            {
                Commit(li.Content);
                e.Handled = true;
            }
        };

        list.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                Commit(list.SelectedItem);
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                popup.IsOpen = false;
                editor.Focus();
                e.Handled = true;
            }
        };

        // Closes the popup so it does not stay open after its target leaves the tree.
        combo.Unloaded += (_, _) => popup.IsOpen = false;
    }
}
