using Nop.Core.Configuration;

namespace MelveVo.Plugin.Marketplace.Bol;

/// <summary>
/// Represents the plug-in settings
/// </summary>
public class BolMarketplaceSettings : ISettings
{
    /// <summary>
    /// Gets or sets a value indicating whether debug messages are written to the debug logger
    /// </summary>
    public bool showDebugInfo { get; set; }

    /// <summary>
    /// Gets or sets the number of days log entries are kept; 0 keeps them
    /// </summary>
    public int LogRetentionDays { get; set; } = 30;

    /// <summary>
    /// Gets or sets the number of upload attempts before an offer is abandoned
    /// </summary>
    public int MaxAttempts { get; set; } = 5;

    /// <summary>
    /// Gets or sets the number of offers uploaded per run
    /// </summary>
    public int OffersPerRun { get; set; } = 100;

    /// <summary>
    /// Gets or sets the number of days after which personal data of orders is removed
    /// </summary>
    public int PiiRetentionDays { get; set; } = 90;

    /// <summary>
    /// Gets or sets the number of price/stock updates per run
    /// </summary>
    public int PriceStockPerRun { get; set; } = 500;
}
