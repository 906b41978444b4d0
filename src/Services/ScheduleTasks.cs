using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the task to import Bol.com orders, then remove old personal data and log records
/// </summary>
public class ImportOrdersTask : IScheduleTask
{
    protected readonly BolManager _bolManager;

    public ImportOrdersTask(BolManager bolManager)
    {
        _bolManager = bolManager;
    }

    public async Task ExecuteAsync()
    {
        await _bolManager.ImportOrdersAsync();
        await _bolManager.DeletePersonalDataAsync();
        await _bolManager.DeleteOldLogRecordsAsync();
    }
}

/// <summary>
/// Represents the task to send shipments to Bol.com
/// </summary>
public class SendShipmentsTask : IScheduleTask
{
    protected readonly BolManager _bolManager;

    public SendShipmentsTask(BolManager bolManager)
    {
        _bolManager = bolManager;
    }

    public Task ExecuteAsync() => _bolManager.SendShipmentsAsync();
}

/// <summary>
/// Represents the task to upload offers to Bol.com
/// </summary>
public class UploadOffersTask : IScheduleTask
{
    protected readonly BolManager _bolManager;

    public UploadOffersTask(BolManager bolManager)
    {
        _bolManager = bolManager;
    }

    public Task ExecuteAsync() => _bolManager.UploadOffersAsync();
}

/// <summary>
/// Represents the task to synchronize stock and price with Bol.com
/// </summary>
public class SyncPriceStockTask : IScheduleTask
{
    protected readonly BolManager _bolManager;

    public SyncPriceStockTask(BolManager bolManager)
    {
        _bolManager = bolManager;
    }

    public Task ExecuteAsync() => _bolManager.SyncPriceStockAsync();
}
