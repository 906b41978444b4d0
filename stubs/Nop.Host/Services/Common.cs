// Stand-in for the shop host: addresses, generic attributes and settings (Nop.Services.Common, .Configuration).
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Data;

namespace Nop.Services.Common
{
    /// <summary>Addresses.</summary>
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
        Task UpdateAddressAsync(Address address);
    }

    /// <summary>Addresses.</summary>
    public class AddressService : IAddressService
    {
        protected readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository) => _addressRepository = addressRepository;

        public virtual Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

        public virtual Task InsertAddressAsync(Address address) => _addressRepository.InsertAsync(address);

        public virtual Task UpdateAddressAsync(Address address) => _addressRepository.UpdateAsync(address);
    }

    /// <summary>Values stored against any entity, grouped by the entity's type name.</summary>
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value);
    }

    /// <summary>Values stored against any entity, grouped by the entity's type name.</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        protected readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository) => _genericAttributeRepository = genericAttributeRepository;

        protected virtual Task<GenericAttribute> FindAsync(BaseEntity entity, string key)
        {
            var keyGroup = entity.GetType().Name;
            // Attributes are not kept per store here: the host's lookup also takes a store id and
            // matches it, so a value saved for one store is seen for all.
            return _genericAttributeRepository.Table.FirstOrDefaultAsync(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup
                && string.Equals(attribute.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public virtual async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType defaultValue = default)
            => await FindAsync(entity, key) is { Value: { Length: > 0 } value } ? (TPropType)CommonHelper.FromInvariantString(value, typeof(TPropType)) : defaultValue;

        /// <summary>Stores the value; an empty value removes the attribute.</summary>
        public virtual async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value)
        {
            var stored = await FindAsync(entity, key);
            var text = CommonHelper.ToInvariantString(value);
            if (string.IsNullOrWhiteSpace(text))
            {
                if (stored != null)
                    await _genericAttributeRepository.DeleteAsync(stored);
            }
            else if (stored != null)
            {
                stored.Value = text;
                await _genericAttributeRepository.UpdateAsync(stored);
            }
            else
                await _genericAttributeRepository.InsertAsync(new GenericAttribute { EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text });
        }
    }
}

namespace Nop.Services.Configuration
{
    /// <summary>Loads and saves settings classes: each public property is stored as a string keyed "classname.property".</summary>
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>() where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
    }

    /// <summary>Loads and saves settings classes over the setting repository.</summary>
    public class SettingService : ISettingService
    {
        protected readonly IRepository<Setting> _settingRepository;

        public SettingService(IRepository<Setting> settingRepository) => _settingRepository = settingRepository;

        protected static IEnumerable<(System.Reflection.PropertyInfo property, string key)> Keys<T>()
            => typeof(T).GetProperties().Where(property => property.CanRead && property.CanWrite).Select(property => (property, $"{typeof(T).Name}.{property.Name}"));

        protected virtual async Task<Dictionary<string, Setting>> GetSettingsAsync<T>()
        {
            var prefix = typeof(T).Name + ".";
            return (await _settingRepository.Table.Where(setting => setting.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToListAsync())
                .ToDictionary(setting => setting.Name, StringComparer.OrdinalIgnoreCase);
        }

        public virtual async Task<T> LoadSettingAsync<T>() where T : ISettings, new()
        {
            var settings = new T();
            var stored = await GetSettingsAsync<T>();
            foreach (var (property, key) in Keys<T>())
                if (stored.TryGetValue(key, out var setting) && setting.Value != null)
                    property.SetValue(settings, CommonHelper.FromInvariantString(setting.Value, property.PropertyType));
            return settings;
        }

        public virtual async Task SaveSettingAsync<T>(T settings) where T : ISettings, new()
        {
            var stored = await GetSettingsAsync<T>();
            foreach (var (property, key) in Keys<T>())
            {
                var value = CommonHelper.ToInvariantString(property.GetValue(settings));
                if (stored.TryGetValue(key, out var setting))
                {
                    setting.Value = value;
                    await _settingRepository.UpdateAsync(setting);
                }
                else
                    await _settingRepository.InsertAsync(new Setting { Name = key, Value = value });
            }
        }

        public virtual async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            foreach (var setting in (await GetSettingsAsync<T>()).Values)
                await _settingRepository.DeleteAsync(setting);
        }
    }
}
