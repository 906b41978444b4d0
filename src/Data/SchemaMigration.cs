/*
 * Creates the plugin's five tables and their indexes on installation, and drops the tables again
 * in Down. Up checks each table and each index for existence before creating it, so a run against
 * a database that already holds part of the schema adds only what is lacking. Every index except
 * the log's date index goes through EnsureIndex, which builds non-clustered indexes with ascending
 * columns in the order passed. Down walks a fixed list of table names and deletes each table that
 * still has an Id column.
 */
using FluentMigrator;
using Nop.Data.Extensions;
using Nop.Data.Migrations;
using System;
using MelveVo.Plugin.Marketplace.Bol.Domain;

namespace MelveVo.Plugin.Marketplace.Bol.Data;

/// <summary>
/// Base schema for the BOL.com marketplace plugin.
/// </summary>
[NopMigration("2026/10/11 20:45:00:0000000", "MelveVo.BolMarketplace base schema",
    MigrationProcessType.Installation)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Up and Down look tables up by these names, while Create.TableFor picks the table to create
    /// from the entity type, so both must name the same table for the existence checks to skip
    /// creation.
    /// </summary>
    public const string AccountTableName = "ZENDATRA_BolMarketplace_Account";
    public const string OfferTableName = "ZENDATRA_BolMarketplace_Offer";
    public const string OrderTableName = "ZENDATRA_BolMarketplace_Order";
    public const string OrderItemTableName = "ZENDATRA_BolMarketplace_OrderItem";
    public const string LogTableName = "ZENDATRA_BolMarketplace_Log";

    /// <summary>
    /// Index names are fixed so that EnsureIndex can find an index by name and skip it on a later
    /// run.
    /// </summary>
    private const string IX_Offer_AccountId_Ean = "IX_ZENDATRA_BolMarketplace_Offer_AccountId_Ean";
    private const string IX_Offer_AccountId_Reference = "IX_ZENDATRA_BolMarketplace_Offer_AccountId_Reference";
    private const string IX_Offer_AccountId_StatusId = "IX_ZENDATRA_BolMarketplace_Offer_AccountId_StatusId";
    private const string IX_Offer_ProductId = "IX_ZENDATRA_BolMarketplace_Offer_ProductId";
    private const string IX_Offer_OfferId = "IX_ZENDATRA_BolMarketplace_Offer_OfferId";
    private const string IX_Order_BolOrderId = "IX_ZENDATRA_BolMarketplace_Order_BolOrderId";
    private const string IX_Order_OrderId = "IX_ZENDATRA_BolMarketplace_Order_OrderId";
    private const string IX_Order_AccountId_ShipmentStatusId = "IX_ZENDATRA_BolMarketplace_Order_AccountId_ShipmentStatusId";
    private const string IX_OrderItem_BolOrderId = "IX_ZENDATRA_BolMarketplace_OrderItem_BolOrderId";
    private const string IX_OrderItem_OrderItemId = "IX_ZENDATRA_BolMarketplace_OrderItem_OrderItemId";
    private const string IX_Log_CreatedOnUtc = "IX_ZENDATRA_BolMarketplace_Log_CreatedOnUtc";
    private const string IX_Log_OrderId = "IX_ZENDATRA_BolMarketplace_Log_OrderId";
    private const string IX_Log_ProductId = "IX_ZENDATRA_BolMarketplace_Log_ProductId";

    /// <summary>
    /// Returns without change when an index of that name already exists on the table, whatever its
    /// columns. Otherwise it creates the index with each column ascending in the order given, so
    /// the first column leads a composite key. Unique is added only when unique is true, and both
    /// cases are non-clustered.
    /// </summary>
    private void EnsureIndex(string tableName, string indexName, bool unique, params string[] columnNames)
    {
        if (Schema.Table(tableName).Index(indexName).Exists())
            return;
        var indexBuilder = Create.Index(indexName).OnTable(tableName);
        foreach (var columnName in columnNames)
            indexBuilder.OnColumn(columnName).Ascending();
        if (unique)
            indexBuilder.WithOptions().Unique().WithOptions().NonClustered();
        else
            indexBuilder.WithOptions().NonClustered();
    }

    /// <summary>
    /// Collect the Up migration expression.
    /// </summary>
    public override void Up()
    {
        // A table counts as present when its Id column exists; only then is its creation skipped.
        if (!Schema.Table(AccountTableName).Column(nameof(BolAccount.Id)).Exists())
            Create.TableFor<BolAccount>(); //Data domain objects will automatically be created in the db

        if (!Schema.Table(OfferTableName).Column(nameof(BolOffer.Id)).Exists())
            Create.TableFor<BolOffer>(); //Data domain objects will automatically be created in the db

        if (!Schema.Table(OrderTableName).Column(nameof(BolOrder.Id)).Exists())
            Create.TableFor<BolOrder>(); //Data domain objects will automatically be created in the db

        if (!Schema.Table(OrderItemTableName).Column(nameof(BolOrderItem.Id)).Exists())
            Create.TableFor<BolOrderItem>(); //Data domain objects will automatically be created in the db

        if (!Schema.Table(LogTableName).Column(nameof(BolLog.Id)).Exists())
            Create.TableFor<BolLog>(); //Data domain objects will automatically be created in the db

		// Unique composite keys: within one account, an Ean or a Reference can belong to only one
		// offer row, while the same Ean may repeat under different accounts.
		EnsureIndex(OfferTableName, IX_Offer_AccountId_Ean, true, nameof(BolOffer.AccountId), nameof(BolOffer.Ean));
		EnsureIndex(OfferTableName, IX_Offer_AccountId_Reference, true, nameof(BolOffer.AccountId), nameof(BolOffer.Reference));
		EnsureIndex(OfferTableName, IX_Offer_AccountId_StatusId, false, nameof(BolOffer.AccountId), nameof(BolOffer.StatusId));
		EnsureIndex(OfferTableName, IX_Offer_ProductId, false, nameof(BolOffer.ProductId));
		EnsureIndex(OfferTableName, IX_Offer_OfferId, false, nameof(BolOffer.OfferId));

		// BolOrderId is unique in the order table but not in the order item table, where several
		// items can share one order.
		EnsureIndex(OrderTableName, IX_Order_BolOrderId, true, nameof(BolOrder.BolOrderId));
		EnsureIndex(OrderTableName, IX_Order_OrderId, false, nameof(BolOrder.OrderId));
		EnsureIndex(OrderTableName, IX_Order_AccountId_ShipmentStatusId, false, nameof(BolOrder.AccountId), nameof(BolOrder.ShipmentStatusId));

		EnsureIndex(OrderItemTableName, IX_OrderItem_BolOrderId, false, nameof(BolOrderItem.BolOrderId));
		EnsureIndex(OrderItemTableName, IX_OrderItem_OrderItemId, false, nameof(BolOrderItem.OrderItemId));

		// Built inline rather than through EnsureIndex, because that helper only makes ascending
		// indexes and this one sorts CreatedOnUtc descending.
		if (!Schema.Table(LogTableName).Index(IX_Log_CreatedOnUtc).Exists())
		{
			Create.Index(IX_Log_CreatedOnUtc).OnTable(LogTableName).OnColumn(nameof(BolLog.CreatedOnUtc)).Descending()
				.WithOptions().NonClustered();
		}

		EnsureIndex(LogTableName, IX_Log_OrderId, false, nameof(BolLog.OrderId));
		EnsureIndex(LogTableName, IX_Log_ProductId, false, nameof(BolLog.ProductId));
	}

    /// <summary>
    /// Collects the Down migration expression.
    /// </summary>
    public override void Down()
    {
        // Tables are dropped in this listed order, with the account table last.
        var tableNames = new[]
        {
            LogTableName,
            OrderItemTableName,
            OfferTableName,
            OrderTableName,
            AccountTableName
        };

        foreach (var tableName in tableNames)
        {
            // nameof(BolAccount.Id) yields "Id", the same column name Up checks on every table, so
            // this probe works for all five; tables that are already gone are skipped.
            if (Schema.Table(tableName).Column(nameof(BolAccount.Id)).Exists())
                Delete.Table(tableName); //Data domain objects will automatically be deleted
        }
    }
}
