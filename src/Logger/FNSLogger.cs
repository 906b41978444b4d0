using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.Bol.Logger;

/// <summary>
/// Writes the plugin's debug messages to the host log
/// </summary>
public class FNSLogger
{
    #region Fields

    protected readonly ILogger _logger;

    #endregion

    #region Ctor

    public FNSLogger(ILogger logger)
    {
        _logger = logger;
    }

    #endregion

    #region Methods

    public virtual Task LogMessageAsync(string message) => _logger.InformationAsync($"{BolDefaults.SystemName}: {message}");

    #endregion
}
