using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the task to import Bol.com orders, then remove old personal data and log records
/// </summary>
public class ImportOrdersTask(BolManager bolManager) : IScheduleTask
{
    public async Task ExecuteAsync()
    {
        await bolManager.ImportOrdersAsync();
        await bolManager.DeletePersonalDataAsync();
        await bolManager.DeleteOldLogRecordsAsync();
    }
}

/// <summary>
/// Represents the task to send shipments to Bol.com
/// </summary>
public class SendShipmentsTask(BolManager bolManager) : IScheduleTask
{
    public Task ExecuteAsync() => bolManager.SendShipmentsAsync();
}

/// <summary>
/// Represents the task to upload offers to Bol.com
/// </summary>
public class UploadOffersTask(BolManager bolManager) : IScheduleTask
{
    public Task ExecuteAsync() => bolManager.UploadOffersAsync();
}

/// <summary>
/// Represents the task to synchronize stock and price with Bol.com
/// </summary>
public class SyncPriceStockTask(BolManager bolManager) : IScheduleTask
{
    public Task ExecuteAsync() => bolManager.SyncPriceStockAsync();
}
