/*
 * Log entry row of the plug-in, tied to an account, store, order, product, bol.com order id or
 * EAN. Its type and level are stored as int columns with enum wrappers.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Bol.Domain;

/// <summary>
/// Represents a log entry of the bol.com plug-in
/// </summary>
public partial class BolLog : BaseEntity
{
    #region Properties

    public int AccountId { get; set; }

    public int StoreId { get; set; }

    public int LogTypeId { get; set; }

    public int LogLevelId { get; set; }

    public string Message { get; set; }

    public string Details { get; set; }

    public int OrderId { get; set; }

    public int ProductId { get; set; }

    public string BolOrderId { get; set; }

    public string Ean { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    #endregion

    #region Enum wrappers

    /// <summary>
    /// Unchecked cast: an id of 0 is not a named BolLogType.
    /// </summary>
    public BolLogType LogType
    {
        get => (BolLogType)LogTypeId;
        set => LogTypeId = (int)value;
    }

    /// <summary>
    /// Unchecked cast: an id of 0 is not a named BolLogLevel.
    /// </summary>
    public BolLogLevel LogLevel
    {
        get => (BolLogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }

    #endregion
}
