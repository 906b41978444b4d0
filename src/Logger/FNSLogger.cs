using Nop.Services.Logging;

namespace MelveVo.Plugin.Marketplace.Bol.Logger;

/// <summary>
/// Writes the plugin's debug messages to the host log
/// </summary>
public class FNSLogger(ILogger logger)
{
    public Task LogMessageAsync(string message) => logger.InformationAsync($"{BolDefaults.SystemName}: {message}");
}
