using System.Windows;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// واجهة مسؤولة عن التنقل بين شاشات وعروض واجهة المستخدم في تجربة WPF.
    /// توفر طريقة تربط الـ ViewModel بالشاشة (View) أو تنشئ عروض ونوافذ جديدة برمجياً.
    /// </summary>
    public interface INavigationService
    {
        /// <summary>
        /// الانتقال إلى ViewModel من نوع معين (مثلاً الانتقال إلى صفحة لوحة التحكم DashboardView .. إلخ).
        /// </summary>
        TViewModel NavigateTo<TViewModel>() where TViewModel : class;

        /// <summary>
        /// الانتقال إلى ViewModel عن طريق نوعه العام Type.
        /// </summary>
        object NavigateTo(Type viewModelType);

        /// <summary>
        /// الحصول على نسخة من النافذة والصفحة وإنشائها دون ربطها بـ ViewModel.
        /// </summary>
        TWindow CreateWindow<TWindow>() where TWindow : Window;

        /// <summary>
        /// استخراج نوافذ وحوارات جاهزة لخدمات معينة مع ربطها بنافذة أم (Owner) للتمركز داخل النافذة الأم بدلاً من الشاشة.
        /// </summary>
        TService CreateForWindow<TService>(Window owner) where TService : class;
    }
}
