namespace AiTrader.Models;

/// <summary>扣费分析调用随余额一起返回的 AI 凭据（AuthApiClient.ChargeAsync → BillingService.ChargeAsync）。</summary>
public sealed class AiCredentials
{
}
