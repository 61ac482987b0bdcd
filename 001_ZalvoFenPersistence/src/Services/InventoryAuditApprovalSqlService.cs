/*
 * Runs the inventory-audit completion, shortage-settlement and missing-item review and restore
 * stored procedures. Each one runs either on the shop's runtime connection or on a second
 * connection opened with an approver SQL login, and that login must pass an identity and privilege
 * check first. Each operation checks its arguments, builds a parameterized stored-procedure
 * command with a 15-second timeout, and maps known SQL error numbers to domain exceptions. After a
 * command has been sent, any other failure triggers a read-back over a fresh connection with its
 * own five-second limit, so a dropped connection is reported as committed, not committed or
 * unknown. The runtime login and SID are read before any approver session is used, and an approver
 * session that shares either is refused.
 */
using System.Data;
using System.Security;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using ZalvoFen.Application.Common.Interfaces;
using ZalvoFen.Application.Features.InventoryAudit.Commands;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Persistence.Data;

namespace ZalvoFen.Persistence.Services;

/// <summary>
/// Runs inventory-audit approval, settlement and missing-item recovery through
/// stored procedures, either on the runtime connection (single-shop mode) or on a
/// separate, verified approver SQL login. Interrupted commands are reconciled by
/// reading the outcome back.
/// </summary>
public sealed class InventoryAuditApprovalSqlService : IInventoryAuditApprovalService
{
    /// <summary>
    /// Creates a fresh context for each operation and each read-back. No context is kept between
    /// calls, so every method owns and disposes the runtime connection it uses.
    /// </summary>
    private readonly IDbContextFactory<ZalvoFenDbContext> _runtimeContextFactory;
    /// <summary>
    /// Optional sink for an approver login that has passed ValidateApprovalIdentityAsync. When it
    /// is null, nothing is saved and approval still proceeds.
    /// </summary>
    private readonly IInventoryAuditApprovalCredentialStore? _approvalCredentialStore;
    /// <summary>
    /// Chooses the path. When true, the local methods are allowed and review and restore run on the
    /// runtime connection. When false, local completion and settlement refuse, and review and
    /// restore require approver credentials.
    /// </summary>
    private readonly bool _isSingleShopMode;

    /// <summary>
    /// Only the context factory is required. The store defaults to none and the mode defaults to
    /// approver-login mode.
    /// </summary>
    public InventoryAuditApprovalSqlService(
        IDbContextFactory<ZalvoFenDbContext> runtimeContextFactory,
        IInventoryAuditApprovalCredentialStore? approvalCredentialStore = null,
        bool isSingleShopMode = false)
    {
        _runtimeContextFactory = runtimeContextFactory;
        _approvalCredentialStore = approvalCredentialStore;
        _isSingleShopMode = isSingleShopMode;
    }

    /// <summary>
    /// Exposes the constructor value so callers can choose between the local and approver-login
    /// methods; nothing in the class changes it afterwards.
    /// </summary>
    public bool IsSingleShopMode => _isSingleShopMode;

    /// <summary>
    /// Completes a matched audit under the runtime login itself, passing the operator user instead
    /// of an approver employee. The procedure must return a truthy scalar for the call to count as
    /// a success.
    /// </summary>
    public async Task CompleteMatchedLocallyAsync(
        Guid sessionId,
        byte[] expectedSessionRowVersion,
        Guid operatorUserId,
        CancellationToken cancellationToken)
    {
        // Refused outside single-shop mode, so in approver-login mode completion has to go through
        // CompleteMatchedAsync.
        if (!_isSingleShopMode)
            throw new UnauthorizedAccessException("الاعتماد المحلي متاح فقط في وضع المحل الواحد.");
        // A SQL Server rowversion is 8 bytes. Any other length, a null array or an empty id is
        // refused before a connection is opened. Bad input surfaces here as
        // UnauthorizedAccessException, whereas CompleteMatchedAsync reports it as a blocked
        // completion.
        if (sessionId == Guid.Empty || expectedSessionRowVersion is null || expectedSessionRowVersion.Length != 8 ||
            operatorUserId == Guid.Empty)
            throw new UnauthorizedAccessException("بيانات اعتماد الجرد غير مكتملة.");

        // The context owns its connection. await using disposes both when the method leaves, which
        // includes the path that runs the read-back.
        await using var runtimeDb = await _runtimeContextFactory.CreateDbContextAsync(cancellationToken);
        // Cast to SqlConnection so the command accepts SqlDbType parameters. This relies on the
        // context being configured for SQL Server.
        var runtimeConnection = (SqlConnection)runtimeDb.Database.GetDbConnection();
        // Marks the point after which a failure may already have reached the server. Errors raised
        // before it propagate unchanged, because nothing has been sent.
        var commandStarted = false;
        try
        {
            await runtimeDb.Database.OpenConnectionAsync(cancellationToken);

            await using var command = runtimeConnection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = InventoryAuditApprovalSql.ProcedureName;
            // If the 15-second timeout expires after the command has been sent, the resulting
            // error number is not one of the mapped ones, so it lands in the read-back handler.
            command.CommandTimeout = 15;
            command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
            // Carries the revision the caller loaded. The read-back below compares the stored
            // rowversion against these same bytes.
            command.Parameters.Add("@ExpectedSessionRowVersion", SqlDbType.Binary, 8).Value = expectedSessionRowVersion;
            command.Parameters.Add("@OperatorUserId", SqlDbType.UniqueIdentifier).Value = operatorUserId;
            commandStarted = true;
            // ExecuteScalarAsync returns the first column of the first row, or null when no row
            // comes back.
            var result = await command.ExecuteScalarAsync(cancellationToken);
            // Only a value that Convert.ToBoolean reads as true counts as success: 1 passes, while
            // 0 or NULL throws. This throw happens after commandStarted is set, so it is caught
            // below and settled by the read-back instead of being reported directly.
            if (result is null || result == DBNull.Value || !Convert.ToBoolean(result))
                throw new InvalidOperationException("لم يؤكد SQL نتيجة الاعتماد.");
        }
        catch (SqlException ex) when (ex.Number is >= 51100 and <= 51111)
        {
            // Numbers 51100 to 51111 are refusals raised by the procedure. Their handler comes
            // before the generic one, so a decided refusal never triggers a read-back.
            throw MapSqlRefusal(ex.Number);
        }
        catch (SqlException ex) when (ex.Number is 229 or 18456)
        {
            // 229 is SQL Server's permission-denied error and 18456 is its login-failed error.
            // Either one means the runtime login cannot run this procedure.
            throw new UnauthorizedAccessException("هوية اتصال المحل لا تملك صلاحية تنفيذ اعتماد الجرد المحلي.");
        }
        catch (SqlException ex) when (ex.Number is 1205 or 1222)
        {
            // 1205 is a deadlock victim and 1222 is a lock request timeout. Both are reported as
            // an approval in progress, without a read-back.
            throw new InventoryAuditCompletionBlockedException(
                InventoryAuditCompletionBlockReason.ApprovalInProgress,
                "تعذر إكمال فحوص التزامن ضمن المهلة؛ بقي الجرد مفتوحاً دون اعتماد.");
        }
        catch (Exception ex) when (commandStarted)
        {
            // Reached for any other failure after the command was sent, such as a command timeout,
            // cancellation of the caller's token, or the false-result throw above. The read-back
            // uses its own five-second token instead of the caller's, so it still runs after the
            // caller has cancelled.
            var readback = await TryReadCompletionAsync(sessionId, expectedSessionRowVersion);
            // Completed means the commit landed before the failure, so the call returns as a
            // success. Example: the connection drops just after the procedure commits; the
            // read-back sees Completed and the caller is not told the call failed.
            if (readback == Readback.Completed)
                return;
            // A session that is still InProgress with the same rowversion proves nothing was
            // written, so the original error is wrapped as not committed.
            if (readback == Readback.StillOpenWithExpectedRevision)
                throw new InventoryAuditCommitOutcomeNotCommittedException(
                    sessionId, "Complete", ex);
            // Every other read-back result leads here: a changed rowversion, a missing row,
            // another status, or a read-back that itself failed.
            throw new InventoryAuditCommitOutcomeUnknownException(
                sessionId, "Complete", ex);
        }
    }

