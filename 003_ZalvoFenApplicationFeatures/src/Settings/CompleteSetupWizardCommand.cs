/*
 * Carries everything the setup wizard collects (store details, exchange and gold prices, opening
 * cash and gold balances, and optional categories, contacts, items, admin account and logo) as one
 * MediatR request answered with a bool.
 */
using System.Collections.Generic;
using MediatR;
using ZalvoFen.Domain.Entities;
using ZalvoFen.Domain.Enums;
using ZalvoFen.Application.Common.Interfaces;

namespace ZalvoFen.Application.Features.Settings;

/// <summary>
/// Credentials for the optional first administrator; the handler uses them only when Username is
/// not blank.
/// </summary>
public record SetupAdminUserInput(
    string FullName,
    string Username,
    string Password
);

public record CompleteSetupWizardCommand(
    string StoreName,
    string StoreAddress,
    string TaxNumber,
    string ContactPhone,
    decimal UsdToIqdRate,
    decimal ManualGoldPrice24K,
    decimal ManualGoldPrice22K,
    decimal ManualGoldPrice21K,
    decimal ManualGoldPrice18K,
    decimal InitialCashInDrawer,
    decimal InitialCashInDrawerUSD,
    decimal InitialCashInBank,
    decimal InitialCashInBankUSD,
    decimal InitialGoldInVaultWeight,
    int InitialGoldInVaultPieces,
    List<SetupCategoryInput>? Categories = null,
    List<SetupContactWithDebtInput>? Contacts = null,
    List<SetupItemInput>? InitialItems = null,
    SetupAdminUserInput? AdminUser = null,
    string? StoreLogoBase64 = null
) : IRequest<bool>;
