/*
 * Validates the Bol account settings form through FluentValidation rules built in the constructor,
 * grouped into authentication, price, stock, orders and shipments. Each failure message is a
 * localization resource requested when the validator is constructed. Some rules run only under
 * conditions on other fields. The virtual customer email must be present and well formed when
 * ImportOrders is set, and is otherwise checked only if something was typed. A default transporter
 * code is required only when UploadShipments is set.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Models;
using Nop.Services.Localization;
using Nop.Web.Framework.Validators;

namespace MelveVo.Plugin.Marketplace.Bol.Areas.Admin.Validators;

/// <summary>
/// Represents account validator
/// </summary>
public class AccountValidator : BaseNopValidator<AccountModel>
{
    /// <summary>
    /// The localization service is used only here, to look up the message text attached to each
    /// rule.
    /// </summary>
    public AccountValidator(ILocalizationService localizationService)
    {
        // The name fails when it is null, empty or whitespace.
        RuleFor(model => model.Name).NotEmpty().WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.Name.Required"));
        // A StoreId of zero fails, so a store has to be chosen explicitly.
        RuleFor(model => model.StoreId).GreaterThan(0).WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.Store.Required"));
        
        //authentication
        RuleFor(model => model.ClientId).NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.ClientId.Required"));
        // The secret is demanded only while HasClientSecret is false, so a blank secret passes
        // once HasClientSecret is true.
        RuleFor(model => model.ClientSecret).NotEmpty()
            .When(model => !model.HasClientSecret)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.ClientSecret.Required"));
        
        //price
        RuleFor(model => model.ReferencePrefix).MaximumLength(50)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.ReferencePrefix.MaxLength"));
        // Empty values pass this rule, because only the length is limited.
        RuleFor(model => model.EconomicOperatorId).MaximumLength(100)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.EconomicOperatorId.MaxLength"));
        // The value has to be one of the entries in BolDefaults.DeliverySchedules, so any text
        // outside that set is rejected.
        RuleFor(model => model.DeliverySchedule).Must(schedule => BolDefaults.DeliverySchedules.Contains(schedule))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.DeliverySchedule.Invalid"));
        // Both bounds are inclusive, so 0 and 30 are accepted.
        RuleFor(model => model.MinimumDaysToCustomer).InclusiveBetween(0, 30).WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.DaysToCustomer.InvalidRange"));
        // Both checks on the maximum run, and they share one message. For example, a minimum of 5
        // and a maximum of 3 fails only the ordering check. A maximum of 31 with a minimum of 40
        // fails both checks.
        RuleFor(model => model.MaximumDaysToCustomer).InclusiveBetween(0, 30)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.DaysToCustomer.InvalidRange"))
            .GreaterThanOrEqualTo(model => model.MinimumDaysToCustomer)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.DaysToCustomer.InvalidRange"));
        // Only the shape of two digits, a colon and two digits is tested, so 09:30 passes and 9:30
        // fails. A blank or whitespace value skips the rule entirely.
        RuleFor(model => model.UltimateOrderTime).Matches(@"^\d{2}:\d{2}$").When(model => !string.IsNullOrWhiteSpace(model.UltimateOrderTime))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.UltimateOrderTime.InvalidFormat"));
        // Like the other length limits, this rule lets an empty value through.
        RuleFor(model => model.DeliveryProfileId).MaximumLength(100)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.DeliveryProfileId.MaxLength"));
        // Both bounds are inclusive, so a markup of -90 percent or 1000 percent is accepted, while
        // -91 fails.
        RuleFor(model => model.PriceMarkupPercent).InclusiveBetween(-90M, 1000M)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.PriceMarkup.InvalidRange"));
        
        //stock
        RuleFor(model => model.StockReserve).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.StockReserve.Invalid"));
        // Zero is allowed here, and only negative values fail.
        RuleFor(model => model.MaxStock).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.MaxStockLevel.Invalid"));
        // This also accepts zero and rejects only negative numbers.
        RuleFor(model => model.DefaultStock).GreaterThanOrEqualTo(0).WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.OutOfStockReplenishment.Invalid"));
        
        //orders
        RuleFor(model => model.VirtualCustomerEmail).NotEmpty()
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.VirtualCustomerEmail.Invalid"))
            .IsEmailAddress()
            .When(model => model.ImportOrders || !string.IsNullOrWhiteSpace(model.VirtualCustomerEmail)).WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.VirtualCustomerEmail.Invalid"));
        // The code has to appear in BolDefaults.CancellationReasonCodes, so any other value fails.
        RuleFor(model => model.CancellationReasonCode).Must(code => BolDefaults.CancellationReasonCodes.Contains(code))
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.CancellationReasonCode.Invalid"));
        
        //shipments
        RuleFor(model => model.DefaultTransporterCode).NotEmpty().When(model => model.UploadShipments)
            .WithMessageAwait(localizationService.GetResourceAsync("Plugins.MelveVo.Marketplace.Bol.Account.Fields.DefaultTransporterCode.Required"));
    }
}
