// Stand-in for the shop host: FluentValidation glue (Nop.Web.Framework.Validators).
using System.Net.Mail;
using FluentValidation;

namespace Nop.Web.Framework.Validators;

/// <summary>Base of admin model validators.</summary>
public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel> { }

/// <summary>Rule-builder extensions.</summary>
public static class ValidatorExtensions
{
    /// <summary>Uses the (awaited) text, e.g. a localized resource, as the rule's message.</summary>
    public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> ruleBuilder, Task<string> message)
        => ruleBuilder.WithMessage(message.GetAwaiter().GetResult());

    /// <summary>Null, or a single plain e-mail address.</summary>
    public static IRuleBuilderOptions<T, string> IsEmailAddress<T>(this IRuleBuilder<T, string> ruleBuilder)
        => ruleBuilder.Must(email => email == null || MailAddress.TryCreate(email, out var address) && address.Address == email && address.Host.Contains('.'));
}
