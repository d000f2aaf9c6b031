/*
 * Keeps a cached copy of the account's billing info fetched through the auth client, and charges
 * operations through that same client. Until the first successful fetch, prices and limits fall
 * back to fixed values. RefreshAsync replaces the whole cache, while ChargeAsync patches only its
 * balance. Both raise BalanceChanged so that listeners can update.
 */
using System;
using System.Threading.Tasks;

namespace AiTrader.Services;

public sealed class BillingService
{
    private readonly AuthApiClient _auth;
    private AuthApiClient.AccountInfo? _info;
    /// <summary>
    /// MinValue makes sure the first RefreshAsync always goes to the server.
    /// </summary>
    private DateTime _lastRefreshUtc = DateTime.MinValue;

    public BillingService(AuthApiClient auth) => _auth = auth;

    public event Action<decimal>? BalanceChanged;
    public event Action<string>? Error;

    public AuthApiClient.AccountInfo? Info => _info;
    public decimal Balance => _info?.Balance ?? 0m;
    public decimal AutoAnalyzePrice => _info?.AutoAnalyzePrice ?? 0.02m;
    public decimal ManualAnalyzePrice => _info?.ManualAnalyzePrice ?? 0.10m;
    public decimal PromptGeneratePrice => _info?.PromptGeneratePrice ?? 0.10m;
    public decimal PromptRevisionPrice => _info?.PromptRevisionPrice ?? 0.20m;
    public int FreeManualPerDay => _info?.FreeManualPerDay ?? 3;
    public int FreeManualUsedToday => _info?.FreeManualUsedToday ?? 0;
    public decimal AutoAnalyzeDebtLimit => _info?.AutoAnalyzeDebtLimit ?? 20m;

    // 自动分析只要余额未跌破“先欠款后充值”上限就继续；手动分析必须余额为 0 或更多。
    public bool CanAutoAnalyze => Balance > -AutoAnalyzeDebtLimit;
    public bool CanManualAnalyze => Balance >= 0;
    // 是否处于增值功能（自动分析等）的有效激活期（UTC）
    public bool IsActivated => _info?.VipExpiresAt is { } t && t > DateTime.UtcNow;

    public async Task<bool> RefreshAsync(bool force = false)
    {
        // The 30-second window starts at the last attempt, whether it succeeded or not, so a
        // failed fetch also blocks retries for 30 seconds unless force is set; inside the window
        // the result only tells whether a cache exists.
        if (!force && (DateTime.UtcNow - _lastRefreshUtc) < TimeSpan.FromSeconds(30))
            return _info != null;
        var info = await _auth.GetAccountAsync();
        _lastRefreshUtc = DateTime.UtcNow;
        if (info != null)
        {
            _info = info;
            BalanceChanged?.Invoke(info.Balance);
            return true;
        }
        return false;
    }

    // 扣费分析调用（返回扣费后余额与 AI 凭据）
    public async Task<(AuthApiClient.ChargeResult? result, AiTrader.Models.AiCredentials? creds)> ChargeAsync(string kind, string note)
    {
        var (res, creds, err) = await _auth.ChargeAsync(kind, note);
        if (res != null)
        {
            // Before any refresh there is no cache to patch, so only the event carries the new
            // balance.
            if (_info != null) _info.Balance = res.Balance;
            BalanceChanged?.Invoke(res.Balance);
            return (res, creds);
        }
        if (err != null) Error?.Invoke(err);
        return (null, null);
    }
}
