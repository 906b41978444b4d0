/*
 * Holds the editable settings of one marketplace seller account as an MVC form model. Plain
 * properties carry the values the admin form binds, and each id or code that is picked from a
 * drop-down sits next to an Available list of SelectListItem entries holding its choices. Labels
 * come from locale resource keys through NopResourceDisplayName, so changing a key here also needs
 * a matching resource string. The record holds no logic: unbound ints stay 0, bools false and
 * strings null, and each Available list starts empty until something fills it.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models
{
    /// <summary>
    /// Being a record gives value-based equality over all these properties, with the lists compared
    /// by reference. BaseNopEntityModel adds the Id of the stored account.
    /// </summary>
    public record AccountModel : BaseNopEntityModel
    {
        #region Properties

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.Name")]
        public string Name { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.Active")]
        public bool Active { get; set; }

        /// <summary>
        /// Holds the Value of the chosen AvailableStores item, converted by model binding from its
        /// string form to an int.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.StoreId")]
        public int StoreId { get; set; }

        /// <summary>
        /// Starts as an empty list so a view can loop over it without a null check, and the same
        /// holds for every Available list below.
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.DisplayOrder")]
        public int DisplayOrder { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.ClientId")]
        public string ClientId { get; set; }

        /// <summary>
        /// NoTrim stops the nopCommerce binder from trimming spaces off the secret, and
        /// DataType.Password has the editor render a masked password input.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.ClientSecret")]
        [NoTrim, DataType(DataType.Password)]
        public string ClientSecret { get; set; }

        /// <summary>
        /// Has no display name and is set apart from ClientSecret, so whether a secret is present
        /// does not depend on the ClientSecret text.
        /// </summary>
        public bool HasClientSecret { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.UseDemo")]
        public bool UseDemo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.RetailerId")]
        public string RetailerId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.RetailerName")]
        public string RetailerName { get; set; }

        /// <summary>
        /// A numeric id picked from AvailableOfferModes. ProductKeyId and UnknownProductBehaviourId
        /// follow the same int pattern, while DeliverySchedule and CancellationReasonCode bind
        /// string values from their lists.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.OfferMode")]
        public int OfferModeId { get; set; }

        public IList<SelectListItem> AvailableOfferModes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.ProductKey")]
        public int ProductKeyId { get; set; }

        public IList<SelectListItem> AvailableProductKeys { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.ReferencePrefix")]
        public string ReferencePrefix { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.SellInNetherlands")]
        public bool SellInNetherlands { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.SellInBelgium")]
        public bool SellInBelgium { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.EconomicOperatorId")]
        public string EconomicOperatorId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.DeliverySchedule")]
        public string DeliverySchedule { get; set; }

        public IList<SelectListItem> AvailableDeliverySchedules { get; set; } = new List<SelectListItem>();

        /// <summary>
        /// Both day counts are plain ints with no range attribute here, so any posted int,
        /// including a negative one, binds as it is.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.MinimumDaysToCustomer")]
        public int MinimumDaysToCustomer { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.MaximumDaysToCustomer")]
        public int MaximumDaysToCustomer { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.UltimateOrderTime")]
        public string UltimateOrderTime { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.DeliveryProfileId")]
        public string DeliveryProfileId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.SendProductTitle")]
        public bool SendProductTitle { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.UploadPrices")]
        public bool UploadPrices { get; set; }

        /// <summary>
        /// A decimal, so fractional percentages keep their exact digits without binary rounding.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.PriceMarkupPercent")]
        public decimal PriceMarkupPercent { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.UploadStock")]
        public bool UploadStock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.StockReserve")]
        public int StockReserve { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.MaxStock")]
        public int MaxStock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.DefaultStock")]
        public int DefaultStock { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.StockManagedByRetailer")]
        public bool StockManagedByRetailer { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.ImportOrders")]
        public bool ImportOrders { get; set; }

        /// <summary>
        /// UIHint selects the DateTimeNullable editor template. Because the type is nullable, an
        /// empty field binds as null instead of a date.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.ImportOrdersFrom"), UIHint("DateTimeNullable")]
        public DateTime? ImportOrdersFrom { get; set; }

        /// <summary>
        /// Nullable, so a missing value stays null rather than becoming DateTime.MinValue.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.LastOrdersSync")]
        public DateTime? LastOrdersSync { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.ImportFbbOrders")]
        public bool ImportFbbOrders { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.UseOneCustomerForAllOrders")]
        public bool UseOneCustomerForAllOrders { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.VirtualCustomerEmail")]
        public string VirtualCustomerEmail { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.UnknownProductBehaviour")]
        public int UnknownProductBehaviourId { get; set; }

        public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.AcceptCancellationRequests")]
        public bool AcceptCancellationRequests { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.CancelOnBol")]
        public bool CancelOnBol { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.CancellationReasonCode")]
        public string CancellationReasonCode { get; set; }

        public IList<SelectListItem> AvailableCancellationReasonCodes { get; set; } = new List<SelectListItem>();

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.UploadShipments")]
        public bool UploadShipments { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.DefaultTransporterCode")]
        public string DefaultTransporterCode { get; set; }

        /// <summary>
        /// One string holds the whole mapping. Nothing here splits or checks it, so its format is
        /// set by whatever code reads it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Bol.Account.Fields.TransporterMapping")]
        public string TransporterMapping { get; set; }
        /// <summary>
        /// These three strings have no display name or drop-down list. StoreName and OfferMode are
        /// separate from the StoreId and OfferModeId values the form binds, so setting one does not
        /// change the other.
        /// </summary>
        public string StoreName { get; set; }
        public string OfferMode { get; set; }
        public string OfferCounts { get; set; }
        #endregion
    }
}
