/*
 * Creates the plugin state table from its mapped entity type and adds a unique index over Name and
 * StoreId, each only when the schema check finds it missing, so repeated runs skip objects that
 * already exist. Down drops the table if it exists.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using Nop.Data;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.XeroAccounting.Data;

/// <summary>
/// Creates the XeroAccountingState table used to store plugin-wide state.
/// </summary>
[NopMigration("2026/11/12 20:28:31:5273649", "MelveVo.XeroAccounting state table",
    MigrationProcessType.NoMatter)]
public class StateSchemaMigration : Migration
{
    #region Constants

    private const string IndexStateNameStore = "IX_ZENDATRA_XERO_State_Name_StoreId";

    #endregion

    #region Fields

    private static string StateTableName => NameCompatibilityManager.GetTableName(typeof(XeroAccountingState));

    #endregion

    #region Methods

    /// <summary>
    /// Executes the migration
    /// </summary>
    public override void Up()
    {
        // Skipping an existing table lets Up run again without a duplicate-table error.
        if (!Schema.Table(StateTableName).Exists())
            Create.TableFor<XeroAccountingState>();

        // Unique over the pair, so a Name can appear once per StoreId: rows (Name "x", StoreId 1)
        // and ("x", 2) can both exist, but a second ("x", 1) is rejected.
        if (!Schema.Table(StateTableName).Index(IndexStateNameStore).Exists())
            Create.Index(IndexStateNameStore).OnTable(StateTableName)
                .OnColumn(nameof(XeroAccountingState.Name)).Ascending()
                .OnColumn(nameof(XeroAccountingState.StoreId)).Ascending()
                .WithOptions().Unique()
                .WithOptions().NonClustered();
    }

    /// <summary>
    /// Collects the DOWN migration expressions
    /// </summary>
    public override void Down()
    {
        // Dropping the table also removes the unique index on it.
        if (Schema.Table(StateTableName).Exists())
            Delete.Table(StateTableName);
    }

    #endregion
}
