/*
 * Shows the license state from an injected ILicenseService and lets the user activate with a
 * serial, continue on a trial, or exit, reporting the choice to the caller through DialogResult.
 * The constructor fills the status once through LoadLicenseStatus. That method checks clock
 * tampering first and asks about the trial only when the clock is not flagged, picking one of
 * three status texts and showing the trial button only for an active trial. Activate_Click awaits
 * the service's activation and closes with true on success; Trial_Click re-checks the trial before
 * closing with true; Exit_Click closes with false.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.Views
{
    public partial class ActivationWindow : Window
    {
        private readonly ILicenseService _licenseService;

        public ActivationWindow(ILicenseService licenseService)
        {
            InitializeComponent();
            _licenseService = licenseService;

            // Allow window dragging by clicking and holding anywhere in the window surface
            this.MouseLeftButtonDown += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                    this.DragMove();
            };

            // Runs after InitializeComponent so the named controls exist; an exception inside
            // becomes a red status message instead of escaping the constructor.
            LoadLicenseStatus();
        }

        private void LoadLicenseStatus()
        {
            try
            {
                // Hardware ID
                CpuIdTextBox.Text = _licenseService.GetCpuId();

                // Current license key (prefill the serial box if one is registered)
                string currentKey = _licenseService.GetCurrentLicenseKey();
                if (!string.IsNullOrWhiteSpace(currentKey))
                {
                    // A serial the user has already typed is kept; the registered key fills the
                    // box only while it is still blank.
                    if (string.IsNullOrWhiteSpace(SerialTextBox.Text))
                    {
                        SerialTextBox.Text = currentKey;
                    }
                }

                // Check tampering
                if (_licenseService.IsClockTampered())
                {
                    StatusTextBlock.Text = "تنبيه: تم التلاعب بوقت النظام! الرجاء تعديل ساعة الجهاز والاتصال بالإنترنت.";
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                    // Disable trial button if tampered
                    TrialButton.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Trial state is read only when the clock is not flagged, so a tampered clock
                    // hides the trial button whatever the remaining days are.
                    var isActive = _licenseService.IsTrialActive();

                    if (isActive)
                    {
                        // The same day count feeds both the status text and the button caption, so
                        // the two always agree.
                        var days = _licenseService.GetRemainingTrialDays();
                        StatusTextBlock.Text = $"البرنامج غير مفعل. يمكنك استخدام الفترة التجريبية (متبقي {days} أيام).";
                        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Orange;
                        TrialButton.Visibility = Visibility.Visible;
                        TrialButton.Content = $"بدء الفترة التجريبية (متبقي {days} أيام)";
                    }
                    else
                    {
                        StatusTextBlock.Text = "البرنامج غير مفعل - انتهت الفترة التجريبية!";
                        StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                        TrialButton.Visibility = Visibility.Collapsed;
                    }
                }
            }
            catch (Exception)
            {
                // Any failing service call lands here, and values already assigned before the
                // failure, such as the CPU ID, stay in place.
                StatusTextBlock.Text = "خطأ في تحميل بيانات الترخيص.";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private void CopyCpuId_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw when another process holds the clipboard, so a
                // failure is reported in a message box instead of propagating.
                System.Windows.Clipboard.SetText(CpuIdTextBox.Text);
                MessageBox.Show("تم نسخ معرف الجهاز (CPU ID) بنجاح إلى الحافظة.", "نسخ المعرف", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception)
            {
                MessageBox.Show("فشل في نسخ المعرف إلى الحافظة.", "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// This is async void because it is an event handler, so exceptions from the awaited call
        /// must be caught here, since no caller can observe them.
        /// </summary>
        private async void Activate_Click(object sender, RoutedEventArgs e)
        {
            // Surrounding whitespace is trimmed, so a key of only spaces counts as empty and stops
            // before any service call.
            string key = SerialTextBox.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("الرجاء إدخال سيريال التفعيل.", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Disabling the button blocks a second activation request while the first is awaited;
            // the finally block re-enables it on every path.
            ActivateButton.IsEnabled = false;
            StatusTextBlock.Text = "جاري التحقق من التفعيل والتواصل مع الخادم...";
            StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkGoldenrod;

            try
            {
                var (success, message) = await _licenseService.ActivateAsync(key);
                if (success)
                {
                    MessageBox.Show(message, "تم التفعيل بنجاح", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult is valid only for a window opened with ShowDialog; the
                    // caller gets true as the result of that call.
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    // A failed activation shows the service's message both in the status line and
                    // in a dialog.
                    StatusTextBlock.Text = message;
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
                    MessageBox.Show(message, "فشل التفعيل", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception)
            {
                StatusTextBlock.Text = "حدث خطأ أثناء الاتصال بخادم التفعيل.";
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.Red;
            }
            finally
            {
                ActivateButton.IsEnabled = true;
            }
        }

        private void Trial_Click(object sender, RoutedEventArgs e)
        {
            // The trial is checked again at click time instead of relying on the button's
            // visibility from load.
            if (_licenseService.IsTrialActive())
            {
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("لقد انتهت الفترة التجريبية الخاصة بك.", "الفترة التجريبية منتهية", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            // False tells the ShowDialog caller that the user chose neither activation nor the
            // trial.
            this.DialogResult = false;
            this.Close();
        }
    }
}
