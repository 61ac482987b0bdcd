using System.Windows;

namespace ZalvoFen.Wpf.Services
{
    /// <summary>
    /// واجهة الخدمة المسؤولة عن عرض الرسائل والمربعات المنبثقة للمستخدم.
    /// توفر طرقاً موحدة لعرض رسائل النجاح، الأخطاء، والتحذيرات ومربعات التأكيد.
    /// تتيح هذه الخدمة فصل منطق العرض أو المعالجة (ViewModels) عن تقديم الواجهة البرمجية للمستخدم (UI).
    /// </summary>
    public interface IMessageBoxService
    {
        /// <summary>
        /// إظهار رسالة معلوماتية أو نجاح.
        /// </summary>
        /// <param name="message">نص الرسالة.</param>
        /// <param name="title">العنوان المعروض في شريط الرسالة.</param>
        void ShowInfo(string message, string title = "نجاح");

        /// <summary>
        /// إظهار تحذير للمستخدم.
        /// </summary>
        /// <param name="message">نص الرسالة.</param>
        /// <param name="title">العنوان المعروض في شريط الرسالة.</param>
        void ShowWarning(string message, string title = "تنبيه");

        /// <summary>
        /// إظهار رسالة خطأ حرجة.
        /// </summary>
        /// <param name="message">نص الرسالة.</param>
        /// <param name="title">العنوان المعروض في شريط الرسالة.</param>
        void ShowError(string message, string title = "خطأ");

        /// <summary>
        /// طلب تأكيد من المستخدم للمتابعة في عملية ما (مثل حذف عنصر).
        /// </summary>
        /// <param name="message">نص الاستفسار لتأكيد العملية.</param>
        /// <param name="title">العنوان المعروض في شريط الرسالة.</param>
        /// <returns>إرجاع true في حال أكد المستخدم الموافقة، و false خلاف ذلك.</returns>
        bool Confirm(string message, string title = "تأكيد");

        /// <summary>
        /// إظهار نافذة إدخال بسيطة (Prompt) لطلب نص من المستخدم (غير آمن لبيانات كلمات المرور).
        /// </summary>
        /// <param name="message">رسالة السؤال.</param>
        /// <param name="title">عنوان النافذة.</param>
        /// <param name="defaultValue">قيمة افتراضية للحقل.</param>
        /// <returns>النص الذي أدخله المستخدم، أو null في حال الإلغاء.</returns>
        string? Prompt(string message, string title, string defaultValue = "");
    }
}
