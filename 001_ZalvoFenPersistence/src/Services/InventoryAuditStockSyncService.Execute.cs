using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;

namespace ZalvoFen.Persistence.Services;

public sealed partial class InventoryAuditStockSyncService
{
    /// <summary>
    /// Runs one stock procedure on its own context and maps the single row it returns. Every
    /// procedure takes the record id, its expected 8-byte revision and the operator; a refusal
    /// thrown by the procedure reaches the caller as the SqlException.
    /// </summary>
    private async Task<T> ExecuteAsync<T>(
        string procedure,
        string idParameter,
        Guid id,
        byte[] revision,
        Guid operatorId,
        Action<SqlCommand> configure,
        Func<DbDataReader, T> read,
        CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var connection = (SqlConnection)db.Database.GetDbConnection();
        await db.Database.OpenConnectionAsync(cancellationToken);

        await using var command = connection.CreateCommand();
        command.CommandType = CommandType.StoredProcedure;
        command.CommandText = procedure;
        command.Parameters.Add(idParameter, SqlDbType.UniqueIdentifier).Value = id;
        command.Parameters.Add("@Revision", SqlDbType.Binary, 8).Value = revision;
        command.Parameters.Add("@OperatorUserId", SqlDbType.UniqueIdentifier).Value = operatorId;
        configure(command);

        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("لم يؤكد SQL نتيجة عملية مخزون الجرد. أعد تحميل الجلسة.");
        return read(reader);
    }
}
