/*
 * Holds the shop-wide settings in a single entity: store identity, tax and exchange rates, manual
 * gold prices per karat, messaging and scale connection details, invoice text and pricing
 * switches. The public constructor and Update assign the same fields with the same normalization,
 * so a value passed through either is stored the same way, and Update also stamps UpdatedAt.
 * CompleteSetup and UpdateBackupDate each change one flag or date that Update never touches, so
 * the setup status and the backup time survive an ordinary settings save.
 */
using ZalvoFen.Domain.Common;

namespace ZalvoFen.Domain.Entities
{
    public class AppConfiguration : BaseEntity
    {
        public string StoreName { get; private set; } = default!;
        public string StoreAddress { get; private set; } = string.Empty;
        public string StoreLogoBase64 { get; private set; } = string.Empty;
        public string TaxRegistrationNumber { get; private set; } = default!;
        public string ContactPhone { get; private set; } = default!;

        // Financial
        public decimal VatPercentage { get; private set; }
        public decimal ZakatNisabGrams { get; private set; }
        public string GoldApiKey { get; private set; } = string.Empty;
        /// <summary>
        /// These initializers repeat the constructor's parameter defaults, so an instance made
        /// through the private constructor starts from the same values until they are overwritten.
        /// </summary>
        public decimal UsdToIqdRate { get; private set; } = 1500m;
        public decimal EurToIqdRate { get; private set; } = 1600m;

        // Telegram
        public string TelegramBotToken { get; private set; } = string.Empty;
        public string TelegramChatId { get; private set; } = string.Empty;

        public string GeminiApiKey { get; private set; } = string.Empty;

        // Scale (RS232)
        public string ScaleComPort { get; private set; } = string.Empty;
        public int ScaleBaudRate { get; private set; } = 9600;

        // Manual Prices
        public decimal ManualGoldPrice { get; private set; } = 110000m; // 21K default
        public decimal ManualGoldPrice24K { get; private set; } = 125000m;
        public decimal ManualGoldPrice22K { get; private set; } = 115000m;
        public decimal ManualGoldPrice18K { get; private set; } = 94000m;
        public bool IsManualGoldPrice { get; private set; } = true;

        // Unit Conversion
        public decimal OunceWeight { get; private set; } = 31.1034768m;

        // Invoice Settings
        public string InvoiceNote { get; private set; } = "ملاحظة: البضاعة المباعة لا ترد ولا تستبدل إلا ضمن الشروط المحددة.";
        public int AutoRoundDigits { get; private set; } = 3;
        public DateTime? LastBackupDate { get; private set; }

        /// <summary>
        /// Only the constructor's isSetupComplete argument and CompleteSetup set this flag; Update
        /// leaves it unchanged.
        /// </summary>
        public bool IsSetupComplete { get; private set; }

        // Pricing
        public decimal? FixedLaborPerGram { get; private set; }
        public bool EnablePricingRules { get; private set; } = false;

        private AppConfiguration() { } // For EF Core

        /// <summary>
        /// Optional parameters let a caller supply only the four store identity values; every other
        /// setting falls back to the same defaults the property initializers use. UpdatedAt is not
        /// set here.
        /// </summary>
        public AppConfiguration(
            string storeName,
            string storeAddress,
            string taxNumber,
            string phone,
            decimal vat = 0.0m,
            decimal nisab = 85.0m,
            string goldApiKey = "",
            decimal usdToIqdRate = 1500,
            decimal eurToIqdRate = 1600,
            string telegramBotToken = "", 
            string telegramChatId = "",
            decimal manualPrice = 110000,
            decimal manualPrice24K = 125000,
            decimal manualPrice22K = 115000,
            decimal manualPrice18K = 94000,
            bool isManual = true,
            decimal ounceWeight = 31.1034768m,
            string invoiceNote = "ملاحظة: البضاعة المباعة لا ترد ولا تستبدل إلا ضمن الشروط المحددة.",
            int autoRoundDigits = 3,
            bool isSetupComplete = false,
            string scaleComPort = "",
            int scaleBaudRate = 9600,
            string GeminiApiKey = "",
            decimal? fixedLaborPerGram = null,
            bool enablePricingRules = false,
            string storeLogoBase64 = "")
        {
            StoreName = storeName;
            // Optional text fields are coalesced from null to empty, so readers can compare
            // against string.Empty without a null check. StoreName, TaxRegistrationNumber and
            // ContactPhone are stored exactly as given, null included.
            StoreAddress = storeAddress ?? string.Empty;
            StoreLogoBase64 = storeLogoBase64 ?? string.Empty;
            TaxRegistrationNumber = taxNumber;
            ContactPhone = phone;
            VatPercentage = vat;
            ZakatNisabGrams = nisab;
            GoldApiKey = goldApiKey ?? string.Empty;
            UsdToIqdRate = usdToIqdRate;
            EurToIqdRate = eurToIqdRate;
            TelegramBotToken = telegramBotToken ?? string.Empty;
            TelegramChatId = telegramChatId ?? string.Empty;
            ManualGoldPrice = manualPrice;
            ManualGoldPrice24K = manualPrice24K;
            ManualGoldPrice22K = manualPrice22K;
            ManualGoldPrice18K = manualPrice18K;
            IsManualGoldPrice = isManual;
            // A zero or negative ounce weight falls back to the default: passing 0 stores
            // 31.1034768, while 31.1 is kept.
            OunceWeight = ounceWeight > 0 ? ounceWeight : 31.1034768m;
            // A null or empty note is replaced by the default note; a whitespace-only note passes
            // IsNullOrEmpty and is stored as is.
            InvoiceNote = string.IsNullOrEmpty(invoiceNote) ? "ملاحظة: البضاعة المباعة لا ترد ولا تستبدل إلا ضمن الشروط المحددة." : invoiceNote;
            IsSetupComplete = isSetupComplete;
            ScaleComPort = scaleComPort ?? string.Empty;
            ScaleBaudRate = scaleBaudRate;
            // The parameter GeminiApiKey has the same name as the property, so this. is needed to
            // assign the property rather than the parameter.
            this.GeminiApiKey = GeminiApiKey ?? string.Empty;
            // Rounding digits must be positive: 0 or -2 becomes 3, while 4 is kept.
            AutoRoundDigits = (autoRoundDigits > 0) ? autoRoundDigits : 3;
            FixedLaborPerGram = fixedLaborPerGram;
            EnablePricingRules = enablePricingRules;
        }

