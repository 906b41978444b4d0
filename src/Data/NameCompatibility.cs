/*
 * Tells the data layer which table each of the five plug-in entities uses, taking the names from
 * SchemaMigration so mapping and migrations agree, and renames no columns.
 */
using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Marketplace.Bol.Data;

/// <summary>
/// Maps the plug-in entities to their table names
/// </summary>
public class NameCompatibility : INameCompatibility
{
    /// <summary>
    /// A new dictionary is built on every read.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(BolAccount), SchemaMigration.AccountTableName },
        { typeof(BolOffer), SchemaMigration.OfferTableName },
        { typeof(BolOrder), SchemaMigration.OrderTableName },
        { typeof(BolOrderItem), SchemaMigration.OrderItemTableName },
        { typeof(BolLog), SchemaMigration.LogTableName }
    };

    /// <summary>
    /// Empty: no column is renamed.
    /// </summary>
    public Dictionary<(Type, string), string> ColumnName => new();
}
