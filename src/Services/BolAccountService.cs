using MelveVo.Plugin.Marketplace.Bol.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Bol.Services;

/// <summary>
/// Represents the bol.com account service
/// </summary>
public class BolAccountService
{
    #region Fields

    protected readonly IRepository<BolAccount> _accountRepository;

    #endregion

    #region Ctor

    public BolAccountService(IRepository<BolAccount> accountRepository)
    {
        _accountRepository = accountRepository;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the accounts ordered by display order
    /// </summary>
    /// <param name="activeOnly">Whether to return the active accounts only</param>
    public virtual async Task<IList<BolAccount>> GetAllAccountsAsync(bool activeOnly)
    {
        var query = _accountRepository.Table;
        if (activeOnly)
            query = query.Where(account => account.Active);

        return await query.OrderBy(account => account.DisplayOrder).ThenBy(account => account.Id).ToListAsync();
    }

    public virtual async Task<BolAccount> GetAccountByIdAsync(int accountId)
        => accountId > 0 ? await _accountRepository.GetByIdAsync(accountId) : null;

    public virtual async Task UpdateAccountAsync(BolAccount account)
        => await _accountRepository.UpdateAsync(account, false);

    /// <summary>
    /// Gets a value indicating whether the account has a client id and secret
    /// </summary>
    public static bool HasCredentials(BolAccount account)
        => !string.IsNullOrWhiteSpace(account?.ClientId) && !string.IsNullOrWhiteSpace(account.ClientSecret);

    #endregion
}
