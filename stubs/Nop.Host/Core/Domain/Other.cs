// Stand-in for the shop host: tax, stores, security, logging, settings and schedule-task entities.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Tax
{
    public enum TaxDisplayType { IncludingTax = 0, ExcludingTax = 10 }

    /// <summary>Tax settings.</summary>
    public class TaxSettings : ISettings
    {
        public TaxDisplayType TaxDisplayType { get; set; }
    }

    /// <summary>The tax rate (percent) of a tax category.</summary>
    public class TaxCategoryRate : BaseEntity
    {
        public int TaxCategoryId { get; set; }
        public decimal Percentage { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    /// <summary>A store.</summary>
    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }

    /// <summary>Limits an entity to a store.</summary>
    public class StoreMapping : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Security
{
    /// <summary>A permission granted to a customer role.</summary>
    public class PermissionRecordCustomerRoleMapping : BaseEntity
    {
        public string PermissionSystemName { get; set; }
        public int CustomerRoleId { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public enum LogLevel { Debug = 10, Information = 20, Warning = 30, Error = 40, Fatal = 50 }

    /// <summary>A host log entry.</summary>
    public class Log : BaseEntity
    {
        public int LogLevelId { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }

        public LogLevel LogLevel { get => (LogLevel)LogLevelId; set => LogLevelId = (int)value; }
    }
}

namespace Nop.Core.Domain.Configuration
{
    /// <summary>A stored setting.</summary>
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    /// <summary>A task run on an interval.</summary>
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
        public DateTime? LastSuccessUtc { get; set; }
    }
}
