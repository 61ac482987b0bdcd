/*
 * Builds and shows a modal right-to-left dialog that asks for an approval login name and password.
 * It returns them as InventoryAuditApprovalCredentials, or null when the user cancels or closes
 * the window. The password is handed over as a read-only SecureString copy, and the password box
 * is cleared on both paths.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Entities;

namespace ZalvoFen.Wpf.Services;

public sealed class InventoryAuditApprovalCredentialPrompt : IInventoryAuditApprovalCredentialPrompt
{
    public InventoryAuditApprovalCredentials? RequestCredentials(Window? owner)
    {
        // The dialog is centred on the owner when one is given and on the screen otherwise, so a
        // null owner is accepted.
        var dialog = new Window { Title = "تهيئة مسؤول اعتماد الجرد", Width = 440, Height = 245, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner, Owner = owner, FlowDirection = FlowDirection.RightToLeft, ShowInTaskbar = false };
        var login = new TextBox { Margin = new Thickness(0, 5, 0, 12), MinHeight = 30 };
        var password = new PasswordBox { Margin = new Thickness(0, 5, 0, 12), MinHeight = 30 };
        var root = new StackPanel { Margin = new Thickness(18) };
        root.Children.Add(new TextBlock { Text = "أدخل بيانات مسؤول الاعتماد المخصص مرة واحدة. بعد نجاح التحقق، تُحفظ محمية لهذا المستخدم.", TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = "اسم المستخدم", Margin = new Thickness(0, 10, 0, 0) });
        root.Children.Add(login);
        root.Children.Add(new TextBlock { Text = "كلمة المرور" });
        root.Children.Add(password);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var ok = new Button { Content = "حفظ ومتابعة", IsDefault = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 4, 6, 0) };
        var cancel = new Button { Content = "إلغاء", IsCancel = true, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 4, 6, 0) };
        // Setting DialogResult is what closes the modal dialog. A blank or whitespace login, or an
        // empty password, leaves the click without effect and keeps the dialog open. Cancel still
        // closes it through IsCancel.
        ok.Click += (_, _) => { if (!string.IsNullOrWhiteSpace(login.Text) && password.SecurePassword.Length > 0) dialog.DialogResult = true; };
        buttons.Children.Add(ok); buttons.Children.Add(cancel); root.Children.Add(buttons); dialog.Content = root;
        // The box is cleared before returning null, so a cancelled entry does not stay in the
        // control.
        if (dialog.ShowDialog() != true) { password.Clear(); return null; }
        // The copy is taken before Clear because Clear empties the box's own SecureString.
        // MakeReadOnly stops the receiver from changing the copied password.
        var secure = password.SecurePassword.Copy(); secure.MakeReadOnly(); password.Clear();
        // Only the login is trimmed; the password is passed exactly as typed.
        return new InventoryAuditApprovalCredentials(login.Text.Trim(), secure);
    }
}
