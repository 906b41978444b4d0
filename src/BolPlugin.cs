/*
 * Plug-in entry point that ties installation to the host. Install saves default plug-in settings,
 * then inserts each of the four schedule tasks from BolDefaults unless a task with the same type
 * already exists, and finally calls the base install. Uninstall deletes the settings and any of
 * those tasks that are found. As a widget plug-in it offers one admin zone, the product details
 * block, and always answers with the product panel view component.
 */
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Components;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Bol;

/// <summary>
/// Represents the Bol.com marketplace plugin
/// </summary>
public class BolPlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public BolPlugin(IScheduleTaskService scheduleTaskService,
        ISettingService settingService)
    {
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Each tuple's Type is the key used to find the task row and, in NopStartup, to resolve the
    /// keyed IScheduleTask. A new array is built on every access.
    /// </summary>
    protected static IEnumerable<(string Name, string Type, int Seconds)> Tasks =>
    [
        BolDefaults.ImportOrdersTask,
        BolDefaults.SendShipmentsTask,
        BolDefaults.UploadOffersTask,
        BolDefaults.SyncPriceStockTask
    ];

    #endregion

    #region Methods

    public bool HideInWidgetList => false;

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // The single zone in which the panel is shown.
        return Task.FromResult<IList<string>>(new List<string> { AdminWidgetZones.ProductDetailsBlock });
    }

    public Type GetWidgetViewComponent(string widgetZone)
    {
        // The zone argument is ignored, so every zone gets the product panel.
        return typeof(BolProductPanelViewComponent);
    }

    /// <summary>
    /// Install the plugin: default settings and the schedule tasks
    /// </summary>
    public override async Task InstallAsync()
    {
        // A fresh instance carries the property defaults (30, 5, 100, 90 and 500, with debug info
        // off), so saving it replaces any stored values.
        await _settingService.SaveSettingAsync(new BolMarketplaceSettings());

        foreach (var (name, type, seconds) in Tasks)
        {
            // Skipping existing types keeps a repeated install from adding duplicate task rows.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) != null)
                continue;

            // LastStartUtc is left unset, so the example host's loop treats the task as due on its
            // first pass.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = name,
                Type = type,
                Seconds = seconds,
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow
            });
        }

        // The base install runs only after the settings and tasks are in place.
        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin: settings and schedule tasks
    /// </summary>
    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<BolMarketplaceSettings>();

        foreach (var (_, type, _) in Tasks)
        {
            // Only tasks that exist are deleted, so uninstalling twice does not fail.
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is { } task)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        await base.UninstallAsync();
    }

    #endregion
}
