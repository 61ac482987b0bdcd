/*
 * A WPF view model that lists gold items whose location status is Missing, together with tray
 * shortages, and lets a signed-in user return them to the vault or export them to Excel.
 * LoadMissingItemsAsync fills both collections: it queries items through the unit of work and
 * reads shortages from the stock sync service. The two recovery commands each write a change and
 * then reload the lists. When the unit of work exposes a connection, each write runs as a SQL
 * batch that also inserts an audit log row. Otherwise the change goes through repository updates
 * and SaveChangesAsync. IsRecovering is shared by both commands and disables them while any
 * recovery is running.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ClosedXML.Excel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Repositories;
using ZalvoFen.Wpf.Services;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Windows.Input;

namespace ZalvoFen.Wpf.ViewModels;

using Application = System.Windows.Application;

public partial class MissingItemsViewModel : ObservableObject
{
    /// <summary>
    /// Used for every database read and write in this class. It also supplies the raw connection
    /// that decides whether a write runs as a SQL batch or through repository updates.
    /// </summary>
    private readonly IUnitOfWork _unitOfWork;
    /// <summary>
    /// Optional. When present, a tray shortage restore is sent as a command and this class does no
    /// direct writes for it.
    /// </summary>
    private readonly IMediator? _mediator;
    private readonly ICurrentUserService? _currentUser;
    private readonly IInventoryAuditApprovalCredentialPrompt? _credentialPrompt;
    private readonly IInventoryAuditMissingRecoveryPrompt? _recoveryPrompt;
    private readonly IInventoryAuditApprovalService? _approvalService;
    private readonly IInventoryAuditStockSyncService? _stockSync;
    
    /// <summary>
    /// Tray shortage rows, excluding those whose gold item already appears in MissingItems. The
    /// whole collection is replaced on each load instead of being edited in place.
    /// </summary>
    private ObservableCollection<InventoryAuditTrayShortage> _trayShortages = new();
    public ObservableCollection<InventoryAuditTrayShortage> TrayShortages
    {
        get => _trayShortages;
        private set => SetProperty(ref _trayShortages, value);
    }

    /// <summary>
    /// Items whose LocationStatus is Missing, newest first, filtered by SearchText. A new
    /// collection is assigned on each load.
    /// </summary>
    private ObservableCollection<GoldItem> _missingItems = new();
    public ObservableCollection<GoldItem> MissingItems
    {
        get => _missingItems;
        set => SetProperty(ref _missingItems, value);
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }

    /// <summary>
    /// Only read when a load runs. Changing it does not trigger a reload on its own.
    /// </summary>
    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set => SetProperty(ref _searchText, value);
    }

    /// <summary>
    /// Arabic text describing the outcome of the last recovery, or its error message.
    /// </summary>
    private string _recoveryStatus = "";
    public string RecoveryStatus
    {
        get => _recoveryStatus;
        private set => SetProperty(ref _recoveryStatus, value);
    }

    /// <summary>
    /// Set for the length of a recovery write. The setter re-evaluates both commands because both
    /// CanExecute checks read this flag; without the notification, the buttons would stay enabled
    /// during a write.
    /// </summary>
    private bool _isRecovering;
    public bool IsRecovering
    {
        get => _isRecovering;
        private set { if (SetProperty(ref _isRecovering, value)) { RecoverMissingItemCommand.NotifyCanExecuteChanged(); RestoreTrayShortageCommand.NotifyCanExecuteChanged(); } }
    }

    private bool _trayRecoveryOutcomeUnknown;
    /// <summary>
    /// True only when the current user's UserId parses as a Guid other than Guid.Empty. A null
    /// service or a non-Guid id counts as not signed in.
    /// </summary>
    private bool IsSignedIn => Guid.TryParse(_currentUser?.UserId, out var userId)
        && userId != Guid.Empty;

    /// <summary>
    /// Blocks recovery while another one is running or when no user is signed in.
    /// </summary>
    public bool CanRecoverMissingItem => !IsRecovering && IsSignedIn;
    /// <summary>
    /// Also needs either a mediator or a unit of work to perform the write, and a recovery prompt
    /// to ask for the found quantities.
    /// </summary>
    public bool CanRestoreTrayShortage => !IsRecovering && IsSignedIn
        && (_mediator != null || _unitOfWork != null)
        && _recoveryPrompt != null;

    /// <summary>
    /// Only the unit of work is a required dependency. Each optional service switches on or off the
    /// feature that uses it.
    /// </summary>
    public MissingItemsViewModel(
        IUnitOfWork unitOfWork,
        IMediator? mediator = null,
        ICurrentUserService? currentUser = null,
        IInventoryAuditApprovalCredentialPrompt? credentialPrompt = null,
        IInventoryAuditMissingRecoveryPrompt? recoveryPrompt = null,
        IInventoryAuditApprovalService? approvalService = null,
        IInventoryAuditStockSyncService? stockSync = null)
    {
        _unitOfWork = unitOfWork;
        _mediator = mediator;
        _currentUser = currentUser;
        _credentialPrompt = credentialPrompt;
        _recoveryPrompt = recoveryPrompt;
        _approvalService = approvalService;
        _stockSync = stockSync;
        // Starts the first load without awaiting it, so the constructor returns before the data
        // arrives. Errors are caught and shown inside LoadMissingItemsAsync.
        _ = LoadMissingItemsAsync();
    }

    /// <summary>
    /// Puts back part or all of a tray shortage. The user enters the number of pieces and the
    /// weight found, the item's totals are increased, and the shortage row is reduced by the same
    /// amounts.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRestoreTrayShortage))]
    private async Task RestoreTrayShortageAsync(InventoryAuditTrayShortage? shortage)
    {
        // The CanExecute check is repeated here because the command can also be run directly,
        // bypassing the binding.
        if (shortage == null || !CanRestoreTrayShortage) return;

        // Set before the prompt opens, so both commands stay disabled while the dialog is showing.
        IsRecovering = true;
        try
        {
            // Declared inside the try block, so the catch block has to find the active window
            // again on its own.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            // Returns null when the user cancels. In that case the method exits and the finally
            // block clears IsRecovering.
            var found = _recoveryPrompt!.PromptTrayRecovery(owner, shortage);
            if (found == null) return;

            var (restorePieces, restoreWeight) = found.Value;
            // Any quantity that is zero or negative ends the method without writing anything and
            // without showing a message.
            if (restorePieces <= 0 || restoreWeight <= 0) return;

            var restoredPieces = 0;
            var handledByApprovalWorkflow = false;
            // With a mediator, the restore is sent as a command carrying the line id, the row
            // version and both quantities. The handler's return value becomes the piece count
            // shown to the user.
            if (_mediator != null)
            {
                restoredPieces = await _mediator.Send(new RestoreInventoryAuditTrayShortageCommand(
                    shortage.AuditLineId,
                    shortage.RowVersion,
                    restorePieces,
                    restoreWeight));
                handledByApprovalWorkflow = true;
            }
            // This direct path runs only when there is no mediator.
            if (!handledByApprovalWorkflow)
            {
                // Re-reads the item by the shortage's GoldItemId. If the item is not found,
                // nothing is written, restoredPieces stays 0, and the success message then reports
                // 0 pieces.
                var item = await _unitOfWork.Repository<GoldItem>().Query().FirstOrDefaultAsync(g => g.Id == shortage.GoldItemId);
                if (item != null)
                {
                    // Pieces and gross weight are added to the item's current values. Gross weight
                    // is rounded to 3 decimals.
                    var newPieces = item.PieceCount + restorePieces;
                    var newGross = Math.Round(item.GrossWeight + restoreWeight, 3);
                    // Keeps the item's net-to-gross ratio. Example: gross 100 and net 90 give a
                    // ratio of 0.9, so restoring 10 g gives a new gross of 110 and a new net of
                    // 99. If the gross is 0, the new gross becomes the base and the ratio falls
                    // back to 1. For example, restoring 5 g gives 5 for both.
                    var baseGross = item.GrossWeight > 0 ? item.GrossWeight : newGross;
                    var baseNet = item.NetWeight > 0 ? item.NetWeight : baseGross;
                    var netRatio = baseGross > 0 ? baseNet / baseGross : 1m;
                    var newNet = Math.Round(newGross * netRatio, 3);

                    item.UpdateDetails(
                        grossWeight: newGross,
                        netWeight: newNet,
                        karat: null, purity: null, laborCost: null, stoneCost: null, profitMargin: null, purchasePrice: null,
                        pieceCount: newPieces);

                    // Only a Missing item moves to InVault. An item in any other location keeps
                    // its status and only has its totals raised.
                    if (item.LocationStatus == LocationStatus.Missing)
                    {
                        item.UpdateStatus(LocationStatus.InVault);
                    }

                    // When a raw connection is available, the entity changes above only provide
                    // the computed values. The SQL batch below writes them, and this branch never
                    // calls SaveChangesAsync.
                    var connection = _unitOfWork.GetConnection();
                    if (connection != null)
                    {
                        // The connection may be shared with the unit of work, so it is opened only
                        // if it is not already open.
                        if (connection.State != System.Data.ConnectionState.Open)
                            await connection.OpenAsync();
                        using var cmd = connection.CreateCommand();
                        // One transaction covers the item update, the shortage reduction and the
                        // audit log row. Remaining pieces are the shortage's missing pieces minus
                        // the restored pieces. Example: 5 missing pieces and 20 g, restoring 2
                        // pieces and 8 g, leaves 3 pieces and 12 g on the row. Restoring 5 or more
                        // pieces zeroes the row and sets RecoveredAt. Only rows with RecoveredAt
                        // still null are updated. The weight remainder is floored at 0.
                        cmd.CommandText = @"
                            BEGIN TRANSACTION;
                            EXEC sp_set_session_context @key = N'ClientVersion', @value = N'1.7.5';

                            UPDATE dbo.GoldItems
                            SET PieceCount = @NewPieces,
                                GrossWeight = @NewGross,
                                NetWeight = @NewNet,
                                LocationStatus = CASE WHEN LocationStatus = 5 THEN 0 ELSE LocationStatus END,
                                UpdatedAt = SYSUTCDATETIME()
                            WHERE Id = @GoldItemId;

                            DECLARE @RemPieces int = @MissingPieces - @PiecesToRestore;
                            DECLARE @RemWeight decimal(18,3) = CASE WHEN @MissingWeight > @WeightToRestore THEN @MissingWeight - @WeightToRestore ELSE 0 END;
                            IF @RemPieces <= 0
                            BEGIN
                                UPDATE dbo.InventoryAuditTrayShortages
                                SET MissingPieces = 0, MissingWeight = 0, RecoveredAt = SYSUTCDATETIME()
                                WHERE AuditLineId = @AuditLineId AND RecoveredAt IS NULL;
                            END
                            ELSE
                            BEGIN
                                UPDATE dbo.InventoryAuditTrayShortages
                                SET MissingPieces = @RemPieces, MissingWeight = @RemWeight
                                WHERE AuditLineId = @AuditLineId AND RecoveredAt IS NULL;
                            END

                            INSERT INTO dbo.AuditLogs (Id, UserId, TableName, ActionType, OldValues, NewValues, CreatedAt, IsDeleted)
                            VALUES (NEWID(), @UserId, 'GoldItems', 'TrayShortageRestored', @OldValues, @NewValues, SYSUTCDATETIME(), 0);

                            COMMIT TRANSACTION;
                        ";

                        var p1 = cmd.CreateParameter(); p1.ParameterName = "@GoldItemId"; p1.Value = shortage.GoldItemId; cmd.Parameters.Add(p1);
                        var p2 = cmd.CreateParameter(); p2.ParameterName = "@NewPieces"; p2.Value = newPieces; cmd.Parameters.Add(p2);
                        var p3 = cmd.CreateParameter(); p3.ParameterName = "@NewGross"; p3.Value = newGross; cmd.Parameters.Add(p3);
                        var p4 = cmd.CreateParameter(); p4.ParameterName = "@NewNet"; p4.Value = newNet; cmd.Parameters.Add(p4);
                        var p5 = cmd.CreateParameter(); p5.ParameterName = "@AuditLineId"; p5.Value = shortage.AuditLineId; cmd.Parameters.Add(p5);
                        // The missing amounts come from the shortage object as it was loaded, not
                        // from a fresh read of the table.
                        var p6 = cmd.CreateParameter(); p6.ParameterName = "@MissingPieces"; p6.Value = shortage.MissingPieces; cmd.Parameters.Add(p6);
                        var p7 = cmd.CreateParameter(); p7.ParameterName = "@MissingWeight"; p7.Value = shortage.MissingWeight; cmd.Parameters.Add(p7);
                        var p8 = cmd.CreateParameter(); p8.ParameterName = "@PiecesToRestore"; p8.Value = restorePieces; cmd.Parameters.Add(p8);
                        var p9 = cmd.CreateParameter(); p9.ParameterName = "@WeightToRestore"; p9.Value = restoreWeight; cmd.Parameters.Add(p9);
                        // Falls back to the text "System" when there is no current user, both here
                        // and in the log rows written through the repository.
                        var p10 = cmd.CreateParameter(); p10.ParameterName = "@UserId"; p10.Value = _currentUser?.UserId ?? "System"; cmd.Parameters.Add(p10);
                        var p11 = cmd.CreateParameter(); p11.ParameterName = "@OldValues"; p11.Value = $"Shortage restored for {shortage.Barcode}: {restorePieces} pieces, {restoreWeight}g"; cmd.Parameters.Add(p11);
                        var p12 = cmd.CreateParameter(); p12.ParameterName = "@NewValues"; p12.Value = $"Current pieces: {newPieces}, Current weight: {newGross}g"; cmd.Parameters.Add(p12);

                        await cmd.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        // This path updates only the item and writes an audit log. The shortage
                        // row is not reduced.
                        _unitOfWork.Repository<GoldItem>().Update(item);
                        var log = new AuditLog
                        {
                            UserId = _currentUser?.UserId ?? "System",
                            TableName = "GoldItems",
                            ActionType = "TrayShortageRestored",
                            OldValues = $"Shortage restored for {shortage.Barcode}: {restorePieces} pieces, {restoreWeight}g",
                            NewValues = $"Current pieces: {newPieces}, Current weight: {newGross}g"
                        };
                        await _unitOfWork.Repository<AuditLog>().AddAsync(log);
                        await _unitOfWork.SaveChangesAsync();
                    }

                    // The direct path reports the requested piece count as restored.
                    restoredPieces = restorePieces;
                }
            }

            // Success is reported through both RecoveryStatus and a right-to-left message box. The
            // box is skipped when no WPF Application is running.
            RecoveryStatus = $"أُعيدت {restoredPieces} قطعة بوزن {restoreWeight:N2} غ إلى الصينية {shortage.Barcode} بنجاح.";
            if (Application.Current != null)
            {
                MessageBox.Show(owner, RecoveryStatus, "تم الاسترجاع", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }

            // The reload rebuilds both lists, so the restored item or shortage row moves or drops
            // out according to its new database state.
            await LoadMissingItemsAsync();
        }
        catch (Exception ex)
        {
            // Any failure, including errors thrown by the mediator, is turned into a user-facing
            // message through the helper, using this context key.
            RecoveryStatus = Helpers.UserErrorMessages.From(ex, "MissingItems.TrayRecovery");
            if (Application.Current != null)
            {
                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                MessageBox.Show(owner, "تعذر استرجاع القطع: " + RecoveryStatus, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns after a cancelled prompt.
            IsRecovering = false;
        }
    }

    /// <summary>
    /// Returns a Missing item to the vault. For a bulk item (a tray) it asks how many pieces and
    /// what weight were found, and records any remainder as a shortage. For a single item it asks
    /// for a yes/no confirmation.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRecoverMissingItem))]
    private async Task RecoverMissingItemAsync(GoldItem? item)
    {
        // Only items still flagged Missing can be recovered. Any other item is
        // ignored.
        if (!CanRecoverMissingItem || item == null || item.LocationStatus != LocationStatus.Missing)
        {
            return;
        }

        // The active window becomes the owner of both the dialogs and the message boxes.
        var owner = Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(w => w.IsActive);

        if (item.IsBulkItem)
        {
            // These start from the item as passed in, which may be the copy from the list rather
            // than a fresh database read.
            var originalPieces = item.PieceCount;
            var originalWeight = item.GrossWeight;

            // Use the latest inventory audit line for expected pieces/weight if available
            try
            {
                // Takes the newest non-deleted audit line for this item. Its expected values fill
                // in only a piece count or weight that is zero or less. A failing lookup is
                // swallowed and leaves both values unchanged.
                var matchingLine = await _unitOfWork.Repository<InventoryAuditLine>().Query()
                    .Where(l => l.GoldItemId == item.Id && !l.IsDeleted)
                    .OrderByDescending(l => l.CreatedAt)
                    .FirstOrDefaultAsync();
                if (matchingLine != null)
                {
                    if (matchingLine.ExpectedPieces > 0 && originalPieces <= 0)
                        originalPieces = matchingLine.ExpectedPieces;
                    if (matchingLine.ExpectedWeight > 0 && originalWeight <= 0)
                        originalWeight = matchingLine.ExpectedWeight;
                }
            }
            catch { }

            // The dialog pre-fills the original count and weight. It returns null on cancel, in
            // which case nothing is written and IsRecovering is never set.
            var found = PromptTrayRecovery(owner, item, originalPieces, originalWeight);
            if (found == null) return;

            // Set only after the dialog closes, so the commands stay enabled while the prompt is
            // open.
            IsRecovering = true;
            try
            {
                // Re-reads the item. If it has been deleted meanwhile, the method returns silently
                // and the finally block clears the flag.
                var refreshedItem = await _unitOfWork.Repository<GoldItem>().Query()
                    .FirstOrDefaultAsync(g => g.Id == item.Id);
                if (refreshedItem == null)
                {
                    return;
                }

                // Chooses the baseline for shortage maths: the original count if it is positive,
                // otherwise the stored count, otherwise the found count. When all are zero, the
                // baseline equals the found count, so no pieces are reported as missing.
                var finalPieces = originalPieces > 0
                    ? originalPieces
                    : refreshedItem.PieceCount > 0
                        ? refreshedItem.PieceCount
                        : found.Value.Pieces;
                var finalWeight = originalWeight > 0
                    ? originalWeight
                    : refreshedItem.GrossWeight > 0
                        ? refreshedItem.GrossWeight
                        : found.Value.Weight;
                // The net weight written is the found weight times the item's net-to-gross ratio.
                // Example: found 35 g, stored net 45 and baseline gross 50 give 35 × 0.9 = 31.5.
                // With a stored net of 0, the ratio is 1.
                var finalNetWeight = Math.Round(found.Value.Weight * (finalWeight > 0
                    ? (refreshedItem.NetWeight > 0 ? refreshedItem.NetWeight : finalWeight) / finalWeight
                    : 1m), 3);
                // Remainders are floored at zero. Example: a baseline of 10 pieces and 50 g with 7
                // pieces and 35 g found leaves 3 pieces and 15 g missing.
                var missingPieces = Math.Max(0, finalPieces - found.Value.Pieces);
                var missingWeight = Math.Max(0m, Math.Round(finalWeight - found.Value.Weight, 3));

                var connection = _unitOfWork.GetConnection();
                if (connection != null)
                {
                    if (connection.State != System.Data.ConnectionState.Open)
                        await connection.OpenAsync();
                    using var cmd = connection.CreateCommand();
                    // The item row is overwritten with the found pieces and weight, not the
                    // original ones, and its LocationStatus is set to 0, together with an audit
                    // log row. This batch commits before the shortage batch below runs, so the two
                    // transactions are independent.
                    cmd.CommandText = @"
                        BEGIN TRANSACTION;
                        EXEC sp_set_session_context @key = N'ClientVersion', @value = N'1.7.5';

                        UPDATE dbo.GoldItems
                        SET LocationStatus = 0,
                            PieceCount = @Pieces,
                            GrossWeight = @GrossWeight,
                            NetWeight = @NetWeight,
                            UpdatedAt = SYSUTCDATETIME()
                        WHERE Id = @GoldItemId;

                        INSERT INTO dbo.AuditLogs (Id, UserId, TableName, ActionType, OldValues, NewValues, CreatedAt, IsDeleted)
                        VALUES (NEWID(), @UserId, 'GoldItems', 'MissingTrayRestored', @OldValues, @NewValues, SYSUTCDATETIME(), 0);

                        COMMIT TRANSACTION;
                    ";

                    var p1 = cmd.CreateParameter(); p1.ParameterName = "@GoldItemId"; p1.Value = refreshedItem.Id; cmd.Parameters.Add(p1);
                    var p2 = cmd.CreateParameter(); p2.ParameterName = "@Pieces"; p2.Value = found.Value.Pieces; cmd.Parameters.Add(p2);
                    var p3 = cmd.CreateParameter(); p3.ParameterName = "@GrossWeight"; p3.Value = found.Value.Weight; cmd.Parameters.Add(p3);
                    var p4 = cmd.CreateParameter(); p4.ParameterName = "@NetWeight"; p4.Value = finalNetWeight; cmd.Parameters.Add(p4);
                    var p5 = cmd.CreateParameter(); p5.ParameterName = "@UserId"; p5.Value = _currentUser?.UserId ?? "System"; cmd.Parameters.Add(p5);
                    // The log records the baseline as the old values and the found quantities as
                    // the new values.
                    var p6 = cmd.CreateParameter(); p6.ParameterName = "@OldValues"; p6.Value = $"Missing Tray: {item.Barcode}, OriginalPieces: {finalPieces}, OriginalWeight: {finalWeight}"; cmd.Parameters.Add(p6);
                    var p7 = cmd.CreateParameter(); p7.ParameterName = "@NewValues"; p7.Value = $"Restored to InVault: {item.ProductName} ({item.Barcode}), FoundPieces: {found.Value.Pieces}, FoundWeight: {found.Value.Weight}"; cmd.Parameters.Add(p7);

                    await cmd.ExecuteNonQueryAsync();

                    // A shortage row is written while pieces are still short, whatever the found
                    // weight, as the count's finalize does. If none are, the tray counts as fully
                    // recovered.
                    if (missingPieces > 0)
                    {
                        // Runs as a second transaction on the same connection, after the item
                        // update has already committed.
                        using var cmdShortage = connection.CreateCommand();
                        // Reuses the newest non-deleted audit line for the item. If none exists,
                        // it inserts one under the most recently created audit session, with the
                        // remainder as its expected values, Status 2 and zero scanned. It then
                        // updates that line's shortage row (re-opening it by clearing RecoveredAt)
                        // or inserts a new one.
                        cmdShortage.CommandText = @"
                            BEGIN TRANSACTION;
                            EXEC sp_set_session_context @key = N'ClientVersion', @value = N'1.7.5';

                            DECLARE @LineId uniqueidentifier;
                            SELECT TOP 1 @LineId = Id FROM dbo.InventoryAuditLines
                            WHERE GoldItemId = @GoldItemId AND IsDeleted = 0
                            ORDER BY CreatedAt DESC;

                            IF @LineId IS NULL
                            BEGIN
                                SET @LineId = NEWID();
                                INSERT INTO dbo.InventoryAuditLines (Id, AuditSessionId, GoldItemId, ItemBarcode, ProductName, IsBulkItem, ExpectedWeight, ExpectedPieces, Karat, Purity, Status, ScannedWeight, ScannedPieces, CreatedAt, IsDeleted)
                                VALUES (@LineId, (SELECT TOP 1 Id FROM dbo.InventoryAuditSessions ORDER BY CreatedAt DESC), @GoldItemId, @Barcode, @ProductName, 1, @RemWeight, @RemPieces, @Karat, @Purity, 2, 0, 0, SYSUTCDATETIME(), 0);
                            END

                            IF EXISTS (SELECT 1 FROM dbo.InventoryAuditTrayShortages WHERE AuditLineId = @LineId)
                            BEGIN
                                UPDATE dbo.InventoryAuditTrayShortages
                                SET MissingPieces = @RemPieces, MissingWeight = @RemWeight, RecoveredAt = NULL
                                WHERE AuditLineId = @LineId;
                            END
                            ELSE
                            BEGIN
                                INSERT INTO dbo.InventoryAuditTrayShortages (AuditLineId, GoldItemId, MissingPieces, MissingWeight)
                                VALUES (@LineId, @GoldItemId, @RemPieces, @RemWeight);
                            END

                            COMMIT TRANSACTION;
                        ";

                        // Karat and Purity are passed exactly as they appear on the refreshed
                        // item.
                        var pt1 = cmdShortage.CreateParameter(); pt1.ParameterName = "@GoldItemId"; pt1.Value = refreshedItem.Id; cmdShortage.Parameters.Add(pt1);
                        var pt2 = cmdShortage.CreateParameter(); pt2.ParameterName = "@Barcode"; pt2.Value = refreshedItem.Barcode; cmdShortage.Parameters.Add(pt2);
                        var pt3 = cmdShortage.CreateParameter(); pt3.ParameterName = "@ProductName"; pt3.Value = refreshedItem.ProductName ?? string.Empty; cmdShortage.Parameters.Add(pt3);
                        var pt4 = cmdShortage.CreateParameter(); pt4.ParameterName = "@Karat"; pt4.Value = refreshedItem.Karat; cmdShortage.Parameters.Add(pt4);
                        var pt5 = cmdShortage.CreateParameter(); pt5.ParameterName = "@Purity"; pt5.Value = refreshedItem.Purity; cmdShortage.Parameters.Add(pt5);
                        var pt6 = cmdShortage.CreateParameter(); pt6.ParameterName = "@RemPieces"; pt6.Value = missingPieces; cmdShortage.Parameters.Add(pt6);
                        var pt7 = cmdShortage.CreateParameter(); pt7.ParameterName = "@RemWeight"; pt7.Value = missingWeight; cmdShortage.Parameters.Add(pt7);

                        await cmdShortage.ExecuteNonQueryAsync();
                    }
                    else
                    {
                        // With no pieces left missing, every open shortage row for the item is
                        // zeroed and stamped as recovered. Its audit lines with Status 2 move to
                        // Status 1, with scanned values copied from expected.
                        using var cmdShortageRecovered = connection.CreateCommand();
                        cmdShortageRecovered.CommandText = @"
                            BEGIN TRANSACTION;
                            EXEC sp_set_session_context @key = N'ClientVersion', @value = N'1.7.5';

                            UPDATE dbo.InventoryAuditTrayShortages
                            SET RecoveredAt = SYSUTCDATETIME(), MissingPieces = 0, MissingWeight = 0
                            WHERE GoldItemId = @GoldItemId AND RecoveredAt IS NULL;

                            UPDATE dbo.InventoryAuditLines
                            SET Status = 1, ScannedPieces = ExpectedPieces, ScannedWeight = ExpectedWeight, UpdatedAt = SYSUTCDATETIME()
                            WHERE GoldItemId = @GoldItemId AND Status = 2 AND IsDeleted = 0;

                            COMMIT TRANSACTION;
                        ";
                        var pt1 = cmdShortageRecovered.CreateParameter(); pt1.ParameterName = "@GoldItemId"; pt1.Value = refreshedItem.Id; cmdShortageRecovered.Parameters.Add(pt1);
                        await cmdShortageRecovered.ExecuteNonQueryAsync();
                    }
                }
                else
                {
                    // Without a raw connection, only the item and an audit log are saved. No
                    // shortage row or audit line is touched in this path.
                    refreshedItem.UpdateDetails(
                        grossWeight: found.Value.Weight,
                        netWeight: finalNetWeight,
                        karat: null, purity: null, laborCost: null, stoneCost: null, profitMargin: null, purchasePrice: null,
                        pieceCount: found.Value.Pieces);

                    refreshedItem.UpdateStatus(LocationStatus.InVault);
                    _unitOfWork.Repository<GoldItem>().Update(refreshedItem);

                    var log = new AuditLog
                    {
                        UserId = _currentUser?.UserId ?? "System",
                        TableName = "GoldItems",
                        ActionType = "MissingTrayRestored",
                        OldValues = $"Missing Tray: {item.Barcode}, OriginalPieces: {finalPieces}, OriginalWeight: {finalWeight}",
                        NewValues = $"Restored to InVault: {item.ProductName} ({item.Barcode}), FoundPieces: {found.Value.Pieces}, FoundWeight: {found.Value.Weight}"
                    };
                    await _unitOfWork.Repository<AuditLog>().AddAsync(log);
                    await _unitOfWork.SaveChangesAsync();
                }

                // The message reports the found quantities, which are the values now stored on the
                // item.
                RecoveryStatus = $"تمت استعادة الصينية {item.ProductName} ({item.Barcode}) بعدد {found.Value.Pieces} قطعة ووزن {found.Value.Weight:N2} غ إلى المخزن بنجاح.";
                if (Application.Current != null)
                {
                    MessageBox.Show(owner, RecoveryStatus, "تم الاسترجاع", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
                }
                await LoadMissingItemsAsync();
            }
            catch (Exception ex)
            {
                // Shares the tray-recovery context key with RestoreTrayShortageAsync, and adds its
                // own Arabic prefix.
                RecoveryStatus = "تعذر استرجاع الصينية: " + Helpers.UserErrorMessages.From(ex, "MissingItems.TrayRecovery");
                if (Application.Current != null)
                {
                    MessageBox.Show(owner, RecoveryStatus, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                IsRecovering = false;
            }
        }
        else
        {

        // Confirmation for a single item, showing its name, barcode, karat and both weights. Yes
        // is the default button, and any other answer ends the method without writing anything.
        var result = MessageBox.Show(
            owner,
            $"تأكيد استرجاع القطعة إلى المخزن:\n\n" +
            $"• اسم القطعة: {item.ProductName}\n" +
            $"• الباركود: {item.Barcode}\n" +
            $"• العيار: {item.Karat}\n" +
            $"• الوزن القائم: {item.GrossWeight:N2} غ\n" +
            $"• الوزن الصافي: {item.NetWeight:N2} غ\n\n" +
            "هل أنت متأكد من إعادة هذه القطعة إلى المخزن الآن؟",
            "إعادة جرد قطعة مفقودة",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.Yes,
            System.Windows.MessageBoxOptions.RightAlign | System.Windows.MessageBoxOptions.RtlReading);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // Set only after the user confirms, just before the write.
        IsRecovering = true;
        try
        {
            var connection = _unitOfWork.GetConnection();
            if (connection != null)
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    await connection.OpenAsync();

                using var cmd = connection.CreateCommand();
                // One transaction sets the item's LocationStatus to 0 and moves its audit lines
                // from Status 2 to 1 with one scanned piece and the expected weight. It also adds
                // a log row. No shortage rows are touched for single items.
                cmd.CommandText = @"
                    BEGIN TRANSACTION;
                    EXEC sp_set_session_context @key = N'ClientVersion', @value = N'1.7.5';

                    UPDATE dbo.GoldItems
                    SET LocationStatus = 0, UpdatedAt = SYSUTCDATETIME()
                    WHERE Id = @GoldItemId;

                    UPDATE dbo.InventoryAuditLines
                    SET Status = 1, ScannedPieces = 1, ScannedWeight = ExpectedWeight, UpdatedAt = SYSUTCDATETIME()
                    WHERE GoldItemId = @GoldItemId AND Status = 2 AND IsDeleted = 0;

                    INSERT INTO dbo.AuditLogs (Id, UserId, TableName, ActionType, OldValues, NewValues, CreatedAt, IsDeleted)
                    VALUES (NEWID(), @UserId, 'GoldItems', 'MissingItemRestored', @OldValues, @NewValues, SYSUTCDATETIME(), 0);

                    COMMIT TRANSACTION;
                ";

                var p1 = cmd.CreateParameter();
                p1.ParameterName = "@GoldItemId";
                p1.Value = item.Id;
                cmd.Parameters.Add(p1);

                var p2 = cmd.CreateParameter();
                p2.ParameterName = "@UserId";
                p2.Value = _currentUser?.UserId ?? "System";
                cmd.Parameters.Add(p2);

                var p3 = cmd.CreateParameter();
                p3.ParameterName = "@OldValues";
                p3.Value = $"Missing: {item.Barcode}";
                cmd.Parameters.Add(p3);

                var p4 = cmd.CreateParameter();
                p4.ParameterName = "@NewValues";
                p4.Value = $"Restored to InVault: {item.ProductName} ({item.Barcode})";
                cmd.Parameters.Add(p4);

                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                // The fallback path re-reads the item and only updates its status plus a log row.
                // Audit lines are left as they are. A missing record ends the method silently.
                var itemRecord = await _unitOfWork.Repository<GoldItem>().Query()
                    .FirstOrDefaultAsync(g => g.Id == item.Id);

                if (itemRecord == null)
                {
                    return;
                }

                itemRecord.UpdateStatus(LocationStatus.InVault);
                _unitOfWork.Repository<GoldItem>().Update(itemRecord);

                var log = new AuditLog
                {
                    UserId = _currentUser?.UserId ?? "System",
                    TableName = "GoldItems",
                    ActionType = "MissingItemRestored",
                    OldValues = $"Missing: {item.Barcode}",
                    NewValues = $"Restored to InVault: {item.ProductName} ({item.Barcode})"
                };
                await _unitOfWork.Repository<AuditLog>().AddAsync(log);
                await _unitOfWork.SaveChangesAsync();
            }

            // Both the SQL and the fallback path report success and reload in the same way.
            RecoveryStatus = $"تمت استعادة القطعة {item.ProductName} ({item.Barcode}) إلى المخزن بنجاح.";
            if (Application.Current != null)
            {
                MessageBox.Show(owner, RecoveryStatus, "تم الاسترجاع", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.OK, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            }

            await LoadMissingItemsAsync();
        }
        catch (Exception ex)
        {
            // Uses a different context key from the tray paths, so the helper can tell single-item
            // errors apart.
            RecoveryStatus = "تعذر استرجاع القطعة: " + Helpers.UserErrorMessages.From(ex, "MissingItems.Recovery");
            if (Application.Current != null)
            {
                MessageBox.Show(owner, RecoveryStatus, "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            IsRecovering = false;
        }
        }
    }

    /// <summary>
    /// Builds a modal right-to-left dialog in code and returns the entered pieces and weight. It
    /// returns null if the user cancels or closes the window.
    /// </summary>
    private static (int Pieces, decimal Weight)? PromptTrayRecovery(Window? owner, GoldItem item, int originalPieces, decimal originalWeight)
    {
        var dialog = new Window
        {
            Title = "إعادة جرد صينية مفقودة",
            Width = 460,
            Height = 440,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = owner,
            FlowDirection = FlowDirection.RightToLeft,
            ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.FromRgb(248, 247, 244))
        };

        var panel = new StackPanel { Margin = new Thickness(20) };

        var titleText = new TextBlock
        {
            Text = "استرجاع صينية مفقودة إلى المخزن",
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(146, 64, 14)),
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(titleText);

        var infoBox = new Border
        {
            Background = new SolidColorBrush(Colors.White),
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 14)
        };
        var infoPanel = new StackPanel();
        infoPanel.Children.Add(new TextBlock
        {
            Text = $"الصينية: {item.ProductName} — باركود: {item.Barcode}",
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 4)
        });

        // An original count of zero or less is shown as undetermined, in orange, meaning the whole
        // tray is missing.
        if (originalPieces > 0)
        {
            infoPanel.Children.Add(new TextBlock
            {
                Text = $"العدد الأصلي المسجل: {originalPieces} قطعة",
                Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99))
            });
        }
        else
        {
            infoPanel.Children.Add(new TextBlock
            {
                Text = "العدد الأصلي المسجل: غير محدد (صينية مفقودة بالكامل)",
                Foreground = new SolidColorBrush(Color.FromRgb(217, 119, 6)),
                FontWeight = FontWeights.SemiBold
            });
        }

        infoPanel.Children.Add(new TextBlock
        {
            Text = $"الوزن الأصلي المسجل: {originalWeight:N2} غرام",
            Foreground = new SolidColorBrush(Color.FromRgb(75, 85, 99))
        });
        infoBox.Child = infoPanel;
        panel.Children.Add(infoBox);

        var piecesTitle = new TextBlock
        {
            Text = "الكمية التي تم العثور عليها (عدد القطع):",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 2)
        };
        panel.Children.Add(piecesTitle);

        // Pre-fills the original count in invariant format, or 1 when there is no positive
        // original count.
        var txtPieces = new TextBox
        {
            Text = originalPieces > 0 ? originalPieces.ToString(System.Globalization.CultureInfo.InvariantCulture) : "1",
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 10)
        };
        panel.Children.Add(txtPieces);

        var weightTitle = new TextBlock
        {
            Text = "الوزن الفعلي للقطع المعثور عليها (غ):",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 4, 0, 2)
        };
        panel.Children.Add(weightTitle);

        // Pre-fills the original weight, or 0.00, which the user must change because the confirm
        // handler rejects a weight of zero.
        var txtWeight = new TextBox
        {
            Text = originalWeight > 0 ? originalWeight.ToString(System.Globalization.CultureInfo.InvariantCulture) : "0.00",
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 14,
            Margin = new Thickness(0, 0, 0, 6)
        };
        panel.Children.Add(txtWeight);

        // Holds the latest validation error. A failed check leaves the dialog open so the user can
        // correct the input.
        var lblValidation = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 22,
            Margin = new Thickness(0, 0, 0, 10)
        };
        panel.Children.Add(lblValidation);

        var btnPanel = new Grid();
        btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        btnPanel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var btnConfirm = new Button
        {
            Content = "استرجاع إلى المخزن",
            MinHeight = 38,
            FontWeight = FontWeights.Bold,
            FontSize = 13,
            Background = new SolidColorBrush(Color.FromRgb(217, 119, 6)),
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        Grid.SetColumn(btnConfirm, 0);

        var btnCancel = new Button
        {
            Content = "إلغاء",
            MinHeight = 38,
            FontSize = 13,
            Background = new SolidColorBrush(Color.FromRgb(243, 244, 246)),
            Margin = new Thickness(6, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        Grid.SetColumn(btnCancel, 1);

        btnPanel.Children.Add(btnConfirm);
        btnPanel.Children.Add(btnCancel);
        panel.Children.Add(btnPanel);

        dialog.Content = panel;
        (int Pieces, decimal Weight)? result = null;

        // The dialog closes only when both values are valid. Each failing check writes its message
        // and returns early.
        btnConfirm.Click += (_, _) =>
        {
            var piecesStr = txtPieces.Text.Trim();
            // The piece count is tried in invariant culture first, then in the current culture.
            if (!int.TryParse(piecesStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pieces) &&
                !int.TryParse(piecesStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out pieces))
            {
                lblValidation.Text = "يرجى إدخال عدد قطع صحيح.";
                return;
            }

            // Zero or negative counts are rejected, so a returned result always has at least one
            // piece.
            if (pieces <= 0)
            {
                lblValidation.Text = "يجب إدخال عدد قطع أكبر من صفر.";
                return;
            }

            // Commas are turned into dots before an invariant parse, so "12,5" is read as 12.5.
            // The weight must also be positive.
            var weightStr = txtWeight.Text.Trim().Replace(',', '.');
            if (!decimal.TryParse(weightStr, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var weight) || weight <= 0)
            {
                lblValidation.Text = "يرجى إدخال وزن صحيح أكبر من صفر.";
                return;
            }

            // The result is stored before the dialog closes, so it is already set when ShowDialog
            // returns.
            result = (pieces, weight);
            dialog.DialogResult = true;
            dialog.Close();
        };

        btnCancel.Click += (_, _) =>
        {
            dialog.DialogResult = false;
            dialog.Close();
        };

        // Only a DialogResult of true returns the captured values. Closing the window another way
        // gives null.
        return dialog.ShowDialog() == true ? result : null;
    }

    /// <summary>
    /// Also exposed as a command for manual refresh. Every recovery method calls it after a
    /// successful write.
    /// </summary>
    [RelayCommand]
    private async Task LoadMissingItemsAsync()
    {
        // When not signed in, it returns without loading or clearing, so the lists keep whatever
        // they held.
        if (!IsSignedIn)
            return;

        IsLoading = true;
        try
        {
            // Load missing pieces from database
            var query = _unitOfWork.Repository<GoldItem>().Query().AsNoTracking()
                .Where(g => g.LocationStatus == LocationStatus.Missing);

            // The search lowercases both sides and matches a substring of the barcode or product
            // name in the database query.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                var lowerSearch = SearchText.ToLower();
                query = query.Where(g => 
                    g.Barcode.ToLower().Contains(lowerSearch) || 
                    g.ProductName.ToLower().Contains(lowerSearch));
            }

            // AsNoTracking above means these items are detached snapshots. Recovery code re-reads
            // items before changing them.
            var items = await query.OrderByDescending(g => g.CreatedAt).ToListAsync();

            // Load tray shortages
            var shortages = _stockSync == null
                ? Array.Empty<InventoryAuditTrayShortage>()
                : await _stockSync.ReadTrayShortagesAsync(CancellationToken.None);

            // Without a stock sync service, the shortage source is empty, so TrayShortages always
            // ends up empty.
            MissingItems = new ObservableCollection<GoldItem>(items);
            // Shortage rows for items already listed as Missing are dropped, so a tray that is
            // entirely missing is shown once in MissingItems rather than in both lists.
            var missingItemIds = items.Select(x => x.Id).ToHashSet();
            // Shortage rows are filtered in memory, using a case-insensitive search on barcode or
            // product name.
            TrayShortages = new ObservableCollection<InventoryAuditTrayShortage>(
                shortages.Where(row => !missingItemIds.Contains(row.GoldItemId)
                    && (string.IsNullOrWhiteSpace(SearchText)
                        || row.Barcode.Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                        || row.ProductName.Contains(SearchText, StringComparison.OrdinalIgnoreCase))));
        }
        catch (Exception ex)
        {
            // Load errors appear only as a message box. Both collections keep their previous
            // contents.
            MessageBox.Show(Helpers.UserErrorMessages.From(ex, "MissingItems.Load"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Writes the current lists, already filtered by search, to an .xlsx file that the user
    /// chooses.
    /// </summary>
    [RelayCommand]
    private void ExportToExcel()
    {
        // Export is refused only when both lists are empty. With missing items empty but tray
        // shortages present, the first sheet holds just the header row.
        if (MissingItems.Count == 0 && TrayShortages.Count == 0)
        {
            MessageBox.Show("لا توجد بيانات للتصدير", "تنبيه", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The default file name carries today's date as yyyyMMdd. Cancelling the save dialog does
        // nothing.
        var saveFileDialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"المفقودات_{DateTime.Now:yyyyMMdd}",
            DefaultExt = ".xlsx",
            Filter = "Excel Files (.xlsx)|*.xlsx"
        };

        if (saveFileDialog.ShowDialog() == true)
        {
            try
            {
                using var workbook = new XLWorkbook();
                var worksheet = workbook.Worksheets.Add("المفقودات");

                // Headers
                worksheet.Cell(1, 1).Value = "الباركود";
                worksheet.Cell(1, 2).Value = "اسم المنتج";
                worksheet.Cell(1, 3).Value = "النوع";
                worksheet.Cell(1, 4).Value = "العيار";
                worksheet.Cell(1, 5).Value = "العدد";
                worksheet.Cell(1, 6).Value = "الوزن القائم";
                worksheet.Cell(1, 7).Value = "الوزن الصافي";
                worksheet.Cell(1, 8).Value = "تاريخ الإضافة";

                // Styles the header row, whose columns A to H match the eight cells written above.
                var header = worksheet.Range("A1:H1");
                header.Style.Font.Bold = true;
                header.Style.Fill.BackgroundColor = XLColor.LightGray;

                // Data
                for (int i = 0; i < MissingItems.Count; i++)
                {
                    // Data starts on row 2, below the header, so item i is written to row i + 2.
                    var item = MissingItems[i];
                    worksheet.Cell(i + 2, 1).Value = item.Barcode;
                    worksheet.Cell(i + 2, 2).Value = item.ProductName;
                    worksheet.Cell(i + 2, 3).Value = item.ItemType;
                    worksheet.Cell(i + 2, 4).Value = item.Karat;
                    worksheet.Cell(i + 2, 5).Value = item.PieceCount;
                    worksheet.Cell(i + 2, 6).Value = item.GrossWeight;
                    worksheet.Cell(i + 2, 7).Value = item.NetWeight;
                    worksheet.Cell(i + 2, 8).Value = item.CreatedAt.ToString("yyyy-MM-dd");
                }

                // Column widths are fitted after all rows are written so that the widest value
                // counts.
                worksheet.Columns().AdjustToContents();

                // The second sheet is added only when there are tray shortage rows.
                if (TrayShortages.Count > 0)
                {
                    var sheetTrays = workbook.Worksheets.Add("نقص الصواني");
                    // InsertData with one inner array writes the five headers across row 1.
                    sheetTrays.Cell(1, 1).InsertData(new[] { new[] { "الباركود", "الصينية", "الجرد", "العدد المفقود", "التقييم" } });

                    for (int i = 0; i < TrayShortages.Count; i++)
                    {
                        var row = TrayShortages[i];
                        sheetTrays.Cell(i + 2, 1).Value = row.Barcode;
                        sheetTrays.Cell(i + 2, 2).Value = row.ProductName;
                        sheetTrays.Cell(i + 2, 3).Value = row.SessionNumber;
                        sheetTrays.Cell(i + 2, 4).Value = row.MissingPieces;
                        // Every shortage row gets the same fixed status text in this column.
                        sheetTrays.Cell(i + 2, 5).Value = "معلّق محاسبياً";
                    }

                    sheetTrays.Columns().AdjustToContents();
                }

                // Saving overwrites the chosen path. Any error from building or saving the
                // workbook is shown as a message box.
                workbook.SaveAs(saveFileDialog.FileName);
                MessageBox.Show("تم التصدير بنجاح", "نجاح", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Helpers.UserErrorMessages.From(ex, "MissingItems.Export"), "خطأ", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
