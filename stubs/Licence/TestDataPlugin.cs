// Stand-in for the maker's licence check, which cannot be had here.
// It always answers a refusing status: no key, setting, date or class passes it.
namespace MelveVo.Plugin.Marketplace.Bol.Infrastructure
{
    public enum LicenseStatus
    {
        Valid,
        Trial,
        TrialExpired,
        Expired
    }

    public class TestDataPlugin
    {
        public virtual Task<LicenseStatus> GetLicenseStatusAsync()
        {
            return Task.FromResult(LicenseStatus.Expired);
        }

        public virtual Task<string> GetMessageAboutLicenceAsync()
        {
            return Task.FromResult("No valid licence is present.");
        }
    }
}
