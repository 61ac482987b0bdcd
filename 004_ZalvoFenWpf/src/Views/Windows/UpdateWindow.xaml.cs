/*
 * Presents an available update and lets the user download and launch it through IOtaUpdateService.
 * The download button creates _downloadCts, which turns the Later button into a cancel button and
 * lets OnClosing stop the download. The finally block disposes and clears it, so the Later button
 * closes the window again. Cancellations and failures return the controls to their idle state
 * through ResetState.
 */
using System;
using System.Windows;
using ZalvoFen.Wpf.Helpers;
using ZalvoFen.Wpf.Services;

namespace ZalvoFen.Wpf.Views.Windows
{
    public partial class UpdateWindow : Window
    {
        private readonly IOtaUpdateService _updateService;
        private readonly OtaUpdateInfo _info;
        private System.Threading.CancellationTokenSource? _downloadCts;

        public UpdateWindow(IOtaUpdateService updateService, OtaUpdateInfo info)
        {
            _updateService = updateService;
            _info = info;
            InitializeComponent();

            AppNameText.Text = string.IsNullOrWhiteSpace(info.ProductTitle) ? "DravoVex" : info.ProductTitle;
            CurrentVersionText.Text = updateService.CurrentVersion;
            NewVersionText.Text = info.CurrentVersion ?? "";
            // Without a preformatted size, bytes are shown in megabytes; 15,728,640 bytes gives
            // 15.0 MB.
            FileSizeText.Text = info.FileSizeFormatted ?? $"{info.FileSizeBytes / 1024.0 / 1024.0:0.0} MB";
            ReleaseNotesText.Text = string.IsNullOrWhiteSpace(info.ReleaseNotes) ? "لا توجد ملاحظات." : info.ReleaseNotes;
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            DownloadButton.IsEnabled = false;
            LaterButton.Content = "إلغاء";
            _downloadCts = new System.Threading.CancellationTokenSource();

            // Progress is constructed on the UI thread, so its callback runs there and may touch
            // controls directly.
            var progress = new Progress<(long downloaded, long total)>(p =>
            {
                // A total of zero or less shows 0%, and the percentage is capped at 100; 5,242,880
                // of 10,485,760 bytes gives 50.0% and "5.0 MB / 10.0 MB".
                var percent = p.total > 0 ? Math.Min(100, p.downloaded * 100.0 / p.total) : 0;
                DownloadProgress.Value = percent;
                ProgressText.Text = $"جاري التحميل... {percent:0.0}% ({p.downloaded / 1024.0 / 1024.0:0.0} MB / {p.total / 1024.0 / 1024.0:0.0} MB)";
            });

            try
            {
                var path = await _updateService.DownloadUpdateAsync(_info, progress, _downloadCts.Token);
                DownloadProgress.Value = 100;
                ProgressText.Text = "اكتمل التحميل والتحقق. جاري تشغيل المثبّت...";
                _updateService.LaunchInstallerAndExit(path);
            }
            catch (OperationCanceledException)
            {
                ResetState("تم إلغاء التحميل.");
            }
            catch (Exception ex)
            {
                ResetState("فشل التحميل.");
                MessageBox.Show(this, Helpers.UserErrorMessages.From(ex, "UpdateWindow"), "خطأ في التحديث",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _downloadCts?.Dispose();
                _downloadCts = null;
            }
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            // A non-null token source means a download is running, so the button cancels it
            // instead of closing; the download then ends through the OperationCanceledException
            // path.
            if (_downloadCts != null)
            {
                _downloadCts.Cancel();
                return;
            }

            Close();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Closing the window mid-download cancels the transfer rather than leaving it running.
            _downloadCts?.Cancel();
            base.OnClosing(e);
        }

        private void ResetState(string message)
        {
            DownloadButton.IsEnabled = true;
            LaterButton.Content = "لاحقاً";
            DownloadProgress.Value = 0;
            ProgressText.Text = message;
        }
    }
}
