using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;

/// <summary>
/// Represents a BOL log list model
/// </summary>
public partial record LogListModel : BasePagedListModel<LogModel>
{
}