        /// <summary>
        /// Overwrites every setting at once. The last four parameters are optional, so a caller
        /// that omits them resets GeminiApiKey to empty, FixedLaborPerGram to null,
        /// EnablePricingRules to false and StoreLogoBase64 to empty instead of keeping the stored
        /// values. IsSetupComplete and LastBackupDate are not parameters and stay as they were.
        /// </summary>
        public void Update(
            string storeName, 
            string storeAddress, 
            string taxNumber, 
            string phone, 
            decimal vat,
            decimal nisab,
            string goldApiKey,
            decimal usdToIqdRate,
            decimal eurToIqdRate,
            string telegramBotToken,
            string telegramChatId,
            decimal manualPrice,
            decimal manualPrice24K,
            decimal manualPrice22K,
            decimal manualPrice18K,
            bool isManual,
            decimal ounceWeight,
            string invoiceNote,
            int autoRoundDigits,
            string scaleComPort,
            int scaleBaudRate,
            string GeminiApiKey = "",
            decimal? fixedLaborPerGram = null,
            bool enablePricingRules = false,
            string storeLogoBase64 = "")
        {
            StoreName = storeName;
            StoreAddress = storeAddress ?? string.Empty;
            StoreLogoBase64 = storeLogoBase64 ?? string.Empty;
            TaxRegistrationNumber = taxNumber;
            ContactPhone = phone;
            VatPercentage = vat;
            ZakatNisabGrams = nisab;
            GoldApiKey = goldApiKey ?? string.Empty;
            UsdToIqdRate = usdToIqdRate;
            EurToIqdRate = eurToIqdRate;
            TelegramBotToken = telegramBotToken ?? string.Empty;
            TelegramChatId = telegramChatId ?? string.Empty;
            ManualGoldPrice = manualPrice;
            ManualGoldPrice24K = manualPrice24K;
            ManualGoldPrice22K = manualPrice22K;
            ManualGoldPrice18K = manualPrice18K;
            IsManualGoldPrice = isManual;
            // Same fallbacks as the constructor: a non-positive ounce weight, an empty note and
            // non-positive rounding digits revert to their defaults.
            OunceWeight = ounceWeight > 0 ? ounceWeight : 31.1034768m;
            InvoiceNote = string.IsNullOrEmpty(invoiceNote) ? "ملاحظة: البضاعة المباعة لا ترد ولا تستبدل إلا ضمن الشروط المحددة." : invoiceNote;
            ScaleComPort = scaleComPort ?? string.Empty;
            ScaleBaudRate = scaleBaudRate;
            this.GeminiApiKey = GeminiApiKey ?? string.Empty;
            AutoRoundDigits = (autoRoundDigits > 0) ? autoRoundDigits : 3;
            FixedLaborPerGram = fixedLaborPerGram;
            EnablePricingRules = enablePricingRules;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// This is a one-way switch; nothing in this class sets IsSetupComplete back to false after
        /// construction.
        /// </summary>
        public void CompleteSetup()
        {
            IsSetupComplete = true;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Both timestamps come from separate DateTime.UtcNow reads, so LastBackupDate and
        /// UpdatedAt can differ by a tick.
        /// </summary>
        public void UpdateBackupDate()
        {
            LastBackupDate = DateTime.UtcNow;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
