/*
 * Answers a user's help question with fixed Arabic text built from the screen registry. Answer
 * tries its rules in a fixed order and returns on the first hit: identity questions, greetings, a
 * request to list screens, help for one matched screen, a substring search over screen text, and
 * finally an apology. FindScreen picks the matched screen, preferring the screen the user is on
 * when the message refers to it.
 */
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
            // Trimmed, lowercased copy used for the keyword tests; the fallback search below uses
            // the raw message instead.
            var normalized = userMessage.Trim().ToLower();

            // 1. Meta Questions (Who are you?)
            if (normalized.Contains("من أنت") || normalized.Contains("ما هي وظيفتك") || normalized.Contains("what are you"))
            {
                return "أنا المساعد الذكي لنظام DravoVex. يمكنني إرشادك حول كيفية استخدام أي شاشة في النظام، والإجابة عن أسئلتك حول ميزات البرنامج.";
            }

            // 2. Greetings
            if (normalized.Contains("مرحبا") || normalized.Contains("أهلا") || Regex.IsMatch(normalized, @"\bhi\b") || normalized.Contains("hello"))
            {
                // The word-boundary regex stops "hi" from matching inside longer English words
                // such as "this", while "hello" is a plain substring test.
                return "أهلاً بك! كيف يمكنني مساعدتك اليوم؟ يمكنك سؤالي عن أي شاشة في النظام، مثلاً:\n- كيف أستخدم نقطة البيع؟\n- اشرح لي شاشة المخزون\n- ما هي وظيفة لوحة المعلومات؟\n- ساعدني في الشاشة الحالية";
            }

            // 3. List Screens
            if (normalized.Contains("شاشات") || normalized.Contains("كل الشاشات") || normalized.Contains("ما هي الشاشات"))
            {
                // Categories appear in the order they first occur in the registry, and each one
                // then lists its screens through GetByCategory.
                var categories = _registry.Screens.Values.Select(s => s.Category).Distinct().ToList();
                var sb = new StringBuilder();
                sb.AppendLine($"يحتوي النظام على {_registry.Screens.Count} شاشة مقسمة إلى {categories.Count} أقسام رئيسية:\n");
                
                foreach (var cat in categories)
                {
                    sb.AppendLine($"■ {cat}:");
                    var screensInCat = _registry.GetByCategory(cat);
                    foreach (var s in screensInCat)
                    {
                        sb.AppendLine($"   - {s.Name} ({s.Key})");
                    }
                    sb.AppendLine();
                }
                return sb.ToString();
            }

            // 4. Screen Specific Help
            var matchedScreen = FindScreen(normalized, currentScreenKey);
            // The reply has a fixed layout: name, description, then features, fields and buttons
            // one per line, then the how-to text; an empty list leaves only its heading.
            if (matchedScreen != null)
            {
                var sb = new StringBuilder();
                sb.AppendLine($"📄 **{matchedScreen.Name}**");
                sb.AppendLine($"ℹ️ {matchedScreen.Description}");
                sb.AppendLine("\n✨ الميزات الرئيسية:");
                foreach (var f in matchedScreen.Features) sb.AppendLine($"- {f}");
                
                sb.AppendLine("\n📋 البيانات المطلوبة:");
                foreach (var f in matchedScreen.Fields) sb.AppendLine($"- {f}");

                sb.AppendLine("\n🔘 الأزرار والإجراءات:");
                foreach (var b in matchedScreen.Buttons) sb.AppendLine($"- {b}");

                sb.AppendLine("\n💡 كيفية الاستخدام:");
                sb.AppendLine(matchedScreen.HowToUse);
                return sb.ToString();
            }

            // 5. Fallback Search
            var similar = _registry.Screens.Values
                .Where(s => s.Name.Contains(userMessage) || s.Description.Contains(userMessage) || s.Features.Any(f => f.Contains(userMessage)))
                .Take(3)
                .ToList();

            // Suggestions are up to three screens whose name, description or any feature contains
            // the untrimmed message, matched case-sensitively.
            if (similar.Any())
            {
                var sb = new StringBuilder();
                sb.AppendLine("هل تقصد إحدى هذه الشاشات؟\n");
                foreach (var s in similar) sb.AppendLine($"- {s.Name}: {s.Description}");
                sb.AppendLine("\nيرجى كتابة اسم الشاشة لمعرفة المزيد.");
                return sb.ToString();
            }

            return "عذراً، لم أفهم سؤالك ولم أجد الإجابة في قاعدة بياناتي ولا في معلومات الشاشات. يمكنك سؤالي عن وظيفة أي شاشة أو كتابة 'ما هي الشاشات' لعرض القائمة الكاملة.";
        }

        private ScreenInfo? FindScreen(string msg, string? currentKey)
        {
            // The current screen wins only if its key is registered and the message holds one of
            // the listed phrases, or holds the how-to phrase without the word for screen.
            if (currentKey != null && _registry.Get(currentKey) != null)
            {
                if (msg.Contains("هذه الشاشة") || msg.Contains("الشاشة الحالية") || msg.Contains("هنا") || (msg.Contains("كيف أستخدم") && !msg.Contains("شاشة")))
                {
                    return _registry.Get(currentKey);
                }
            }

            // Otherwise the first screen in registry enumeration order whose lowercased key or
            // exact name occurs in the message is chosen; null lets Answer fall through to the
            // search.
            foreach (var screen in _registry.Screens.Values)
            {
                if (msg.Contains(screen.Key.ToLower()) || msg.Contains(screen.Name))
                {
                    return screen;
                }
            }

            return null;
        }
    }
}
