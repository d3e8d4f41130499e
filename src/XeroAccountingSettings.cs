/*
 * Holds the plugin's configuration as a flat set of auto-properties with no logic of their own.
 * nopCommerce persists ISettings classes through its settings service, so each property is read
 * and written as one stored setting. The groups cover the Xero connection, how orders become
 * invoices, numbering, dates, line and currency handling, contacts, account codes and tax types,
 * payments, refunds, cancellations, stock and price downloads, logging and subscription data.
 * Nothing here validates or defaults a value, so consumers see exactly what was saved.
 */
using System;
using Nop.Core.Configuration;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;

namespace MelveVo.Plugin.Misc.XeroAccounting;

/// <summary>
/// A fresh instance gets only language defaults: strings null, numbers zero, booleans false, enums
/// their zero member and the date DateTime.MinValue.
/// </summary>
public class XeroAccountingSettings : ISettings
{
    public bool Enabled { get; set; }

    // ── Xero connection ───────────────────────────────────────────────────────

    public XeroConnectionType ConnectionType { get; set; }

    /// <summary>
    /// ClientId and ClientSecret are independent strings, and nothing here checks that both are set
    /// together or that either is non-empty.
    /// </summary>
    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public bool UseLegacyScopes { get; set; }

    /// <summary>
    /// TenantId and TenantName are stored separately, so nothing in this class keeps the name
    /// matching the identifier.
    /// </summary>
    public string TenantId { get; set; }

    public string TenantName { get; set; }

    public string OrganisationShortCode { get; set; }

    public string OrganisationCurrency { get; set; }

    // ── Orders → Xero invoices ────────────────────────────────────────────────

    public ExportTrigger ExportTrigger { get; set; }

    /// <summary>
    /// A fresh instance holds DateTime.MinValue here, and the Utc suffix is only a naming rule
    /// because the type enforces no DateTimeKind.
    /// </summary>
    public DateTime ExportFromDateUtc { get; set; }

    public XeroInvoiceStatus InvoiceStatus { get; set; }

    // ── Numbering & references ────────────────────────────────────────────────

    public InvoiceNumberMode InvoiceNumberMode { get; set; }

    public string InvoiceNumberPrefix { get; set; }

    public string InvoiceReferenceTemplate { get; set; }

    // ── Dates & terms ─────────────────────────────────────────────────────────

    public InvoiceDateSource InvoiceDateSource { get; set; }

    /// <summary>
    /// Plain int with no range check, so zero or negative values are kept as stored.
    /// </summary>
    public int DueDays { get; set; }

    // ── Lines & currency ──────────────────────────────────────────────────────

    public LineAmountMode LineAmountMode { get; set; }

    public bool SendTaxAmounts { get; set; }

    public bool UseOrderCurrency { get; set; }

    // ── Approval / branding ───────────────────────────────────────────────────

    public string BrandingThemeId { get; set; }

    public bool SendInvoiceEmail { get; set; }

    // ── Tracking ──────────────────────────────────────────────────────────────

    public string TrackingCategoryName { get; set; }

    public string TrackingOptionName { get; set; }

    // ── Retry policy ──────────────────────────────────────────────────────────

    public int MaxUploadAttempts { get; set; }

    // ── Contact ───────────────────────────────────────────────────────────────

    public ContactMode ContactMode { get; set; }

    public string SingleContactName { get; set; }

    public bool UseCompanyAsContactName { get; set; }

    // ── Items & account codes ─────────────────────────────────────────────────

    public ItemSyncMode ItemSyncMode { get; set; }

    public ProductKey ProductKey { get; set; }

    /// <summary>
    /// Each account code is a free string, and null or empty values are not rejected in this class.
    /// </summary>
    public string SalesAccountCode { get; set; }

    public string ShippingAccountCode { get; set; }

    public string PaymentFeeAccountCode { get; set; }

    public string DiscountAccountCode { get; set; }

    public string GiftCardAccountCode { get; set; }

    public string RoundingAccountCode { get; set; }

    public string RefundAccountCode { get; set; }

    // ── Tax types ─────────────────────────────────────────────────────────────

    public string DefaultTaxType { get; set; }

    /// <summary>
    /// Like the other tax types, this is an unchecked string that may be null on a fresh instance.
    /// </summary>
    public string ShippingTaxType { get; set; }

    public string ZeroTaxType { get; set; }

    // ── Payments ──────────────────────────────────────────────────────────────

    public bool CreatePayments { get; set; }

    public string DefaultPaymentAccountCode { get; set; }

    // ── Refunds ───────────────────────────────────────────────────────────────

    public bool SyncRefunds { get; set; }

    // ── Cancellations ─────────────────────────────────────────────────────────

    public bool VoidCancelledOrders { get; set; }

    // ── Stock & Price sync ────────────────────────────────────────────────────

    public bool DownloadStock { get; set; }

    public bool DownloadPrices { get; set; }

    // ── Logging ───────────────────────────────────────────────────────────────

    public IntegrationLogMode LogMode { get; set; }

    /// <summary>
    /// Plain int with no range check, so zero or negative values pass through unchanged.
    /// </summary>
    public int LogRetentionDays { get; set; }

    // ── Subscription ──────────────────────────────────────────────────────────

    public bool showDebugInfo { get; set; }

    /// <summary>
    /// SerialNumber is kept as a plain string alongside Version, and neither is checked here.
    /// </summary>
    public string SerialNumber { get; set; }

    public int Version { get; set; }
}
