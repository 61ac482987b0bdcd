/*
 * An immutable record returned for the settings query, bundling store details, tax and currency
 * rates, gold pricing options, scale port settings and service credentials.
 */
namespace ZalvoFen.Application.Features.Settings;

/// <summary>
/// LastBackup and FixedLaborPerGram are the only members declared nullable, so only they can report
/// an unset value.
/// </summary>
public record SystemSettingsDto(
    string StoreName,
    string StoreAddress,
    string TaxNumber,
    string ContactPhone,
    decimal VatRate,
    decimal ZakatNisab,
    string GoldApiKey,
    decimal UsdToIqdRate,
    decimal EurToIqdRate,
    string TelegramBotToken,
    string TelegramChatId,
    decimal ManualGoldPrice,
    decimal ManualGoldPrice24K,
    decimal ManualGoldPrice22K,
    decimal ManualGoldPrice18K,
    bool IsManualGoldPrice,
    decimal OunceWeight,
    string InvoiceNote,
    DateTime? LastBackup,
    bool IsSetupComplete,
    string ScaleComPort,
    int ScaleBaudRate,
    string GeminiApiKey,
    int AutoRoundDigits,
    decimal? FixedLaborPerGram,
    bool EnablePricingRules,
    string StoreLogoBase64
);
