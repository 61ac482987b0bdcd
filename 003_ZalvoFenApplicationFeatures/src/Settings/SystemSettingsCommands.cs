using FluentValidation;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace ZalvoFen.Application.Features.Settings;

public record SaveSystemSettingsCommand(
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
    int AutoRoundDigits,
    string ScaleComPort,
    int ScaleBaudRate,
    string GeminiApiKey,
    decimal? FixedLaborPerGram,
    bool EnablePricingRules,
    string StoreLogoBase64) : IRequest<bool>;

/// <summary>
/// أمر عمل نسخة احتياطية للقاعدة
/// </summary>
public record BackupDatabaseCommand(string BackupPath) : IRequest<string>;

// Handler لحفظ الإعدادات
public class SaveSystemSettingsCommandHandler : IRequestHandler<SaveSystemSettingsCommand, bool>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEncryptionService _encryption;
    private readonly IAuthorizationService _auth;
    private readonly ICurrentUserService _currentUser;

    public SaveSystemSettingsCommandHandler(IUnitOfWork unitOfWork, IEncryptionService encryption,
        IAuthorizationService auth, ICurrentUserService currentUser)
    {
        _unitOfWork = unitOfWork;
        _encryption = encryption;
        _auth = auth;
        _currentUser = currentUser;
    }

    public async Task<bool> Handle(SaveSystemSettingsCommand request, CancellationToken cancellationToken)
    {
        // The role check runs before any read or write, so a rejected caller changes nothing.
        _auth.RequireRole(UserRole.Admin);

        var configRepo = _unitOfWork.Repository<AppConfiguration>();
        // استخدام Query() بدلاً من GetAllAsync لتجنب تحميل كل الصفوف بلا حدود
        var config = await configRepo.Query().FirstOrDefaultAsync(cancellationToken);

        // حفظ القيمة القديمة قبل التحديث لتسجيل تغييرات معدل الضريبة
        var oldVat = config?.VatPercentage;

        // Keys are encrypted before branching, so both the insert and the update paths only ever
        // store ciphertext.
        var encryptedGoldKey = _encryption.Encrypt(request.GoldApiKey);
        var encryptedBotToken = _encryption.Encrypt(request.TelegramBotToken);
        var encryptedGeminiKey = _encryption.Encrypt(request.GeminiApiKey);

        if (config == null)
        {
            // The first save creates the configuration row with setup not complete. The update branch
            // does not pass that flag, so an existing value is left as it is.
            config = new AppConfiguration(
                request.StoreName, request.StoreAddress, request.TaxNumber, request.ContactPhone, 
                request.VatRate, request.ZakatNisab, encryptedGoldKey, request.UsdToIqdRate, request.EurToIqdRate,
                encryptedBotToken, request.TelegramChatId, request.ManualGoldPrice, 
                request.ManualGoldPrice24K, request.ManualGoldPrice22K, request.ManualGoldPrice18K, 
                request.IsManualGoldPrice, request.OunceWeight, request.InvoiceNote, 
                request.AutoRoundDigits, isSetupComplete: false, 
                request.ScaleComPort, request.ScaleBaudRate, encryptedGeminiKey, request.FixedLaborPerGram, request.EnablePricingRules, request.StoreLogoBase64);
            
            await configRepo.AddAsync(config);
        }
        else
        {
            config.Update(
                request.StoreName, request.StoreAddress, request.TaxNumber, request.ContactPhone, 
                request.VatRate, request.ZakatNisab, encryptedGoldKey, request.UsdToIqdRate, request.EurToIqdRate,
                encryptedBotToken, request.TelegramChatId, request.ManualGoldPrice, 
                request.ManualGoldPrice24K, request.ManualGoldPrice22K, request.ManualGoldPrice18K, 
                request.IsManualGoldPrice, request.OunceWeight, request.InvoiceNote, 
                request.AutoRoundDigits, request.ScaleComPort, request.ScaleBaudRate, encryptedGeminiKey, request.FixedLaborPerGram, request.EnablePricingRules, request.StoreLogoBase64);
                
            // التحديث يتم تلقائياً عبر ChangeTracker
        }

        // تسجيل كل تغيير في معدل الضريبة في AuditLog
        if (oldVat.HasValue && oldVat.Value != request.VatRate)
        {
            // A VAT change is audited only when a row already existed. oldVat is read before
            // Update overwrites VatPercentage, so the very first save is never logged.
            var audit = new AuditLog
            {
                UserId = _currentUser.UserId ?? "unknown",
                TableName = "AppConfiguration",
                ActionType = "VatRateChanged",
                OldValues = $"{{ \"VatPercentage\": {oldVat.Value} }}",
                NewValues = $"{{ \"VatPercentage\": {request.VatRate} }}"
            };
            await _unitOfWork.Repository<AuditLog>().AddAsync(audit);
        }

        // A single SaveChangesAsync commits the settings and the audit entry together, so a
        // failure stores neither.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return true;
    }
}

