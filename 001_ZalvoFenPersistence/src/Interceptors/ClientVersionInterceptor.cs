/*
 * Tags every opened database connection with the client's version. After the connection opens, a
 * parameterized call to sp_set_session_context stores the version under the key ClientVersion, and
 * only then is the base interceptor notified. This happens the same way whether the open is
 * synchronous or asynchronous. The value lasts for that connection's session, so SQL run on the
 * same session can read it with SESSION_CONTEXT(N'ClientVersion'). The sync and async paths build
 * the same command and differ only in how they execute it.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace ZalvoFen.Persistence.Interceptors
{
    public class ClientVersionInterceptor : DbConnectionInterceptor
    {
        private readonly string _clientVersion;

        public ClientVersionInterceptor(string clientVersion)
        {
            // A null argument falls back to "1.0.0", so the parameter value sent to the server is
            // never null.
            _clientVersion = clientVersion ?? "1.0.0";
        }

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            SetSessionContext(connection);
            base.ConnectionOpened(connection, eventData);
        }

        public override async Task ConnectionOpenedAsync(DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            await SetSessionContextAsync(connection, cancellationToken);
            await base.ConnectionOpenedAsync(connection, eventData, cancellationToken);
        }

        private void SetSessionContext(DbConnection connection)
        {
            // Any failure, such as a server or provider without this procedure, is swallowed.
            // Opening the connection still succeeds, and the session simply carries no version.
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "EXEC sp_set_session_context @key = N'ClientVersion', @value = @clientVersion;";
                var param = cmd.CreateParameter();
                param.ParameterName = "@clientVersion";
                param.Value = _clientVersion;
                cmd.Parameters.Add(param);
                cmd.ExecuteNonQuery();
            }
            catch
            {
            }
        }

        private async Task SetSessionContextAsync(DbConnection connection, CancellationToken cancellationToken)
        {
            // The same rule holds on the async path, and because the catch has no filter, a
            // cancelled token is swallowed here too.
            try
            {
                using var cmd = connection.CreateCommand();
                cmd.CommandText = "EXEC sp_set_session_context @key = N'ClientVersion', @value = @clientVersion;";
                var param = cmd.CreateParameter();
                param.ParameterName = "@clientVersion";
                param.Value = _clientVersion;
                cmd.Parameters.Add(param);
                await cmd.ExecuteNonQueryAsync(cancellationToken);
            }
            catch
            {
            }
        }
    }
}