    /// <summary>
    /// Posts a settlement for one missing line under the runtime login and returns the receipt row.
    /// The caller supplies settlementId, and the read-back reuses it to find this same settlement.
    /// </summary>
    public async Task<InventoryAuditSettlementReceipt> SettleIndividualShortageLocallyAsync(
        Guid sessionId,
        Guid missingLineId,
        Guid settlementId,
        byte[] expectedSessionRowVersion,
        Guid operatorUserId,
        string reason,
        CancellationToken cancellationToken)
    {
        if (!_isSingleShopMode)
            throw new UnauthorizedAccessException("الاعتماد المحلي متاح فقط في وضع المحل الواحد.");
        if (sessionId == Guid.Empty || missingLineId == Guid.Empty || settlementId == Guid.Empty ||
            expectedSessionRowVersion is null || expectedSessionRowVersion.Length != 8 ||
            operatorUserId == Guid.Empty)
            throw new UnauthorizedAccessException("بيانات التسوية غير مكتملة.");

        await using var runtimeDb = await _runtimeContextFactory.CreateDbContextAsync(cancellationToken);
        var runtimeConnection = (SqlConnection)runtimeDb.Database.GetDbConnection();
        // Read before the connection opens and kept for the read-back. The read-back opens its own
        // SqlConnection from this string because the context's connection may be unusable after a
        // failure.
        var runtimeConnectionString = runtimeDb.Database.GetConnectionString()
            ?? throw new InvalidOperationException("إعداد اتصال Runtime غير متاح.");
        var commandStarted = false;
        try
        {
            await runtimeDb.Database.OpenConnectionAsync(cancellationToken);

            await using var command = runtimeConnection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = InventoryAuditVarianceSettlementSql.ProcedureName;
            command.CommandTimeout = 15;
            command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
            command.Parameters.Add("@MissingLineItemId", SqlDbType.UniqueIdentifier).Value = missingLineId;
            command.Parameters.Add("@SettlementId", SqlDbType.UniqueIdentifier).Value = settlementId;
            command.Parameters.Add("@ExpectedSessionRowVersion", SqlDbType.Binary, 8).Value = expectedSessionRowVersion;
            command.Parameters.Add("@OperatorUserId", SqlDbType.UniqueIdentifier).Value = operatorUserId;
            // The size of 150 caps what is sent, so SqlClient cuts a longer reason to 150
            // characters.
            command.Parameters.Add("@Reason", SqlDbType.NVarChar, 150).Value = reason;
            commandStarted = true;
            // The receipt comes from columns 0 to 2 of the first row, two guids and a decimal, in
            // the order the receipt constructor takes them.
            using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // A missing row after the command was sent is treated like a lost result. This throw
            // is caught below, and the settlement is looked up by its id.
            if (!await reader.ReadAsync(cancellationToken))
                throw new InvalidOperationException("لم تُرجع قاعدة البيانات إيصال التسوية.");
            return new InventoryAuditSettlementReceipt(
                reader.GetGuid(0),
                reader.GetGuid(1),
                reader.GetDecimal(2));
        }
        catch (SqlException ex) when (ex.Number is >= 51200 and <= 51212)
        {
            // Numbers 51200 to 51212 are settlement refusals from the procedure.
            // MapSettlementRefusal maps them without any read-back.
            throw MapSettlementRefusal(ex.Number);
        }
        catch (SqlException ex) when (ex.Number is 229 or 18456)
        {
            // Same permission-denied and login-failed numbers as in completion, here for the
            // settlement procedure.
            throw new UnauthorizedAccessException("هوية اتصال المحل لا تملك صلاحية تسوية الجرد.");
        }
        catch (SqlException ex) when (ex.Number is 1205 or 1222)
        {
            // A deadlock or lock timeout is reported as blocked, without a read-back.
            throw new InventoryAuditCompletionBlockedException(
                InventoryAuditCompletionBlockReason.ApprovalInProgress,
                "تعذر حجز التسوية ضمن المهلة؛ لم يُغيّر الجرد.");
        }
        catch (Exception ex) when (commandStarted)
        {
            // TryReadSettlementLocallyAsync decides among three outcomes. A receipt that is read
            // back is returned as a success, a confirmed absence becomes a blocked Unavailable
            // error, and anything else is reported as unknown.
            var readback = await TryReadSettlementLocallyAsync(
                runtimeConnectionString, sessionId, settlementId);
            if (readback.Receipt is not null) return readback.Receipt;
            // Example: the read-back times out after five seconds, so DefinitelyAbsent is false
            // and the outcome is unknown, not "not posted".
            if (!readback.DefinitelyAbsent)
                throw new InventoryAuditSettlementOutcomeUnknownException(sessionId, ex);
            // Reached only when the read-back ran successfully and found no row for this
            // settlement id and session.
            throw new InventoryAuditCompletionBlockedException(
                InventoryAuditCompletionBlockReason.Unavailable,
                "انقطع الاتصال قبل تأكيد التسوية؛ لم يؤكد المؤرشف أي ترحيل.",
                null, null);
        }
    }

