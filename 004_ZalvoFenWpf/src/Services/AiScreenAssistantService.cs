/*
 * Answers chat questions about the application's screens with fixed replies, taking every screen
 * detail from the injected ScreenRegistry. Answer normalises the message, then tries rules in a
 * fixed order: identity, greeting, full screen list, one specific screen through FindScreen, and
 * finally a loose text search. The first rule that matches decides the reply, and FindScreen can
 * pick the screen the caller reports as current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalvoFen.Wpf.Services
{
    public class AiScreenAssistantService : IAiScreenAssistantService
    {
        private readonly ScreenRegistry _registry;

        public AiScreenAssistantService(ScreenRegistry registry)
        {
            _registry = registry;
        }

        public string Answer(string userMessage, string? currentScreenKey = null)
        {
            // Trimming and lower-casing lets the keyword checks ignore surrounding spaces and
            // English letter case; the fallback search below uses the raw message instead.
            var msg = userMessage.Trim().ToLower();

            // 1. Identity
            if (msg.Contains("من أنت") || msg.Contains("ما هي وظيفتك") || msg.Contains("what are you"))
            {
                return "أنا المساعد الذكي لنظام DravoVex. يمكنني إرشادك حول كيفية استخدام أي شاشة في النظام، والإجابة عن أسئلتك حول ميزات البرنامج.";
            }

            // 2. Greetings
            if (msg.Contains("مرحبا") || msg.Contains("أهلا") || Regex.IsMatch(msg, @"\bhi\b") || msg.Contains("hello"))
            {
                // The word-boundary pattern matches "hi" only as a separate word, so a message
                // such as "this" falls through to later rules.
                return "أهلاً بك! كيف يمكنني مساعدتك اليوم؟ يمكنك سؤالي عن أي شاشة في النظام، مثلاً:\n- كيف أستخدم نقطة البيع؟\n- اشرح لي شاشة المخزون\n- ما هي وظيفة لوحة المعلومات؟\n- ساعدني في الشاشة الحالية";
            }

            // 3. List all screens
            if (msg.Contains("شاشات") || msg.Contains("كل الشاشات") || msg.Contains("ما هي الشاشات"))
            {
                // Distinct keeps categories in the order they first appear among the registry's
                // screens, which sets the order of the sections below.
                var categories = _registry.Screens.Values.Select(s => s.Category).Distinct().ToList();
                var sb = new StringBuilder();
                sb.AppendLine($"يحتوي النظام على {_registry.Screens.Count} شاشة مقسمة إلى {categories.Count} أقسام رئيسية:\n");

                foreach (var cat in categories)
                {
                    sb.AppendLine($"■ {cat}:");
                    foreach (var s in _registry.GetByCategory(cat))
                    {
                        sb.AppendLine($"   - {s.Name} ({s.Key})");
                    }
                    sb.AppendLine();
                }
                return sb.ToString();
            }

            // 4. Find specific screen details
            var foundScreen = FindScreen(msg, currentScreenKey);
            // A message that matched the list rule above never reaches this card, even if it also
            // names a screen.
            if (foundScreen != null)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"📄 **{foundScreen.Name}**");
                sb.AppendLine($"ℹ️ {foundScreen.Description}");

                sb.AppendLine("\n✨ الميزات الرئيسية:");
                foreach (var f in foundScreen.Features) sb.AppendLine($"- {f}");

                sb.AppendLine("\n📋 البيانات المطلوبة:");
                foreach (var f in foundScreen.Fields) sb.AppendLine($"- {f}");

                sb.AppendLine("\n🔘 الأزرار والإجراءات:");
                foreach (var b in foundScreen.Buttons) sb.AppendLine($"- {b}");

                sb.AppendLine("\n💡 كيفية الاستخدام:");
                sb.AppendLine(foundScreen.HowToUse);

                return sb.ToString();
            }

            // 5. Fallback - try to see if the message matches some features or descriptions
            var matchingScreens = _registry.Screens.Values
                .Where(s => s.Name.Contains(userMessage) || s.Description.Contains(userMessage) || s.Features.Any(f => f.Contains(userMessage)))
                .Take(3)
                .ToList();

            // That search is case-sensitive on the original, untrimmed message, and keeps at most
            // three screens, in registry order, matched by name, description or any feature.
            if (matchingScreens.Count > 0)
            {
                var sb = new StringBuilder();
                sb.AppendLine("هل تقصد إحدى هذه الشاشات؟\n");
                foreach (var s in matchingScreens)
                {
                    sb.AppendLine($"- {s.Name}: {s.Description}");
                }
                sb.AppendLine("\nيرجى كتابة اسم الشاشة لمعرفة المزيد.");
                return sb.ToString();
            }

            return "عذراً، لم أفهم سؤالك ولم أجد الإجابة في قاعدة بياناتي ولا في معلومات الشاشات. يمكنك سؤالي عن وظيفة أي شاشة أو كتابة 'ما هي الشاشات' لعرض القائمة الكاملة.";
        }

        private ScreenInfo? FindScreen(string msg, string? currentKey)
        {
            // Current screen
            if (currentKey != null && _registry.Get(currentKey) != null)
            {
                // The current screen wins only when its key is registered and the message refers
                // to it, or asks how to use without containing the word for screen.
                if (msg.Contains("هذه الشاشة") || msg.Contains("الشاشة الحالية") || msg.Contains("هنا") || (msg.Contains("كيف أستخدم") && !msg.Contains("شاشة")))
                {
                    return _registry.Get(currentKey);
                }
            }

            // Search by name or key
            foreach (var s in _registry.Screens.Values)
            {
                // Keys are compared lower-cased against the lower-cased message, while names are
                // compared as stored; if several screens match, the first in the registry's
                // enumeration order is returned.
                if (msg.Contains(s.Key.ToLower()) || msg.Contains(s.Name))
                {
                    return s;
                }
            }

            return null;
        }
    }
}
