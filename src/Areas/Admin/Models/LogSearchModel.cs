using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Represents a BOL log search model
/// </summary>
public partial record LogSearchModel : BaseSearchModel
{
    #region Ctor

    public LogSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableLogTypes = new List<SelectListItem>();
        AvailableLogLevels = new List<SelectListItem>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the created date from filter value
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }

    /// <summary>
    /// Gets or sets the created date to filter value
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }

    /// <summary>
    /// Gets or sets the account identifier filter value
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.Account")]
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the available accounts
    /// </summary>
    public IList<SelectListItem> AvailableAccounts { get; set; }

    /// <summary>
    /// Gets or sets the log type identifier filter value
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.LogType")]
    public int LogTypeId { get; set; }

    /// <summary>
    /// Gets or sets the available log types
    /// </summary>
    public IList<SelectListItem> AvailableLogTypes { get; set; }

    /// <summary>
    /// Gets or sets the log level identifier filter value
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }

    /// <summary>
    /// Gets or sets the available log levels
    /// </summary>
    public IList<SelectListItem> AvailableLogLevels { get; set; }

    /// <summary>
    /// Gets or sets the order identifier filter value
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// Gets or sets the product identifier filter value
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.ProductId")]
    [UIHint("Int32Nullable")]
    public int? ProductId { get; set; }

    /// <summary>
    /// Gets or sets the keywords to search for
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Log.Search.SearchText")]
    public string SearchText { get; set; }
    #endregion
}