// Handler النسخ الاحتياطي: النسخة تُؤخذ عبر خدمة النسخ الاحتياطي لقاعدة البيانات (SQL Server)
public class BackupDatabaseCommandHandler : IRequestHandler<BackupDatabaseCommand, string>
{
    private readonly IUnitOfWork _unitOfWork;
    private readonly IAuthorizationService _auth;
    private readonly IDatabaseBackupService _backupService;

    public BackupDatabaseCommandHandler(IUnitOfWork unitOfWork, IAuthorizationService auth, IDatabaseBackupService backupService)
    {
        _unitOfWork = unitOfWork;
        _auth = auth;
        _backupService = backupService;
    }

    public async Task<string> Handle(BackupDatabaseCommand request, CancellationToken cancellationToken)
    {
        // الصلاحية مطلوبة: النسخ الاحتياطي قد يحتوي بيانات حساسة (أسعار، عملاء، مستخدمين)
        _auth.RequireRole(UserRole.Admin);

        // Path traversal protection: السماح فقط بالمجلد الافتراضي أو مسار مُحقق في ProgramData/ZalvoFen
        var safeDir = @"C:\ProgramData\ZalvoFen\Backups";
        // An empty or whitespace path keeps the default backup folder.
        if (!string.IsNullOrWhiteSpace(request.BackupPath))
        {
            // Only malformed paths are turned into the generic "invalid" message here. The
            // InvalidOperationException thrown for a path outside the root passes through
            // unchanged, so the caller sees which folder is required.
            try
            {
                var fullPath = Path.GetFullPath(request.BackupPath);
                // تحقق أن المسار المطلوب يقع ضمن المجلد المصرح به
                var allowedRoot = Path.GetFullPath(safeDir);
                // The comparison runs on the fully resolved path, so ".." segments and relative
                // input are collapsed before being checked against the allowed root. Casing is
                // ignored to match Windows paths.
                if (!fullPath.StartsWith(allowedRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("مسار النسخ الاحتياطي غير مصرح به. يجب أن يكون ضمن " + safeDir);
                // An accepted path replaces the default folder, and the returned file name is
                // built inside it.
                safeDir = fullPath;
            }
            catch (Exception ex) when (!(ex is InvalidOperationException))
            {
                throw new InvalidOperationException("مسار النسخ الاحتياطي غير صالح.");
            }
        }
        Directory.CreateDirectory(safeDir);

        // BACKUP DATABASE, then RESTORE VERIFYONLY, on the program's own connection; the file is
        // written by the SQL Server service into this folder and its path is returned.
        var connection = _unitOfWork.GetConnection();
        var backupFile = await _backupService.CreateVerifiedBackupAsync(connection, connection.Database, safeDir, cancellationToken);
        
        var config = await _unitOfWork.Repository<AppConfiguration>().Query().FirstOrDefaultAsync(cancellationToken);
        if (config != null)
        {
            // The last-backup date is set only when a configuration row exists. Without one,
            // nothing is saved and the path is still returned.
            config.UpdateBackupDate();
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        return backupFile;
    }
}
