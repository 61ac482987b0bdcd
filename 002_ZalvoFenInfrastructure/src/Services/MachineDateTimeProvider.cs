/*
 * Supplies the system clock's current UTC time through IDateTimeProvider.
 */
using System;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Infrastructure.Services;

public class MachineDateTimeProvider : IDateTimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
