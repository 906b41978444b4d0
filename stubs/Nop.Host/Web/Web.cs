// Stand-in for the shop host: admin MVC base models, attributes, view component base, widget zones and the admin product model
// (Nop.Web.Framework.*, Nop.Web.Areas.Admin.Models.Catalog).
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework.Models
{
    /// <summary>Base of admin models.</summary>
    public record BaseNopModel;

    /// <summary>Base of admin models of a stored entity.</summary>
    public record BaseNopEntityModel : BaseNopModel
    {
        public int Id { get; set; }
    }

    /// <summary>Base of admin search models.</summary>
    public record BaseSearchModel : BaseNopModel;

    /// <summary>Base of admin grid page models.</summary>
    public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel;
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name taken from a text resource key.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) : base(resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }
    }
}

namespace Nop.Web.Framework.Mvc
{
    /// <summary>Marks a model property whose bound value must not be trimmed.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class NoTrimAttribute : Attribute { }
}

namespace Nop.Web.Framework.Components
{
    /// <summary>Base of the host's view components.</summary>
    public abstract class NopViewComponent : ViewComponent { }
}

namespace Nop.Web.Framework.Infrastructure
{
    /// <summary>Admin widget zone names.</summary>
    public static class AdminWidgetZones
    {
        public const string ProductDetailsBlock = "admin_product_details_block";
    }
}

namespace Nop.Web.Areas.Admin.Models.Catalog
{
    /// <summary>The admin product page model (the widget reads its Id).</summary>
    public record ProductModel : BaseNopEntityModel;
}
