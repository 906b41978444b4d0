// Stand-in for the shop host: countries, currencies and languages (Nop.Core.Domain.Directory, .Localization).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Directory
{
    /// <summary>A country.</summary>
    public class Country : BaseEntity
    {
        public string Name { get; set; }
        public string TwoLetterIsoCode { get; set; }
    }

    /// <summary>A currency; <see cref="Rate"/> is relative to the same base for every currency.</summary>
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
        public decimal Rate { get; set; }
    }

    /// <summary>Currency settings.</summary>
    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    /// <summary>A language.</summary>
    public class Language : BaseEntity
    {
        public string Name { get; set; }
        public string LanguageCulture { get; set; }
        public bool Published { get; set; }
        public int DisplayOrder { get; set; }
    }

    /// <summary>A text resource.</summary>
    public class LocaleStringResource : BaseEntity
    {
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}
