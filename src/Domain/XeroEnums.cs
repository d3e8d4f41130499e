/*
 * Defines the option and status sets used by the plugin's settings, sync rows and log. Every
 * member has an explicit number because entities store the int and not the name: XeroLog.LogTypeId
 * and XeroOrderSync.StatusId, among others, cast back and forth. Renumbering or reordering members
 * would therefore change the meaning of rows already saved. Where no "Enums.{type}.{value}"
 * resource exists, ToDescriptionLocalized shows a member by splitting its name, so OrderPlaced
 * reads "Order Placed".
 */
namespace MelveVo.Plugin.Misc.XeroAccounting.Domain;

public enum XeroConnectionType
{
    WebApp = 0,
    CustomConnection = 1
}

public enum ExportTrigger
{
    Off = 0,
    OrderPlaced = 1,
    OrderPaid = 2,
    OnSchedule = 3
}

public enum XeroInvoiceStatus
{
    Draft = 0,
    Submitted = 1,
    Authorised = 2
}

public enum InvoiceNumberMode
{
    OrderNumber = 0,
    XeroNumbering = 1
}

public enum InvoiceDateSource
{
    OrderCreated = 0,
    OrderPaid = 1
}

public enum LineAmountMode
{
    Exclusive = 0,
    Inclusive = 1
}

public enum ContactMode
{
    PerCustomer = 0,
    SingleContact = 1
}

public enum ItemSyncMode
{
    Never = 0,
    MatchExisting = 1,
    CreateIfMissing = 2
}

public enum ProductKey
{
    Sku = 0,
    Gtin = 1,
    ManufacturerPartNumber = 2,
    Id = 3
}

public enum IntegrationLogMode
{
    All = 0,
    ErrorsOnly = 1,
    Off = 2
}

/// <summary>
/// XeroOrderSync.Status casts StatusId without a range check. A stored 7 reads back as
/// (XeroSyncStatus)7, an unnamed value that matches none of these members.
/// </summary>
public enum XeroSyncStatus
{
    Pending = 0,
    Uploaded = 1,
    Failed = 2,
    Abandoned = 3,
    Skipped = 4,
    Voided = 5
}

public enum XeroPaymentStatus
{
    Pending = 0,
    Created = 1,
    Failed = 2,
    Abandoned = 3,
    Skipped = 4
}

public enum XeroRefundType
{
    Refund = 0,
    Full = 1,
    Void = 2
}

public enum XeroRefundStatus
{
    Pending = 0,
    Created = 1,
    Failed = 2,
    Abandoned = 3,
    Skipped = 4
}

public enum UploadSource
{
    Scheduled = 0,
    Event = 1,
    Manual = 2,
    Bulk = 3
}

public enum XeroLogType
{
    OrderUpload = 0,
    Export = 1,
    Invoice = 2,
    Contact = 3,
    Item = 4,
    Tax = 5,
    Payment = 6,
    CreditNote = 7,
    Stock = 8,
    Connection = 9,
    System = 10
}

public enum XeroLogLevel
{
    Information = 0,
    Success = 1,
    Warning = 2,
    Error = 3
}
