/*
 * Turns exceptions into a message for the operator and logs every one first. From walks the
 * exception and its inner chain, outermost first. It returns the first Arabic text found on a SQL
 * error or on an argument, invalid-operation or access exception outside EF Core, and otherwise
 * the generic text.
 */
using System;
using System.Linq;
using Microsoft.Data.SqlClient;
using ZalvoFen.Wpf.Helpers;

namespace ZalvoFen.Wpf.Helpers;

/// <summary>
/// Returns safe operator messages. Known SQL trigger findings preserve the database text;
/// MediatR/EF wrappers and unexpected failures use a concise Arabic fallback.
/// </summary>
public static class UserErrorMessages
{
    public const string Generic =
        "حدث خطأ غير متوقع. يرجى المحاولة مرة أخرى أو التأكد من إدخال البيانات بشكل صحيح.";

    private static readonly object _lock = new();
    private const string LogFile = "error_log.txt";

    public static string From(Exception ex, string? context = null)
    {
        Log(ex, context);
        for (Exception? current = ex; current is not null; current = current.InnerException)
        {
            // One SQL error number maps to a fixed text. A SQL error with any other non-empty,
            // non-Arabic message ends the walk with the generic text, so deeper inner exceptions
            // are not inspected.
            if (current is SqlException sql)
            {
                if (sql.Number == 51406)
                    return "تقييم نقص هذه الصينية معلّق. راجع سجل نقص الصواني في المفقودات قبل البيع أو تعديل الصينية.";
                if (IsArabicUserMessage(sql.Message))
                    return sql.Message;
                if (!string.IsNullOrWhiteSpace(sql.Message))
                    return Generic;
            }

            // ApplicationSettingsException derives from InvalidOperationException, so its Arabic
            // messages pass through unchanged. The check uses the Unicode Arabic block U+0600 to
            // U+06FF.
            if (current is InvalidOperationException or ArgumentException or UnauthorizedAccessException
                && current.GetType().Namespace?.StartsWith("Microsoft.EntityFrameworkCore") != true
                && IsArabicUserMessage(current.Message))
            {
                return current.Message;
            }
        }

        return Generic;
    }

    public static void Log(Exception? ex, string? context = null)
    {
        if (ex is null) return;
        try
        {
            var message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context ?? "Error"}: {ex.GetType().Name}: {ex.Message}\nInner: {ex.InnerException?.Message}\nStack: {ex.StackTrace}\n";
            System.Console.WriteLine(message);
            // The lock serialises appends from concurrent threads. The empty catch means logging
            // can never throw into the caller.
            lock (_lock)
            {
                ApplicationDataPaths.AppendLog(LogFile, message, null);
            }
        }
        catch { }
    }

    private static bool IsArabicUserMessage(string? message) =>
        !string.IsNullOrWhiteSpace(message) && message.Any(c => c is >= '\u0600' and <= '\u06FF');
}
