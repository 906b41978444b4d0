using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the plug-in log service
/// </summary>
public class BolLogService
{
    #region Fields

    protected readonly IRepository<BolLog> _logRepository;

    #endregion

    #region Ctor

    public BolLogService(IRepository<BolLog> logRepository)
    {
        _logRepository = logRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Cuts a text to the maximum length
    /// </summary>
    public static string Truncate(string value, int maxLength)
        => CommonHelper.EnsureMaximumLength(value, maxLength);

    /// <summary>
    /// Saves a log entry
    /// </summary>
    /// <param name="account">Account; null for entries about no account</param>
    public virtual async Task LogAsync(BolAccount account, BolLogType logType, BolLogLevel logLevel, string message,
        string details = null, int orderId = 0, int productId = 0, string bolOrderId = null, string ean = null)
    {
        await _logRepository.InsertAsync(new BolLog
        {
            AccountId = account?.Id ?? 0,
            StoreId = account?.StoreId ?? 0,
            LogType = logType,
            LogLevel = logLevel,
            Message = message,
            Details = Truncate(details, BolDefaults.MaxLoggedBodyLength),
            OrderId = orderId,
            ProductId = productId,
            BolOrderId = bolOrderId,
            Ean = ean,
            CreatedOnUtc = DateTime.UtcNow
        }, false);
    }

    /// <summary>
    /// Deletes the log entries created before the given date
    /// </summary>
    public virtual async Task DeleteOlderThanAsync(DateTime olderThanUtc)
        => await _logRepository.DeleteAsync(log => log.CreatedOnUtc < olderThanUtc);

    /// <summary>
    /// Counts the log entries of a product
    /// </summary>
    public virtual Task<int> CountByProductAsync(int productId)
        => Task.FromResult(_logRepository.Table.Count(log => log.ProductId == productId));

    #endregion
}
