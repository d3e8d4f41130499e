/*
 * Creates four plugin tables from their mapped entity types, then adds lookup indexes on the order
 * sync, refund sync and log tables. Every table and index is created only when the schema check
 * finds it missing, so Up can run against a database that already holds some of them without
 * failing. Tables are created before indexes because each index is placed on a table that must
 * already exist. Down drops only the log and tax mapping tables, each only if it exists.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.XeroAccounting.Data;

/// <summary>
/// Base schema migration for MelveVo.XeroAccounting. Creates the core tables,
/// indexes, and unique constraints.
/// </summary>
[NopMigration("2026/10/14 18:00:00:0000000", "MelveVo.XeroAccounting base schema",
    MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    #region Constants

    /// <summary>
    /// Index names are fixed strings so the existence checks in Up find an index made by an earlier
    /// run under the same name.
    /// </summary>
    private const string IndexOrderSyncOrderId = "IX_ZENDATRA_XERO_OrderSync_OrderId";
    private const string IndexOrderSyncStoreStatus = "IX_ZENDATRA_XERO_OrderSync_StoreId_StatusId";
    private const string IndexOrderSyncStorePaymentStatus = "IX_ZENDATRA_XERO_OrderSync_StoreId_PaymentStatusId";
    private const string IndexOrderSyncInvoiceId = "IX_ZENDATRA_XERO_OrderSync_InvoiceId";
    private const string IndexOrderSyncInvoiceNumber = "IX_ZENDATRA_XERO_OrderSync_InvoiceNumber";

    private const string IndexRefundSyncOrderId = "IX_ZENDATRA_XERO_RefundSync_OrderId";
    private const string IndexRefundSyncStoreStatus = "IX_ZENDATRA_XERO_RefundSync_StoreId_StatusId";

    private const string IndexLogCreatedOn = "IX_ZENDATRA_XERO_Log_CreatedOnUtc";
    private const string IndexLogOrderId = "IX_ZENDATRA_XERO_Log_OrderId";

    #endregion

    #region Fields

    /// <summary>
    /// The name is resolved from the entity type through the data layer's name mapping, so the
    /// existence checks and deletes address the mapped table name rather than the class name.
    /// </summary>
    private static string OrderSyncTableName => NameCompatibilityManager.GetTableName(typeof(XeroOrderSync));

    private static string RefundSyncTableName => NameCompatibilityManager.GetTableName(typeof(XeroRefundSync));

    private static string LogTableName => NameCompatibilityManager.GetTableName(typeof(XeroLog));

    private static string TaxMappingTableName => NameCompatibilityManager.GetTableName(typeof(XeroTaxMapping));

    #endregion

    #region Methods

    /// <summary>
    /// Executes the migration
    /// </summary>
    public override void Up()
    {
        // Each table is created only when missing, so a partly built schema is completed rather
        // than causing a duplicate-table error.
        if (!Schema.Table(OrderSyncTableName).Exists())
            Create.TableFor<XeroOrderSync>();

        if (!Schema.Table(RefundSyncTableName).Exists())
            Create.TableFor<XeroRefundSync>();

        if (!Schema.Table(LogTableName).Exists())
            Create.TableFor<XeroLog>();

        if (!Schema.Table(TaxMappingTableName).Exists())
            Create.TableFor<XeroTaxMapping>();

        // Unique, so the database rejects a second order sync row with the same OrderId; creating
        // this index fails if duplicate OrderId values are already stored.
        if (!Schema.Table(OrderSyncTableName).Index(IndexOrderSyncOrderId).Exists())
            Create.Index(IndexOrderSyncOrderId).OnTable(OrderSyncTableName)
                .OnColumn(nameof(XeroOrderSync.OrderId)).Ascending()
                .WithOptions().Unique()
                .WithOptions().NonClustered();

        // StoreId is the leading column, so the index serves lookups by store alone or by store
        // and status together, but not by status alone.
        if (!Schema.Table(OrderSyncTableName).Index(IndexOrderSyncStoreStatus).Exists())
            Create.Index(IndexOrderSyncStoreStatus).OnTable(OrderSyncTableName)
                .OnColumn(nameof(XeroOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(XeroOrderSync.StatusId)).Ascending()
                .WithOptions().NonClustered();

        // Same layout as the store and status index, with StoreId leading and PaymentStatusId as
        // the second key.
        if (!Schema.Table(OrderSyncTableName).Index(IndexOrderSyncStorePaymentStatus).Exists())
            Create.Index(IndexOrderSyncStorePaymentStatus).OnTable(OrderSyncTableName)
                .OnColumn(nameof(XeroOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(XeroOrderSync.PaymentStatusId)).Ascending()
                .WithOptions().NonClustered();

        // Not unique, so several order sync rows may share one InvoiceId.
        if (!Schema.Table(OrderSyncTableName).Index(IndexOrderSyncInvoiceId).Exists())
            Create.Index(IndexOrderSyncInvoiceId).OnTable(OrderSyncTableName)
                .OnColumn(nameof(XeroOrderSync.InvoiceId)).Ascending()
                .WithOptions().NonClustered();

        if (!Schema.Table(OrderSyncTableName).Index(IndexOrderSyncInvoiceNumber).Exists())
            Create.Index(IndexOrderSyncInvoiceNumber).OnTable(OrderSyncTableName)
                .OnColumn(nameof(XeroOrderSync.InvoiceNumber)).Ascending()
                .WithOptions().NonClustered();

        // Unlike the order sync OrderId index this one is not unique, so one order may have
        // several refund sync rows.
        if (!Schema.Table(RefundSyncTableName).Index(IndexRefundSyncOrderId).Exists())
            Create.Index(IndexRefundSyncOrderId).OnTable(RefundSyncTableName)
                .OnColumn(nameof(XeroRefundSync.OrderId)).Ascending()
                .WithOptions().NonClustered();

        if (!Schema.Table(RefundSyncTableName).Index(IndexRefundSyncStoreStatus).Exists())
            Create.Index(IndexRefundSyncStoreStatus).OnTable(RefundSyncTableName)
                .OnColumn(nameof(XeroRefundSync.StoreId)).Ascending()
                .OnColumn(nameof(XeroRefundSync.StatusId)).Ascending()
                .WithOptions().NonClustered();

        // Descending order keeps the newest log entries first in index order, which suits lookups
        // sorted by most recent entry.
        if (!Schema.Table(LogTableName).Index(IndexLogCreatedOn).Exists())
            Create.Index(IndexLogCreatedOn).OnTable(LogTableName)
                .OnColumn(nameof(XeroLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();

        if (!Schema.Table(LogTableName).Index(IndexLogOrderId).Exists())
            Create.Index(IndexLogOrderId).OnTable(LogTableName)
                .OnColumn(nameof(XeroLog.OrderId)).Ascending()
                .WithOptions().NonClustered();
    }

    /// <summary>
    /// Collects the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        // Dropping a table also removes the indexes defined on it, so the log indexes need no
        // separate delete.
        if (Schema.Table(LogTableName).Exists())
            Delete.Table(LogTableName);

        if (Schema.Table(TaxMappingTableName).Exists())
            Delete.Table(TaxMappingTableName);
    }

    #endregion
}
