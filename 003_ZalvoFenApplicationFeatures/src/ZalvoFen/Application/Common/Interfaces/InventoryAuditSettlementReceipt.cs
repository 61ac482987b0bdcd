/*
 * An immutable receipt that pairs a settlement id with its journal entry id and an IQD amount.
 */
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Domain.Repositories;
using MediatR;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace ZalvoFen.Application.Common.Interfaces;

public sealed record InventoryAuditSettlementReceipt(Guid SettlementId, Guid JournalEntryId, decimal AmountIQD);
