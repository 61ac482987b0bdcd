/*
 * Shows the dialogs used when missing inventory-audit goods are found again. PromptTrayRecovery
 * builds a window where the user enters how many pieces of a tray shortage were found and their
 * measured weight. A validator reruns on every edit, shows red or green feedback and enables the
 * accept button. The method returns the (count, weight) pair or null. ConfirmTrayRecovery and
 * PromptTrayRecoveryPieces wrap it and reduce that result to a bool or a count. For a single
 * GoldItem, RequestMeasurement asks a yes/no question and builds the recovery input.
 * ConfirmRecovery then shows a review of that input and its accounting effect before the caller
 * proceeds.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Services;

public sealed class InventoryAuditMissingRecoveryPrompt : IInventoryAuditMissingRecoveryPrompt
{
    /// <summary>
    /// Shows the full count-and-weight dialog and returns true only when the user accepts valid
    /// values; the entered numbers are discarded.
    /// </summary>
    public bool ConfirmTrayRecovery(Window? owner, InventoryAuditTrayShortage shortage)
        => PromptTrayRecovery(owner, shortage) is not null;

    /// <summary>
    /// Returns only the accepted piece count. The weight is dropped, and null means the dialog was
    /// cancelled or closed.
    /// </summary>
    public int? PromptTrayRecoveryPieces(Window? owner, InventoryAuditTrayShortage shortage)
    {
        var result = PromptTrayRecovery(owner, shortage);
        return result.HasValue ? result.Value.Count : null;
    }

    /// <summary>
    /// Returns the accepted piece count and the weight rounded to three decimals, or null when the
    /// dialog ends any other way.
    /// </summary>
    public (int Count, decimal Weight)? PromptTrayRecovery(Window? owner, InventoryAuditTrayShortage shortage)
    {
        var dialog = new Window
        {
            Title           = "إرجاع قطع من الصينية المفقودة",
            Width           = 470,
            SizeToContent   = SizeToContent.Height,
            ResizeMode      = ResizeMode.NoResize,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Owner           = owner,
            FlowDirection   = FlowDirection.RightToLeft,
            ShowInTaskbar   = false,
            Background      = System.Windows.Media.Brushes.White,
        };

        var root = new StackPanel { Margin = new Thickness(22) };

        // Header
        var header = new TextBlock
        {
            Text       = "إرجاع قطع إلى الصينية في المخزن",
            FontSize   = 16, FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                             System.Windows.Media.Color.FromRgb(0xB4, 0x82, 0x28)),
            Margin     = new Thickness(0, 0, 0, 6),
        };
        root.Children.Add(header);

        var subtitle = new TextBlock
        {
            Text       = $"الصينية: {shortage.ProductName}  |  الباركود: {shortage.Barcode}  (جرد {shortage.SessionNumber})",
            FontSize   = 12, Foreground = System.Windows.Media.Brushes.Gray,
            Margin     = new Thickness(0, 0, 0, 14),
        };
        root.Children.Add(subtitle);

        // Shortage summary box
        var summaryBox = new Border
        {
            Background      = new System.Windows.Media.SolidColorBrush(
                                   System.Windows.Media.Color.FromRgb(0xF5, 0xF7, 0xFA)),
            BorderBrush     = new System.Windows.Media.SolidColorBrush(
                                   System.Windows.Media.Color.FromRgb(0xE1, 0xE6, 0xEE)),
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(14),
            Margin          = new Thickness(0, 0, 0, 16),
        };
        var summaryStack = new StackPanel();
        summaryStack.Children.Add(new TextBlock
        {
            Text       = $"• العدد المفقود حالياً:  {shortage.MissingPieces} قطعة",
            FontWeight = FontWeights.SemiBold, FontSize = 13,
            Margin     = new Thickness(0, 0, 0, 4),
        });
        summaryStack.Children.Add(new TextBlock
        {
            Text       = $"• إجمالي الوزن المفقود:  {shortage.MissingWeight:N2} غرام",
            FontWeight = FontWeights.SemiBold, FontSize = 13,
        });
        summaryBox.Child = summaryStack;
        root.Children.Add(summaryBox);

        // Count label + box
        root.Children.Add(new TextBlock
        {
            Text = "عدد القطع المعثور عليها وتريد إرجاعها الآن:",
            FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 0, 0, 4),
        });

        // Prefilled with the whole missing count, formatted with the invariant culture so the
        // invariant parse in ValidateInput reads it back. Accepting straight away therefore
        // recovers every piece.
        var countBox = new TextBox
        {
            Text     = shortage.MissingPieces.ToString(CultureInfo.InvariantCulture),
            FontSize = 15, FontWeight = FontWeights.Bold,
            Padding  = new Thickness(8, 6, 8, 6),
            Margin   = new Thickness(0, 0, 0, 10),
        };
        root.Children.Add(countBox);

        // Weight label + box
        root.Children.Add(new TextBlock
        {
            Text = "الوزن الفعلي المقاس للقطع المعثور عليها (غ):",
            FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 0, 0, 4),
        });

        // Prefilled with the whole missing weight in invariant format, matching the full-count
        // default.
        var weightBox = new TextBox
        {
            Text     = shortage.MissingWeight.ToString(CultureInfo.InvariantCulture),
            FontSize = 15, FontWeight = FontWeights.Bold,
            Padding  = new Thickness(8, 6, 8, 6),
            Margin   = new Thickness(0, 0, 0, 10),
        };
        root.Children.Add(weightBox);

        // Dynamic feedback
        var feedbackBlock = new TextBlock
        {
            FontSize    = 12,
            FontWeight  = FontWeights.SemiBold,
            TextWrapping= TextWrapping.Wrap,
            Margin      = new Thickness(0, 0, 0, 16),
        };
        root.Children.Add(feedbackBlock);

        // Buttons
        var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var acceptBtn = new Button
        {
            Content    = "تأكيد الإرجاع للمخزن",
            IsDefault  = true,
            Padding    = new Thickness(18, 8, 18, 8),
            FontWeight = FontWeights.Bold,
            Margin     = new Thickness(0, 0, 10, 0),
        };
        var cancelBtn = new Button
        {
            Content  = "إلغاء",
            IsCancel = true,
            Padding  = new Thickness(18, 8, 18, 8),
        };

        // Checks run in a fixed order: count parses, is above zero, and is no more than the
        // missing pieces; then weight parses, is above zero, and is no more than the missing
        // weight; then the partial-count rule. The first failure shows a red message, disables
        // accept and returns. Only input that passes every check gets the green preview and an
        // enabled button.
        void ValidateInput()
        {
            var countStr = countBox.Text.Trim();
            // Commas become dots so a comma decimal separator still parses under the invariant
            // culture, e.g. "12,5" is read as 12.5.
            var weightStr = weightBox.Text.Trim().Replace(',', '.');

            // The count is tried with the invariant culture first and then with the current
            // culture.
            if (!int.TryParse(countStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) &&
                !int.TryParse(countStr, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            {
                feedbackBlock.Foreground = System.Windows.Media.Brushes.Red;
                feedbackBlock.Text       = "⚠️ يرجى إدخال عدد قطع صحيح.";
                acceptBtn.IsEnabled      = false;
                return;
            }

            if (count <= 0)
            {
                feedbackBlock.Foreground = System.Windows.Media.Brushes.Red;
                feedbackBlock.Text       = "⚠️ يجب إدخال عدد قطع أكبر من الصفر.";
                acceptBtn.IsEnabled      = false;
                return;
            }

            // A count above the shortage is refused, e.g. entering 6 when 5 pieces are missing.
            if (count > shortage.MissingPieces)
            {
                feedbackBlock.Foreground = System.Windows.Media.Brushes.Red;
                feedbackBlock.Text       = $"⚠️ عدد القطع المدخل ({count}) أكبر من العدد المفقود في الصينية ({shortage.MissingPieces} قطعة).";
                acceptBtn.IsEnabled      = false;
                return;
            }

            // The weight is parsed only with the invariant culture, after the comma replacement
            // above.
            if (!decimal.TryParse(weightStr, NumberStyles.Number, CultureInfo.InvariantCulture, out var weight))
            {
                feedbackBlock.Foreground = System.Windows.Media.Brushes.Red;
                feedbackBlock.Text       = "⚠️ يرجى إدخال وزن صحيح.";
                acceptBtn.IsEnabled      = false;
                return;
            }

            if (weight <= 0)
            {
                feedbackBlock.Foreground = System.Windows.Media.Brushes.Red;
                feedbackBlock.Text       = "⚠️ يجب إدخال وزن أكبر من الصفر.";
                acceptBtn.IsEnabled      = false;
                return;
            }

            if (weight > shortage.MissingWeight)
            {
                feedbackBlock.Foreground = System.Windows.Media.Brushes.Red;
                feedbackBlock.Text       = $"⚠️ الوزن المدخل ({weight:N2} غ) أكبر من إجمالي الوزن المفقود للصينية ({shortage.MissingWeight:N2} غ). تم رفض العملية.";
                acceptBtn.IsEnabled      = false;
                return;
            }

            // Stock mechanics rule: a partial piece count cannot carry the full missing weight.
            if (count < shortage.MissingPieces && weight >= shortage.MissingWeight)
            {
                feedbackBlock.Foreground = System.Windows.Media.Brushes.Red;
                feedbackBlock.Text       = $"⚠️ يوجد نقص في عدد القطع ({shortage.MissingPieces - count} قطعة متبقية)، فلا يمكن أن يكون الوزن مساوياً أو أكبر من الوزن المفقود ({shortage.MissingWeight:N2} غ). يرجى إدخال الوزن الفعلي للقطع المعثور عليها.";
                acceptBtn.IsEnabled      = false;
                return;
            }

            // Preview of what stays missing. With 5 pieces and 20 g missing, entering 3 pieces at
            // 12.5 g leaves 2 pieces and 7.5 g, rounded to three decimals.
            var remainingCount = shortage.MissingPieces - count;
            var remainingWeight = Math.Round(shortage.MissingWeight - weight, 3);

            feedbackBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                                           System.Windows.Media.Color.FromRgb(0x1E, 0x82, 0x3C));

            // A remaining count of zero selects the full-return message; otherwise the message
            // also shows the pieces and weight still missing.
            if (remainingCount == 0)
            {
                feedbackBlock.Text = $"✓ سيُعاد كامل العدد ({count} قطعة) بالوزن المدخل {weight:N2} غ إلى الصينية في المخزن.";
            }
            else
            {
                feedbackBlock.Text = $"✓ سيُعاد {count} قطعة بوزن {weight:N2} غ للمخزن  |  المتبقي في المفقودات: {remainingCount} قطعة بوزن {remainingWeight:N2} غ.";
            }
            acceptBtn.IsEnabled = true;
        }

        // The validator reruns on every keystroke in either box, so the button state always
        // follows the current text.
        countBox.TextChanged += (_, _) => ValidateInput();
        weightBox.TextChanged += (_, _) => ValidateInput();
        // This first run sets the feedback and button state for the prefilled values before any
        // edit is made.
        ValidateInput();

        (int, decimal)? chosen = null;

        // The click checks the count and weight bounds again, using invariant parsing, before
        // closing. Chosen is set only when those checks pass, and DialogResult is set together
        // with it.
        acceptBtn.Click += (_, _) =>
        {
            var countText = countBox.Text.Trim();
            var weightText = weightBox.Text.Trim().Replace(',', '.');

            if (int.TryParse(countText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var count) &&
                count > 0 && count <= shortage.MissingPieces &&
                decimal.TryParse(weightText, NumberStyles.Number, CultureInfo.InvariantCulture, out var weight) &&
                weight > 0 && weight <= shortage.MissingWeight)
            {
                // The weight is rounded to three decimals, e.g. 12.34567 becomes 12.346.
                chosen = (count, Math.Round(weight, 3));
                dialog.DialogResult = true;
            }
        };

        btnPanel.Children.Add(acceptBtn);
        btnPanel.Children.Add(cancelBtn);
        root.Children.Add(btnPanel);

        dialog.Content = root;
        // Focusing and selecting the count lets the user type over the prefilled value at once.
        countBox.Focus();
        countBox.SelectAll();

        // Chosen is returned only when the dialog closed through a successful accept; cancel or
        // the window's close button gives null.
        return dialog.ShowDialog() == true ? chosen : null;
    }

    /// <summary>
    /// Shows the item's details in a yes/no box with Yes as the default. On Yes it builds the
    /// recovery input from the barcode, the item's stored GrossWeight used as the measured weight,
    /// and a fixed reason text; any other answer returns null.
    /// </summary>
    public InventoryAuditMissingRecoveryInput? RequestMeasurement(Window? owner, GoldItem item)
    {
        var confirm = System.Windows.MessageBox.Show(owner,
            $"تأكيد العثور على القطعة وإعادتها للمخزن:\n\n" +
            $"• القطعة: {item.ProductName}\n" +
            $"• الباركود: {item.Barcode}\n" +
            $"• العيار: {item.Karat}\n" +
            $"• الوزن القائم: {item.GrossWeight:N2} غ\n" +
            $"• الوزن الصافي: {item.NetWeight:N2} غ\n\n" +
            $"هل تريد إرجاعها إلى المخزن الآن؟",
            "إعادة جرد قطعة مفقودة",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes);

        if (confirm != MessageBoxResult.Yes)
            return null;

        return new InventoryAuditMissingRecoveryInput(
            item.Barcode,
            item.GrossWeight,
            "تم استرجاع القطعة من شاشة المفقودات");
    }

    public bool ConfirmRecovery(Window? owner, GoldItem item, InventoryAuditMissingRecoveryReview review, InventoryAuditMissingRecoveryInput input)
    {
        // Picks the accounting line for the review. A null OriginalJournalEntryId gives the
        // no-linked-entry text. A BookValueIQD of zero gives a weight-based reversal text using
        // NetWeight. Any other value gives a book-value reversal text naming the original entry
        // id.
        var accounting = review.OriginalJournalEntryId is null
            ? "لم يُعثر على قيد خسارة مرتبط؛ لن يُنشأ قيد عكسي صوري."
            : review.BookValueIQD == 0
                ? $"سيُعكس وزن القطعة {review.NetWeight:N3} غ في قيد مستقل مرتبط بقيد الفقد الأصلي."
                : $"سيُعاد تسجيل قيمة دفترية {review.BookValueIQD:N0} د.ع. بقيد عكسي مستقل للقيد الأصلي {review.OriginalJournalEntryId}.";

        // The measured and stored gross weights are shown side by side to three decimals. The
        // return location is chosen by comparing OriginalLocationStatus with
        // LocationStatus.InVault cast to int, and every other value gets the second label.
        var message =
            $"تأكيد العثور على القطعة {review.Barcode}\n" +
            $"جلسة الفقد: {review.SessionNumber} بتاريخ {review.MissingRecordedAt:yyyy-MM-dd HH:mm}\n" +
            $"الوزن المقاس/المحفوظ: {input.MeasuredGrossWeight:N3} / {item.GrossWeight:N3} غ\n" +
            $"العودة إلى: {(review.OriginalLocationStatus == (int)Domain.Enums.LocationStatus.InVault ? "الخزنة" : "صالة العرض")}\n" +
            $"{accounting}\n" +
            $"سبب المراجعة: {input.Reason}\n" +
            "سيُعاد التحقق من البيانات والقيد داخل SQL قبل تغيير الحالة.";

        // Returns true only when the user answers Yes to the review; the MessageBox call sets no
        // default button.
        return System.Windows.MessageBox.Show(
            owner,
            message,
            "مراجعة استرجاع القطعة المفقودة",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Generic host for an input form. The content must be a StackPanel, otherwise the cast throws,
    /// and the continue and cancel buttons are appended to it. Each continue click calls getResult,
    /// and a null result keeps the dialog open.
    /// </summary>
    private static T? ShowInput<T>(Window? owner, string title, UIElement content, Func<T?> getResult)
        where T : class
    {
        T? result = null;
        var dialog = new Window { Title=title, Width=540, Height=560, ResizeMode=ResizeMode.NoResize, WindowStartupLocation=owner is null?WindowStartupLocation.CenterScreen:WindowStartupLocation.CenterOwner, Owner=owner, FlowDirection=FlowDirection.RightToLeft, ShowInTaskbar=false };
        var root = (StackPanel)content;
        var buttons = new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=System.Windows.HorizontalAlignment.Left };
        var ok = new Button { Content="متابعة التحقق", IsDefault=true, Padding=new Thickness(12,5,12,5), Margin=new Thickness(0,8,8,0) };
        var cancel = new Button { Content="إلغاء", IsCancel=true, Padding=new Thickness(12,5,12,5), Margin=new Thickness(0,8,8,0) };
        ok.Click += (_,_) => { result = getResult(); if (result is not null) dialog.DialogResult=true; };
        buttons.Children.Add(ok); buttons.Children.Add(cancel); root.Children.Add(buttons); dialog.Content=root;
        // The ShowDialog return value is ignored because result is non-null only after a continue
        // click that closed the dialog; cancel or close returns null.
        dialog.ShowDialog(); return result;
    }
}
