/*
 * Reads the stored application configuration and maps it to a settings DTO. The handler takes the
 * first AppConfiguration row from the unit of work. If none exists, it returns built-in defaults
 * with IsSetupComplete set to false. Otherwise it copies the stored fields and decrypts the
 * Telegram bot token, gold API key and Gemini key through the encryption service. A blank
 * decrypted Telegram token is replaced with a placeholder.
 */
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Application.Features.Settings;

public class SettingsQueryHandler : IRequestHandler<GetSystemSettingsQuery, SystemSettingsDto>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEncryptionService _encryption;

    public SettingsQueryHandler(IUnitOfWork unitOfWork, IEncryptionService encryption)
    {
        _unitOfWork = unitOfWork;
        _encryption = encryption;
    }

    public async Task<SystemSettingsDto> Handle(GetSystemSettingsQuery request, CancellationToken cancellationToken)
    {
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);

        // With no stored configuration, defaults are returned and nothing is written back, so
        // every call gets the same defaults until a row is saved.
        if (config == null)
        {
            return new SystemSettingsDto(
                StoreName: "RoyalERP",
                StoreAddress: "",
                TaxNumber: "000-000-000",
                ContactPhone: "07700000000",
                VatRate: 0.0m,
                ZakatNisab: 85.0m,
                GoldApiKey: null,
                UsdToIqdRate: 1500m,
                EurToIqdRate: 1600m,
                TelegramBotToken: "YOUR_TELEGRAM_BOT_TOKEN",
                TelegramChatId: "",
                ManualGoldPrice: 110000m,
                ManualGoldPrice24K: 125000m,
                ManualGoldPrice22K: 115000m,
                ManualGoldPrice18K: 94000m,
                IsManualGoldPrice: true,
                OunceWeight: 31.1034768m,
                InvoiceNote: "ملاحظة: لا يتم الاسترجاع او الاستبدال الا ببضاعة هذه الفاتورة",
                LastBackup: null,
                IsSetupComplete: false,
                ScaleComPort: "",
                ScaleBaudRate: 9600,
                GeminiApiKey: "",
                AutoRoundDigits: 3,
                FixedLaborPerGram: null,
                EnablePricingRules: false,
                StoreLogoBase64: ""
            );
        }

        // The decrypted token is checked for null, empty or whitespace. A blank token therefore
        // comes out as the same placeholder string used in the no-configuration defaults, and
        // callers see one value for an unset token in both cases.
        var decryptedKey = _encryption.Decrypt(config.TelegramBotToken);
        if (string.IsNullOrWhiteSpace(decryptedKey))
        {
            decryptedKey = "YOUR_TELEGRAM_BOT_TOKEN";
        }

        // The gold and Gemini keys are decrypted without the blank fallback, so whatever Decrypt
        // returns is passed through as is. All other fields are copied unchanged, though some DTO
        // names differ from the entity's: TaxNumber comes from TaxRegistrationNumber, VatRate from
        // VatPercentage, ZakatNisab from ZakatNisabGrams and LastBackup from LastBackupDate.
        return new SystemSettingsDto(
            StoreName: config.StoreName,
            StoreAddress: config.StoreAddress,
            TaxNumber: config.TaxRegistrationNumber,
            ContactPhone: config.ContactPhone,
            VatRate: config.VatPercentage,
            ZakatNisab: config.ZakatNisabGrams,
            GoldApiKey: _encryption.Decrypt(config.GoldApiKey),
            UsdToIqdRate: config.UsdToIqdRate,
            EurToIqdRate: config.EurToIqdRate,
            TelegramBotToken: decryptedKey,
            TelegramChatId: config.TelegramChatId,
            ManualGoldPrice: config.ManualGoldPrice,
            ManualGoldPrice24K: config.ManualGoldPrice24K,
            ManualGoldPrice22K: config.ManualGoldPrice22K,
            ManualGoldPrice18K: config.ManualGoldPrice18K,
            IsManualGoldPrice: config.IsManualGoldPrice,
            OunceWeight: config.OunceWeight,
            InvoiceNote: config.InvoiceNote,
            LastBackup: config.LastBackupDate,
            IsSetupComplete: config.IsSetupComplete,
            ScaleComPort: config.ScaleComPort,
            ScaleBaudRate: config.ScaleBaudRate,
            GeminiApiKey: _encryption.Decrypt(config.GeminiApiKey),
            AutoRoundDigits: config.AutoRoundDigits,
            FixedLaborPerGram: config.FixedLaborPerGram,
            EnablePricingRules: config.EnablePricingRules,
            StoreLogoBase64: config.StoreLogoBase64
        );
    }
}
