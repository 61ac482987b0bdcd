/*
 * Lets a task run unawaited while still reporting any fault, either to a supplied handler or
 * through a message box built by UserErrorMessages.From.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.Extensions
{
    public static class TaskExtensions
    {
        public static void SafeFireAndForget(this Task task, Action<Exception>? onException = null)
        {
            task.ContinueWith(t =>
            {
                if (t.IsFaulted && t.Exception != null)
                {
                    // The handler receives the whole AggregateException. The fallback unwraps it
                    // to the base exception and marshals onto the UI dispatcher, because the
                    // continuation may run on a pool thread.
                    if (onException != null)
                        onException(t.Exception);
                    else
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            System.Windows.MessageBox.Show(UserErrorMessages.From(t.Exception.GetBaseException(), "SafeFireAndForget"), "خطأ", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error));
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
