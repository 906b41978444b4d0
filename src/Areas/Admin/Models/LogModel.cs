using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Represents a BOL transaction log model
/// </summary>
public partial record LogModel : BaseNopEntityModel
{
    #region Properties
    /// <summary>
    /// Gets or sets the BOL account name
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Account")]
    public string AccountName { get; set; }

    /// <summary>
    /// Gets or sets the name of store
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Store")]
    public string StoreName { get; set; }

    /// <summary>
    /// Gets or sets the log type identifier
    /// </summary>
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the type of log
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.LogType")]
    public string LogType { get; set; }

    /// <summary>
    /// Gets or sets the log level identifier
    /// </summary>
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the log level
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.LogLevel")]
    public string LogLevel { get; set; }

    /// <summary>
    /// Gets or sets the order identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.OrderId")]
    public int OrderId { get; set; }

    /// <summary>
    /// Gets or sets the custom order number
    /// </summary>
    public string CustomOrderNumber { get; set; }

    /// <summary>
    /// Gets or sets the product identifier
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.ProductId")]
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the name of the product
    /// </summary>
    public string ProductName { get; set; }

    /// <summary>
    /// Gets or sets the product SKU
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Sku")]
    public string Sku { get; set; }

    /// <summary>
    /// Gets or sets the log message
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Message")]
    public string Message { get; set; }

    /// <summary>
    /// Gets or sets the log details
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Details")]
    public string Details { get; set; }

    /// <summary>
    /// Gets or sets the date and time of instance creation
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }
    #endregion
}