    /// <summary>
    /// Completes a matched audit through a separate approver login. The runtime identity is read
    /// first, then a credential-only connection to the same server and database is opened, checked
    /// against that identity, and used to run the procedure.
    /// </summary>
    public async Task CompleteMatchedAsync(
        Guid sessionId,
        byte[] expectedSessionRowVersion,
        Guid approverEmployeeId,
        string sqlLogin,
        SecureString sqlPassword,
        CancellationToken cancellationToken)
    {
        // Incomplete input, including an empty password, is reported as a blocked completion with
        // InvalidAuthorization before any connection is made.
        if (sessionId == Guid.Empty || expectedSessionRowVersion is null ||
            expectedSessionRowVersion.Length != 8 || approverEmployeeId == Guid.Empty ||
            string.IsNullOrWhiteSpace(sqlLogin) || sqlPassword is null || sqlPassword.Length == 0)
            throw new InventoryAuditCompletionBlockedException(
                InventoryAuditCompletionBlockReason.InvalidAuthorization,
                "بيانات تفويض SQL غير مكتملة؛ لم يُعتمد الجرد.");

        // Disposed explicitly in the finally block so the runtime connection is released before
        // the approver connection opens, and is not held during approval.
        var runtimeDb = await _runtimeContextFactory.CreateDbContextAsync(cancellationToken);
        string runtimeConnectionString;
        string runtimeLogin;
        byte[] runtimeSid;
        try
        {
            // Read before ReadRuntimeIdentityAsync opens the connection. This string is the
            // template the approver connection is built from.
            runtimeConnectionString = runtimeDb.Database.GetConnectionString()
                ?? throw new InvalidOperationException("إعداد اتصال Runtime غير متاح.");
            (runtimeLogin, runtimeSid) = await ReadRuntimeIdentityAsync(runtimeDb, cancellationToken);
        }
        finally
        {
            await runtimeDb.DisposeAsync();
        }

        // Takes the server and database from the runtime string. The adjustments below match those
        // in BuildApprovalConnectionString.
        var builder = new SqlConnectionStringBuilder(runtimeConnectionString);
        // Without a data source and an initial catalog, the approver session would not be tied to
        // the runtime server and database, so approval stops here.
        if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
            throw new InvalidOperationException("تعذر تحديد قاعدة Runtime للاعتماد.");
        // SqlCredential cannot be combined with Integrated Security=true or with a User ID or
        // Password in the string. Clearing these, and any Authentication mode, leaves the supplied
        // credential as the only way this session signs in.
        builder.IntegratedSecurity = false;
        builder.Remove("User ID");
        builder.Remove("Password");
        builder.Remove("Authentication");
        // With pooling off, each open performs a fresh login with this credential, and disposing
        // the connection closes the physical connection instead of returning it to a pool.
        builder.Pooling = false;
        // Keeps the password out of ConnectionString once the connection is open.
        builder.PersistSecurityInfo = false;

        // SqlCredential requires a read-only SecureString. A password that is still writable
        // throws here, outside the inner try, and that error propagates as it is.
        var credential = new SqlCredential(sqlLogin, sqlPassword);
        var connection = new SqlConnection(builder.ConnectionString, credential);
        try
        {
            // Declared inside the outer try so the finally below disposes the connection on every
            // path, including a return from the read-back.
            var commandStarted = false;
            try
            {
                // Open failures such as a wrong password happen before commandStarted is set. They
                // reach the 18456 handler, or propagate, without a read-back.
                await connection.OpenAsync(cancellationToken);
                // Runs before anything is saved or executed. A login that is the runtime account,
                // lacks the approver role, or holds any listed elevated right throws
                // UnauthorizedAccessException here.
                await ValidateApprovalIdentityAsync(
                    connection, sqlLogin, runtimeLogin, runtimeSid, cancellationToken);
                // Saved only after the session has authenticated and passed validation, and before
                // the procedure runs. A stored login is therefore one that passed those checks,
                // whatever the procedure does next.
                _approvalCredentialStore?.Save(sqlLogin, sqlPassword);

                await using var command = connection.CreateCommand();
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = InventoryAuditApprovalSql.ProcedureName;
                command.CommandTimeout = 15;
                command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
                command.Parameters.Add("@ExpectedSessionRowVersion", SqlDbType.Binary, 8).Value = expectedSessionRowVersion;
                // Sent where the local path sends @OperatorUserId.
                command.Parameters.Add("@ApproverEmployeeId", SqlDbType.UniqueIdentifier).Value = approverEmployeeId;
                commandStarted = true;
                var result = await command.ExecuteScalarAsync(cancellationToken);
                // Same rule as the local path: anything other than a true scalar throws, and the
                // read-back resolves the outcome.
                if (result is null || result == DBNull.Value || !Convert.ToBoolean(result))
                    throw new InvalidOperationException("لم يؤكد SQL نتيجة الاعتماد.");
            }
            catch (SqlException ex) when (ex.Number is >= 51100 and <= 51111)
            {
                // Same refusal mapping as local completion, with no read-back.
                throw MapSqlRefusal(ex.Number);
            }
            catch (SqlException ex) when (ex.Number is 18456 or 229)
            {
                // Here 18456 can also come from OpenAsync, so this message covers both a failed
                // approver login and a missing permission.
                throw new UnauthorizedAccessException(
                    "تعذر التحقق من هوية اعتماد SQL أو صلاحيتها. لم يُعتمد الجرد.");
            }
            catch (SqlException ex) when (ex.Number is 1205 or 1222)
            {
                // Same handling as the local path; the message also tells the user to reload the
                // state before trying again.
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.ApprovalInProgress,
                    "تعذر إكمال فحوص التزامن ضمن المهلة. بقي الجرد محفوظاً دون اعتماد؛ أعد تحميل الحالة قبل أي محاولة جديدة.");
            }
            catch (Exception ex) when (commandStarted)
            {
                // The read-back runs on a runtime context, not on the approver connection, so it
                // still works when the approver session is the part that failed.
                var readback = await TryReadCompletionAsync(sessionId, expectedSessionRowVersion);
                if (readback == Readback.Completed)
                    return;
                if (readback == Readback.StillOpenWithExpectedRevision)
                    throw new InventoryAuditCommitOutcomeNotCommittedException(
                        sessionId, "Complete", ex);
                throw new InventoryAuditCommitOutcomeUnknownException(
                    sessionId, "Complete", ex);
            }
        }
        finally
        {
            // Runs on every exit. With pooling off, this closes the approver's physical
            // connection.
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Settles one missing line through the approver login, following the same identity steps as
    /// CompleteMatchedAsync. If the outcome is lost, the read-back signs in again with the same
    /// credential.
    /// </summary>
    public async Task<InventoryAuditSettlementReceipt> SettleIndividualShortageAsync(
        Guid sessionId,
        Guid missingLineId,
        Guid settlementId,
        byte[] expectedSessionRowVersion,
        Guid approverEmployeeId,
        string reason,
        string sqlLogin,
        SecureString sqlPassword,
        CancellationToken cancellationToken)
    {
        // In this method, incomplete input is reported as UnauthorizedAccessException, not as a
        // blocked completion.
        if (sessionId == Guid.Empty || missingLineId == Guid.Empty || settlementId == Guid.Empty ||
            expectedSessionRowVersion is null || expectedSessionRowVersion.Length != 8 ||
            approverEmployeeId == Guid.Empty || string.IsNullOrWhiteSpace(sqlLogin) ||
            sqlPassword is null || sqlPassword.Length == 0)
            throw new UnauthorizedAccessException("بيانات تسوية SQL غير مكتملة.");

        await using var runtimeDb = await _runtimeContextFactory.CreateDbContextAsync(cancellationToken);
        string runtimeConnectionString;
        string runtimeLogin;
        byte[] runtimeSid;
        try
        {
            runtimeConnectionString = runtimeDb.Database.GetConnectionString()
                ?? throw new InvalidOperationException("إعداد اتصال Runtime غير متاح.");
            (runtimeLogin, runtimeSid) = await ReadRuntimeIdentityAsync(runtimeDb, cancellationToken);
        }
        finally
        {
            await runtimeDb.DisposeAsync();
        }

        // Same string preparation as CompleteMatchedAsync. builder.ConnectionString is reused
        // unchanged for the read-back connection.
        var builder = new SqlConnectionStringBuilder(runtimeConnectionString);
        if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
            throw new InvalidOperationException("تعذر تحديد قاعدة Runtime للاعتماد.");
        builder.IntegratedSecurity = false;
        builder.Remove("User ID");
        builder.Remove("Password");
        builder.Remove("Authentication");
        builder.Pooling = false;
        builder.PersistSecurityInfo = false;

        // The credential object is kept and passed to the read-back, so that lookup signs in as
        // the same login.
        var credential = new SqlCredential(sqlLogin, sqlPassword);
        var connection = new SqlConnection(builder.ConnectionString, credential);
        try
        {
            var commandStarted = false;
            try
            {
                await connection.OpenAsync(cancellationToken);
                await ValidateApprovalIdentityAsync(
                    connection, sqlLogin, runtimeLogin, runtimeSid, cancellationToken);
                _approvalCredentialStore?.Save(sqlLogin, sqlPassword);

                await using var command = connection.CreateCommand();
                command.CommandType = CommandType.StoredProcedure;
                command.CommandText = InventoryAuditVarianceSettlementSql.ProcedureName;
                command.CommandTimeout = 15;
                command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
                command.Parameters.Add("@MissingLineItemId", SqlDbType.UniqueIdentifier).Value = missingLineId;
                command.Parameters.Add("@SettlementId", SqlDbType.UniqueIdentifier).Value = settlementId;
                command.Parameters.Add("@ExpectedSessionRowVersion", SqlDbType.Binary, 8).Value = expectedSessionRowVersion;
                command.Parameters.Add("@ApproverEmployeeId", SqlDbType.UniqueIdentifier).Value = approverEmployeeId;
                command.Parameters.Add("@Reason", SqlDbType.NVarChar, 150).Value = reason;
                commandStarted = true;
                // The receipt is built from columns 0 to 2 of the first row, as on the local path.
                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                    throw new InvalidOperationException("لم تُرجع قاعدة البيانات إيصال التسوية.");
                return new InventoryAuditSettlementReceipt(
                    reader.GetGuid(0), reader.GetGuid(1), reader.GetDecimal(2));
            }
            catch (SqlException ex) when (ex.Number is >= 51200 and <= 51212)
            {
                throw MapSettlementRefusal(ex.Number);
            }
            catch (SqlException ex) when (ex.Number is 18456 or 229)
            {
                throw new UnauthorizedAccessException("تعذر التحقق من هوية اعتماد SQL أو صلاحيتها.");
            }
            catch (SqlException ex) when (ex.Number is 1205 or 1222)
            {
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.ApprovalInProgress,
                    "تعذر حجز التسوية ضمن المهلة؛ لم يُغيّر الجرد.");
            }
            catch (Exception ex) when (commandStarted)
            {
                // Opens a new approver connection and validates it again before reading, so the
                // result comes from the same identity that ran the settlement.
                var readback = await TryReadSettlementAsync(
                    builder.ConnectionString, credential, sqlLogin, runtimeLogin, runtimeSid,
                    sessionId, settlementId);
                if (readback.Receipt is not null) return readback.Receipt;
                // Unknown covers a read-back that failed or timed out, and also a row whose ids or
                // gain account do not check out.
                if (!readback.DefinitelyAbsent)
                    throw new InventoryAuditSettlementOutcomeUnknownException(sessionId, ex);
                throw new InventoryAuditCompletionBlockedException(
                    InventoryAuditCompletionBlockReason.Unavailable,
                    "انقطع الاتصال قبل تأكيد التسوية؛ لم يؤكد المؤرشف أي ترحيل.",
                    null, null);
            }
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Reads the recovery review for a missing item, identified by id, rowversion, barcode and
    /// measured gross weight. It writes nothing, so it has no read-back path.
    /// </summary>
    public async Task<InventoryAuditMissingRecoveryReview> ReadMissingRecoveryReviewAsync(
        Guid goldItemId, byte[] expectedRowVersion, string barcode, decimal measuredGrossWeight,
        string sqlLogin, SecureString sqlPassword, CancellationToken cancellationToken)
    {
        // The weight must be positive and the barcode non-blank. Credentials are required only
        // outside single-shop mode, where they open the approver connection.
        if (goldItemId == Guid.Empty || expectedRowVersion is null || expectedRowVersion.Length != 8 ||
            string.IsNullOrWhiteSpace(barcode) || measuredGrossWeight <= 0 ||
            (!_isSingleShopMode && (string.IsNullOrWhiteSpace(sqlLogin) || sqlPassword is null || sqlPassword.Length == 0)))
            throw new UnauthorizedAccessException("بيانات إعادة الجرد غير مكتملة.");
        await using var runtimeDb = await _runtimeContextFactory.CreateDbContextAsync(cancellationToken);
        // In approver mode, the connection is opened and validated before the try. If that fails,
        // OpenRecoveryApprovalConnectionAsync disposes the connection itself.
        var approvalConnection = _isSingleShopMode
            ? null
            : await OpenRecoveryApprovalConnectionAsync(
                runtimeDb, sqlLogin, sqlPassword, cancellationToken);
        try
        {
            // The runtime connection is opened only in single-shop mode. In approver mode, the
            // runtime context is used only to read its connection string and identity.
            if (_isSingleShopMode)
                await runtimeDb.Database.OpenConnectionAsync(cancellationToken);
            // Falls back to the runtime connection only when there is no approver connection,
            // which happens exactly in single-shop mode.
            var connection = approvalConnection ?? (SqlConnection)runtimeDb.Database.GetDbConnection();
            await using var command = connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = InventoryAuditMissingRecoverySql.ReviewProcedure;
            command.CommandTimeout = 15;
            command.Parameters.Add("@GoldItemId", SqlDbType.UniqueIdentifier).Value = goldItemId;
            command.Parameters.Add("@ExpectedRowVersion", SqlDbType.Binary, 8).Value = expectedRowVersion;
            command.Parameters.Add("@Barcode", SqlDbType.NVarChar, 50).Value = barcode;
            // Sent as a decimal with precision 18 and scale 3; these are set on the parameter
            // right after it is added.
            command.Parameters.Add("@MeasuredGrossWeight", SqlDbType.Decimal).Value = measuredGrossWeight;
            command.Parameters["@MeasuredGrossWeight"].Precision = 18;
            command.Parameters["@MeasuredGrossWeight"].Scale = 3;
            try
            {
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);
                // A review that returns no row is treated as an error, not as an empty result.
                if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("لم تُرجع قاعدة البيانات سجل فقدان موثوقاً.");
                // Columns 4, 5 and 6 may be NULL and map to null, and column 7 maps NULL to 0m.
                // Every other column must be non-null, or its Get call throws.
                return new InventoryAuditMissingRecoveryReview(
                    reader.GetGuid(0), reader.GetString(1), reader.GetInt32(2), reader.GetString(3),
                    reader.IsDBNull(4) ? null : reader.GetDateTime(4),
                    reader.IsDBNull(5) ? null : reader.GetGuid(5),
                    reader.IsDBNull(6) ? null : reader.GetGuid(6),
                    reader.IsDBNull(7) ? 0m : reader.GetDecimal(7), reader.GetDecimal(8),
                    reader.GetInt32(9), reader.GetDecimal(10), reader.GetString(11));
            }
            catch (SqlException ex) when (ex.Number is >= 51300 and <= 51310)
            {
                // Numbers 51300 to 51310 are recovery refusals mapped by
                // MapMissingRecoveryRefusal. All other errors propagate unchanged.
                throw MapMissingRecoveryRefusal(ex.Number);
            }
            catch (SqlException ex) when (ex.Number is 229 or 18456)
            {
                throw new UnauthorizedAccessException("تعذر التحقق من هوية SQL المخوّلة لإعادة الجرد.");
            }
        }
        finally
        {
            // Only the approver connection is disposed here. The runtime connection belongs to the
            // context, which await using disposes.
            if (approvalConnection is not null)
                await approvalConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// Restore through the approver login. It passes no operator id; the core uses one only in
    /// single-shop mode.
    /// </summary>
    public Task<InventoryAuditMissingRecoveryReceipt> RestoreMissingItemAsync(
        Guid goldItemId, byte[] expectedRowVersion, string barcode, decimal measuredGrossWeight,
        Guid recoveryId, string reason, string sqlLogin, SecureString sqlPassword,
        CancellationToken cancellationToken) =>
        RestoreMissingItemCoreAsync(
            goldItemId, expectedRowVersion, barcode, measuredGrossWeight, recoveryId, reason,
            sqlLogin, sqlPassword, null, cancellationToken);

    /// <summary>Single-shop admin restore; still requires the app-authenticated operator.</summary>
    public Task<InventoryAuditMissingRecoveryReceipt> RestoreMissingItemLocallyAsync(
        Guid goldItemId, byte[] expectedRowVersion, string barcode, decimal measuredGrossWeight,
        Guid recoveryId, string reason, Guid operatorUserId, CancellationToken cancellationToken)
    {
        // An empty operator id is refused, because in single-shop mode the core sends it as
        // @OperatorUserId.
        if (!_isSingleShopMode || operatorUserId == Guid.Empty)
            throw new UnauthorizedAccessException("يلزم حساب برنامج نشط للاسترجاع في المحل المحلي.");
        // The empty login and null password are never used: in single-shop mode the core opens no
        // approver connection.
        return RestoreMissingItemCoreAsync(
            goldItemId, expectedRowVersion, barcode, measuredGrossWeight, recoveryId, reason,
            string.Empty, null, operatorUserId, cancellationToken);
    }

    /// <summary>
    /// Shared restore path. It opens either the approver connection or the runtime connection and
    /// runs the restore procedure. If the outcome is lost, it looks the recovery up by recoveryId,
    /// which the caller supplies.
    /// </summary>
    private async Task<InventoryAuditMissingRecoveryReceipt> RestoreMissingItemCoreAsync(
        Guid goldItemId, byte[] expectedRowVersion, string barcode, decimal measuredGrossWeight,
        Guid recoveryId, string reason, string sqlLogin, SecureString? sqlPassword,
        Guid? operatorUserId, CancellationToken cancellationToken)
    {
        await using var runtimeDb = await _runtimeContextFactory.CreateDbContextAsync(cancellationToken);
        // Declared outside the try so the finally block can dispose it after any failure,
        // including a failure that goes through the read-back branch.
        SqlConnection? approvalConnection = null;
        var commandStarted = false;
        try
        {
            // Opened inside the try, so a failed approver login here is mapped by the 18456
            // handler below, without a read-back, because commandStarted is still false.
            approvalConnection = _isSingleShopMode
                ? null
                : await OpenRecoveryApprovalConnectionAsync(
                    runtimeDb, sqlLogin, sqlPassword!, cancellationToken);
            var connection = approvalConnection ?? (SqlConnection)runtimeDb.Database.GetDbConnection();
            if (_isSingleShopMode)
                await runtimeDb.Database.OpenConnectionAsync(cancellationToken);
            await using var command = connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = InventoryAuditMissingRecoverySql.RestoreProcedure;
            command.CommandTimeout = 15;
            command.Parameters.Add("@GoldItemId", SqlDbType.UniqueIdentifier).Value = goldItemId;
            command.Parameters.Add("@ExpectedRowVersion", SqlDbType.Binary, 8).Value = expectedRowVersion;
            command.Parameters.Add("@Barcode", SqlDbType.NVarChar, 50).Value = barcode;
            command.Parameters.Add("@MeasuredGrossWeight", SqlDbType.Decimal).Value = measuredGrossWeight;
            command.Parameters["@MeasuredGrossWeight"].Precision = 18;
            command.Parameters["@MeasuredGrossWeight"].Scale = 3;
            command.Parameters.Add("@RecoveryId", SqlDbType.UniqueIdentifier).Value = recoveryId;
            command.Parameters.Add("@Reason", SqlDbType.NVarChar, 150).Value = reason;
            // In approver mode the procedure is called without this parameter.
            if (_isSingleShopMode)
                command.Parameters.Add("@OperatorUserId", SqlDbType.UniqueIdentifier).Value = operatorUserId!.Value;
            commandStarted = true;
            // SingleRow tells the provider that at most one row is expected. The receipt is built
            // from columns 0 to 4, and column 2 may be NULL.
            using var reader = await command.ExecuteReaderAsync(CommandBehavior.SingleRow, cancellationToken);
            // Uses CancellationToken.None, so once the command has returned, reading the row is
            // not cut short by the caller's token.
            _ = await reader.ReadAsync(CancellationToken.None);
            return new InventoryAuditMissingRecoveryReceipt(
                reader.GetGuid(0), reader.GetGuid(1), reader.IsDBNull(2) ? null : reader.GetGuid(2),
                reader.GetDecimal(3), reader.GetBoolean(4));
        }
        catch (SqlException ex) when (ex.Number is >= 51300 and <= 51310)
        {
            // Refusals are mapped directly, without a read-back.
            throw MapMissingRecoveryRefusal(ex.Number);
        }
        catch (SqlException ex) when (ex.Number is 18456 or 229)
        {
            // Covers a failed approver login or a missing permission, whether it comes from
            // opening the connection or from running the procedure.
            throw new UnauthorizedAccessException("تعذر التحقق من هوية SQL المخوّلة لإعادة الجرد.");
        }
        catch (Exception ex) when (commandStarted)
        {
            // Any other failure after the command was sent is resolved in the same mode as the
            // call. In approver mode, this signs in again with the same login and password.
            var readback = await TryReadMissingRecoveryAsync(
                _isSingleShopMode, sqlLogin, sqlPassword, recoveryId, goldItemId);
            // A receipt that is read back is returned as a success. Restore has no "not committed"
            // outcome, so every other case throws with the original exception as the inner
            // exception.
            if (readback is not null) return readback;
            throw new InvalidOperationException(
                "انقطع الاتصال قبل تأكيد الاسترجاع؛ تعذر التحقق من نتيجته.", ex);
        }
        finally
        {
            if (approvalConnection is not null)
                await approvalConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// Opens and validates an approver connection for the recovery procedures and hands ownership
    /// to the caller, who must dispose it. On any failure, it disposes the connection itself before
    /// rethrowing.
    /// </summary>
    private async Task<SqlConnection> OpenRecoveryApprovalConnectionAsync(
        ZalvoFenDbContext runtimeDb, string sqlLogin, SecureString sqlPassword,
        CancellationToken cancellationToken)
    {
        // Read before ReadRuntimeIdentityAsync, which opens the runtime connection if it is closed
        // and then closes it again.
        var runtimeConnectionString = runtimeDb.Database.GetConnectionString()
            ?? throw new InvalidOperationException("إعداد اتصال Runtime غير متاح.");
        var (runtimeLogin, runtimeSid) = await ReadRuntimeIdentityAsync(runtimeDb, cancellationToken);
        var builder = BuildApprovalConnectionString(runtimeConnectionString);
        var connection = new SqlConnection(
            builder.ConnectionString, new SqlCredential(sqlLogin, sqlPassword));
        try
        {
            await connection.OpenAsync(cancellationToken);
            await ValidateApprovalIdentityAsync(
                connection, sqlLogin, runtimeLogin, runtimeSid, cancellationToken);
            // Like completion/settlement, save stays after the exact authenticated identity proof.
            _approvalCredentialStore?.Save(sqlLogin, sqlPassword);
            return connection;
        }
        catch
        {
            // The caller never receives the connection on this path, so without this dispose, a
            // failed open or validation would leave the connection undisposed.
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Looks up a restore by recoveryId over a new connection, in the same mode as the call that
    /// failed. It returns null whenever the result cannot be confirmed.
    /// </summary>
    private async Task<InventoryAuditMissingRecoveryReceipt?> TryReadMissingRecoveryAsync(
        bool local, string login, SecureString? password, Guid recoveryId, Guid expectedGoldItemId)
    {
        // The five-second limit covers the whole lookup, including creating the context and
        // signing in.
        using var timeout = new CancellationTokenSource(ReadbackTimeout);
        try
        {
            await using var db = await _runtimeContextFactory.CreateDbContextAsync(timeout.Token);
            // In approver mode, this runs identity validation again and saves the credential again
            // before reading.
            await using SqlConnection? approvalConnection = local ? null : await OpenRecoveryApprovalConnectionAsync(
                db, login, password!, timeout.Token);
            if (local) await db.Database.OpenConnectionAsync(timeout.Token);
            var connection = approvalConnection ?? (SqlConnection)db.Database.GetDbConnection();
            await using var command = connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "dbo.ReadInventoryAuditMissingRecoveryResult";
            // The same five seconds as ReadbackTimeout, written as a literal.
            command.CommandTimeout = 5;
            command.Parameters.Add("@RecoveryId", SqlDbType.UniqueIdentifier).Value = recoveryId;
            command.Parameters.Add("@GoldItemId", SqlDbType.UniqueIdentifier).Value = expectedGoldItemId;
            await using var reader = await command.ExecuteReaderAsync(timeout.Token);
            // A row whose column 1 names a different gold item is treated as no result, so a
            // recovery that belongs to another item is never returned for this one.
            if (!await reader.ReadAsync(timeout.Token) ||
                reader.GetGuid(1) != expectedGoldItemId)
                return null;
            return new InventoryAuditMissingRecoveryReceipt(
                reader.GetGuid(0), reader.GetGuid(1),
                reader.IsDBNull(2) ? null : reader.GetGuid(2),
                reader.GetDecimal(3), reader.GetBoolean(4));
        }
        catch
        {
            // Any exception, including the timeout, yields null, which leaves the outcome
            // unresolved for the caller.
            return null;
        }
    }

    /// <summary>
    /// Turns a recovery refusal number into the exception thrown to the caller. 51300, 51301 and
    /// 51305 have no arm of their own and get the default message, while 51304, 51307 and 51308
    /// share one message.
    /// </summary>
    private static Exception MapMissingRecoveryRefusal(int number) => number switch
    {
        51310 => new InvalidOperationException(
            "مشغلات حماية GoldItems مفقودة أو معطلة؛ بقيت القطعة مفقودة ولم يُنفذ الاسترجاع."),
        51302 => new InvalidOperationException(
            "لم تتطابق القطعة الممسوحة مع سجل Missing أو تغيرت بياناتها؛ بقيت كما هي."),
        51303 => new InvalidOperationException(
            "سبق تسجيل استرجاع لهذه القطعة؛ لا يمكن تكراره."),
        51304 or 51307 or 51308 => new InvalidOperationException(
            "سجل الفقد أو أثره المحاسبي غير مكتمل أو ملتبس؛ بقي الاسترجاع محجوباً."),
        51306 => new InvalidOperationException(
            "تعذر حجز سياج المخزون ضمن المهلة؛ بقيت القطعة مفقودة."),
        51309 => new InvalidOperationException(
            "فشل حفظ سجل الاسترجاع؛ تراجعت المعاملة بالكامل وبقيت القطعة مفقودة."),
        51311 => new UnauthorizedAccessException(
            "تعذر التحقق من حساب البرنامج النشط. أعد تسجيل الدخول."),
        _ => new InvalidOperationException(
            "تعذر تنفيذ إعادة الجرد بأمان؛ بقيت القطعة مفقودة.")
    };

    /// <summary>
    /// Shared limit for every read-back, used for the cancellation sources and, in whole seconds,
    /// for command timeouts. Example: FromSeconds(5) gives TotalSeconds 5.0, which is cast to a
    /// command timeout of 5.
    /// </summary>
    private static readonly TimeSpan ReadbackTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Builds the approver connection string from the runtime one. It keeps the server and
    /// database, and strips the stored credentials and authentication settings so that only a
    /// SqlCredential can sign in. It throws when the runtime string names no server or no database.
    /// </summary>
    private static SqlConnectionStringBuilder BuildApprovalConnectionString(string runtimeConnectionString)
    {
        var builder = new SqlConnectionStringBuilder(runtimeConnectionString);
        if (string.IsNullOrWhiteSpace(builder.DataSource) || string.IsNullOrWhiteSpace(builder.InitialCatalog))
            throw new InvalidOperationException("تعذر تحديد قاعدة Runtime للاعتماد.");
        builder.IntegratedSecurity = false;
        builder.Remove("User ID");
        builder.Remove("Password");
        builder.Remove("Authentication");
        builder.Pooling = false;
        builder.PersistSecurityInfo = false;
        return builder;
    }

    /// <summary>
    /// Re-authenticates the approver login and reads the settlement back; no row
    /// means the settlement is definitely absent.
    /// </summary>
    private static async Task<SettlementReadback> TryReadSettlementAsync(
        string connectionString, SqlCredential credential, string login,
        string runtimeLogin, byte[] runtimeSid, Guid sessionId, Guid settlementId)
    {
        // One five-second source covers opening the connection, validation and the read.
        using var timeout = new CancellationTokenSource(ReadbackTimeout);
        try
        {
            // Signs in with the caller's credential. The string already has Pooling=false, so this
            // is a fresh, unpooled login.
            await using var connection = new SqlConnection(connectionString, credential);
            await connection.OpenAsync(timeout.Token);
            // Validation runs again because this is a new session. If it fails, the catch block
            // returns an unknown result, not absence.
            await ValidateApprovalIdentityAsync(
                connection, login, runtimeLogin, runtimeSid, timeout.Token);
            await using var command = connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "dbo.ReadInventoryAuditSettlement";
            command.CommandTimeout = (int)ReadbackTimeout.TotalSeconds;
            command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
            command.Parameters.Add("@SettlementId", SqlDbType.UniqueIdentifier).Value = settlementId;
            await using var reader = await command.ExecuteReaderAsync(timeout.Token);
            // Only an empty result from a session that was validated counts as proof that the
            // settlement is absent.
            if (!await reader.ReadAsync(timeout.Token))
                return new SettlementReadback(null, DefinitelyAbsent: true);
            // A row carrying different ids is not trusted and is reported as unknown.
            if (reader.GetGuid(0) != settlementId || reader.GetGuid(1) != sessionId)
                return new SettlementReadback(null, false);
            var gainAccount = reader.GetGuid(2);
            // An empty gain-account guid does not make a usable receipt, so the outcome stays
            // unknown.
            if (gainAccount == Guid.Empty)
                return new SettlementReadback(null, false);
            // The receipt uses the requested settlement id and the decimal from column 3.
            return new SettlementReadback(
                new InventoryAuditSettlementReceipt(
                    settlementId, gainAccount, reader.GetDecimal(3)),
                false);
        }
        catch
        {
            return new SettlementReadback(null, false);
        }
    }

    /// <summary>Read-only single-shop settlement reconstruction.</summary>
    private static async Task<SettlementReadback> TryReadSettlementLocallyAsync(
        string connectionString, Guid sessionId, Guid settlementId)
    {
        // Same checks as TryReadSettlementAsync, but this one signs in with the runtime connection
        // string and skips identity validation.
        using var timeout = new CancellationTokenSource(ReadbackTimeout);
        try
        {
            // Uses a plain SqlConnection instead of a context, so it does not depend on the
            // context whose command failed.
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(timeout.Token);
            await using var command = connection.CreateCommand();
            command.CommandType = CommandType.StoredProcedure;
            command.CommandText = "dbo.ReadInventoryAuditSettlement";
            command.CommandTimeout = (int)ReadbackTimeout.TotalSeconds;
            command.Parameters.Add("@SessionId", SqlDbType.UniqueIdentifier).Value = sessionId;
            command.Parameters.Add("@SettlementId", SqlDbType.UniqueIdentifier).Value = settlementId;
            await using var reader = await command.ExecuteReaderAsync(timeout.Token);
            if (!await reader.ReadAsync(timeout.Token))
                return new SettlementReadback(null, true);
            if (reader.GetGuid(0) != settlementId || reader.GetGuid(1) != sessionId)
                return new SettlementReadback(null, false);
            var gainAccount = reader.GetGuid(2);
            if (gainAccount == Guid.Empty) return new SettlementReadback(null, false);
            return new SettlementReadback(
                new InventoryAuditSettlementReceipt(
                    settlementId, gainAccount, reader.GetDecimal(3)), false);
        }
        catch
        {
            return new SettlementReadback(null, false);
        }
    }

    /// <summary>
    /// Turns settlement refusal numbers into exceptions. 51212 is the only one mapped to
    /// UnauthorizedAccessException, 51207 and 51208 share a message, and 51200 and 51201 fall to
    /// the default.
    /// </summary>
    private static Exception MapSettlementRefusal(int number) => number switch
    {
        51211 => new InvalidOperationException(
            "مشغلات حماية GoldItems مفقودة أو معطلة؛ لم تُرحّل التسوية."),
        51202 => new InvalidOperationException(
            "الجلسة لم تعد مفتوحة؛ لم تُرحّل تسوية."),
        51203 => new InvalidOperationException(
            "تغيّرت مراجعة الجلسة؛ أعد تحميلها قبل التسوية."),
        51204 => new InvalidOperationException(
            "Snapshot الجرد غير موثوقة؛ بقيت التسوية محجوبة."),
        51205 => new InvalidOperationException(
            "خط أساس Change Tracking غير صالح أو منتهي الصلاحية."),
        51206 => new InvalidOperationException(
            "تغيّر المخزون أو نطاقه منذ Snapshot؛ أُوقفت التسوية."),
        51207 or 51208 => new InvalidOperationException(
            "لا تدعم سياسة التسوية هذا الفرق أو يوجد فرق آخر غير محسوم."),
        51209 => new InvalidOperationException(
            "سبق ترحيل تسوية لهذه الجلسة؛ لن يتكرر القيد."),
        51210 => new InvalidOperationException(
            "التكلفة أو حسابات الذهب وخسائر الجرد غير صالحة أو غير متاحة."),
        51212 => new UnauthorizedAccessException("تعذر التحقق من حساب منفّذ التسوية."),
        _ => new InvalidOperationException("رُفضت التسوية بأمان.")
    };

    /// <summary>
    /// Returns the login name and SID of the runtime connection as the server sees them.
    /// </summary>
    private static async Task<(string Login, byte[] Sid)> ReadRuntimeIdentityAsync(
        ZalvoFenDbContext runtimeDb,
        CancellationToken cancellationToken)
    {
        var connection = runtimeDb.Database.GetDbConnection();
        // A connection that was already open is left open. One that this method opens is closed
        // again in the finally block.
        var openedHere = connection.State != ConnectionState.Open;
        if (openedHere) await runtimeDb.Database.OpenConnectionAsync(cancellationToken);
        try
        {
            await using var command = connection.CreateCommand();
            // SUSER_SID is converted to varbinary(85), the size SQL Server uses for SIDs, so it
            // reads back as a byte array.
            command.CommandText = "SELECT SUSER_SNAME(), CONVERT(varbinary(85),SUSER_SID());";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Both values must be present; a NULL would leave nothing to compare the approver
            // session against.
            if (!await reader.ReadAsync(cancellationToken) || reader.IsDBNull(0) || reader.IsDBNull(1))
                throw new InvalidOperationException("تعذر التحقق من هوية Runtime الحالية.");
            return (reader.GetString(0), (byte[])reader.GetValue(1));
        }
        finally
        {
            if (openedHere) await runtimeDb.Database.CloseConnectionAsync();
        }
    }

    /// <summary>
    /// Proves that the approver session belongs to the expected login, holds the approver role, has
    /// none of the listed elevated roles or permissions, and is neither the runtime login nor the
    /// runtime SID. Any failed check throws UnauthorizedAccessException, and callers treat a normal
    /// return as permission to proceed.
    /// </summary>
    private static async Task ValidateApprovalIdentityAsync(
        SqlConnection connection,
        string expectedLogin,
        string runtimeLogin,
        byte[] runtimeSid,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // Column 0 is ORIGINAL_LOGIN, the login that opened the session even under impersonation.
        // Column 1 is the current SID, column 2 is approver-role membership, and every later
        // column is an elevated role or permission check. COALESCE turns the NULL returned for an
        // unknown role or object into 0, so a securable that does not exist counts as not held.
        command.CommandText =
            "SELECT ORIGINAL_LOGIN(), CONVERT(varbinary(85),SUSER_SID()),\n" +
            "COALESCE(IS_ROLEMEMBER(N'ZalvoFenInventoryAuditApprover'),0),\n" +
            "COALESCE(IS_ROLEMEMBER(N'db_owner'),0), COALESCE(IS_ROLEMEMBER(N'db_ddladmin'),0),\n" +
            "COALESCE(IS_ROLEMEMBER(N'ZalvoFenGoldItemFenceLock'),0),\n" +
            "COALESCE(IS_SRVROLEMEMBER(N'sysadmin'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'INSERT'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'UPDATE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'DELETE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'CONTROL'),0),\n" +
            "COALESCE(IS_ROLEMEMBER(N'db_securityadmin'),0), COALESCE(IS_ROLEMEMBER(N'db_accessadmin'),0),\n" +
            "COALESCE(IS_SRVROLEMEMBER(N'securityadmin'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(NULL,N'SERVER',N'CONTROL SERVER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(NULL,N'SERVER',N'ALTER ANY DATABASE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(NULL,N'SERVER',N'ALTER ANY LOGIN'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'ALTER ANY USER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'ALTER ANY ROLE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(DB_NAME(),N'DATABASE',N'ALTER ANY SCHEMA'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo',N'SCHEMA',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo',N'SCHEMA',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.GoldItems',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.CompleteMatchedInventoryAudit',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.CompleteMatchedInventoryAudit',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditSessions',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditSessions',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditLines',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditLines',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_GoldItems_Fence_Update',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_GoldItems_Fence_Update',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_GoldItems_Fence_Insert',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_GoldItems_Fence_Insert',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_GoldItems_Fence_Delete',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_GoldItems_Fence_Delete',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditSessions_ApprovalBoundary',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditSessions_ApprovalBoundary',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'ZalvoFenInventoryAuditApprovalExecutor',N'USER',N'IMPERSONATE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.SettleIndividualInventoryAuditShortages',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.SettleIndividualInventoryAuditShortages',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ReadInventoryAuditSettlement',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ReadInventoryAuditSettlement',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditSettlementRecords',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditSettlementRecords',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditSettlementDetails',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditSettlementDetails',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditSettlementRecords_Immutable',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditSettlementRecords_Immutable',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditSettlementDetails_Immutable',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditSettlementDetails_Immutable',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ReadInventoryAuditMissingRecoveryCandidate',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ReadInventoryAuditMissingRecoveryCandidate',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.RestoreMissingInventoryAuditItem',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.RestoreMissingInventoryAuditItem',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ReadInventoryAuditMissingRecoveryResult',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ReadInventoryAuditMissingRecoveryResult',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditMissingRecoveryRecords',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.InventoryAuditMissingRecoveryRecords',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditMissingRecoveryRecords_Immutable',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.TR_InventoryAuditMissingRecoveryRecords_Immutable',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntries',N'OBJECT',N'INSERT'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntries',N'OBJECT',N'UPDATE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntries',N'OBJECT',N'DELETE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntries',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntries',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntryLines',N'OBJECT',N'INSERT'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntryLines',N'OBJECT',N'UPDATE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntryLines',N'OBJECT',N'DELETE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntryLines',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.JournalEntryLines',N'OBJECT',N'CONTROL'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ChartOfAccounts',N'OBJECT',N'INSERT'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ChartOfAccounts',N'OBJECT',N'UPDATE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ChartOfAccounts',N'OBJECT',N'DELETE'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ChartOfAccounts',N'OBJECT',N'ALTER'),0),\n" +
            "COALESCE(HAS_PERMS_BY_NAME(N'dbo.ChartOfAccounts',N'OBJECT',N'CONTROL'),0);";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new UnauthorizedAccessException("تعذر التحقق من هوية اعتماد SQL.");
        var login = reader.GetString(0);
        var sid = (byte[])reader.GetValue(1);
        // Role membership must be exactly 1. A 0 from COALESCE, or any other value, fails.
        var isApprover = Convert.ToInt32(reader.GetValue(2)) == 1;
        // Every column from index 3 to the last is treated as an elevated-right flag, so a check
        // added to the end of the SELECT is included in this scan. Example: a login whose only
        // extra right is INSERT on dbo.JournalEntries gives one nonzero column and is rejected.
        var hasElevatedRights = Enumerable.Range(3, reader.FieldCount - 3)
            .Any(i => !reader.IsDBNull(i) && Convert.ToInt32(reader.GetValue(i)) != 0);
        // Compares the name without regard to case, and also the SID bytes. A runtime login
        // renamed since, or a name differing only in case, is therefore still caught.
        var sharesRuntimeIdentity = string.Equals(login, runtimeLogin, StringComparison.OrdinalIgnoreCase) ||
                                    sid.AsSpan().SequenceEqual(runtimeSid);
        // The non-short-circuit | evaluates all three conditions, and any one of them being true
        // rejects the session. Example: the correct login with the approver role but also db_owner
        // fails on hasElevatedRights.
        if ((!string.Equals(login, expectedLogin, StringComparison.OrdinalIgnoreCase) || !isApprover) |
            hasElevatedRights | sharesRuntimeIdentity)
            throw new UnauthorizedAccessException("هوية SQL غير مخوّلة لاعتماد الجرد أو ليست منفصلة عن Runtime.");
    }

    /// <summary>
    /// Unknown is the first member, so it is also the enum's default value.
    /// </summary>
    private enum Readback { Unknown, StillOpenWithExpectedRevision, Completed }

    /// <summary>
    /// Reads only the session's Status and RowVersion through a runtime context with a five-second
    /// limit. Any exception yields Unknown, so a failed read-back is never taken as proof either
    /// way.
    /// </summary>
    private async Task<Readback> TryReadCompletionAsync(Guid sessionId, byte[] expectedRowVersion)
    {
        using var timeout = new CancellationTokenSource(ReadbackTimeout);
        try
        {
            await using var db = await _runtimeContextFactory.CreateDbContextAsync(timeout.Token);
            db.Database.SetCommandTimeout((int)ReadbackTimeout.TotalSeconds);
            var session = await db.InventoryAuditSessions.AsNoTracking()
                .Where(x => x.Id == sessionId)
                .Select(x => new { x.Status, x.RowVersion })
                .SingleOrDefaultAsync(timeout.Token);
            // Completed is accepted whatever the current rowversion is, because the commit itself
            // updates the row and therefore changes its rowversion.
            if (session?.Status == InventoryAuditSessionStatus.Completed)
                return Readback.Completed;
            // The null-conditional checks send a missing row or a NULL rowversion through to
            // Unknown.
            if (session?.Status == InventoryAuditSessionStatus.InProgress &&
                session.RowVersion?.Length == 8 &&
                session.RowVersion.SequenceEqual(expectedRowVersion))
                return Readback.StillOpenWithExpectedRevision;
            return Readback.Unknown;
        }
        catch
        {
            return Readback.Unknown;
        }
    }

    /// <summary>
    /// Every completion refusal becomes a blocked-completion exception with a reason callers can
    /// act on, and several numbers share InvalidAuthorization.
    /// </summary>
    private static InventoryAuditCompletionBlockedException MapSqlRefusal(int number)
    {
        // 51108 and 51109 have no arm of their own and fall to the ApprovalInProgress default, as
        // does any other number in the caught range.
        var (reason, message) = number switch
        {
            51110 => (InventoryAuditCompletionBlockReason.InvalidAuthorization,
                "مشغلات حماية GoldItems مفقودة أو معطلة؛ بقي الاعتماد محجوباً."),
            51100 or 51101 => (InventoryAuditCompletionBlockReason.SessionNotOpen,
                "جلسة الجرد غير موجودة أو لم تعد مفتوحة. لم يتغير المخزون ولم يُنشأ قيد."),
            51102 => (InventoryAuditCompletionBlockReason.SnapshotBaselineIncomplete,
                "لقطة الجرد أو خط أساسها غير موثوق؛ بقي الاعتماد محجوباً."),
            51103 => (InventoryAuditCompletionBlockReason.InvalidAuthorization,
                "Change Tracking غير صالح أو انتهت صلاحية خط الأساس؛ لم يُعتمد الجرد."),
            51104 => (InventoryAuditCompletionBlockReason.InvalidAuthorization,
                "لا يمكن اعتماد جرد فارغ؛ يجب إثبات سلامة نطاق الجرد أولاً."),
            51105 => (InventoryAuditCompletionBlockReason.VarianceRequiresBaseline,
                "توجد قطعة أو صينية غير مطابقة أو غير موثوقة؛ أُبقي الجرد محفوظاً للمراجعة."),
            51106 => (InventoryAuditCompletionBlockReason.StockChangedSinceSnapshot,
                "تغير نطاق المخزون منذ بدء الجرد؛ أُوقف الاعتماد بأمان."),
            51107 => (InventoryAuditCompletionBlockReason.StaleSessionInScreen,
                "بيانات الجلسة في الشاشة قديمة. أعد تحميل الجلسة قبل الاعتماد."),
            51111 => (InventoryAuditCompletionBlockReason.InvalidAuthorization,
                "تعذر التحقق من حساب منفّذ الاعتماد."),
            _ => (InventoryAuditCompletionBlockReason.ApprovalInProgress,
                "تعذر الحصول على حاجز المخزون ضمن المهلة؛ لم يُعتمد الجرد.")
        };
        return new InventoryAuditCompletionBlockedException(reason, message);
    }

    /// <summary>
    /// Receipt is set when the settlement was found. DefinitelyAbsent is true only when a lookup
    /// that succeeded returned no row, and both being empty means unknown.
    /// </summary>
    private sealed record SettlementReadback(
        InventoryAuditSettlementReceipt? Receipt, bool DefinitelyAbsent);
}
