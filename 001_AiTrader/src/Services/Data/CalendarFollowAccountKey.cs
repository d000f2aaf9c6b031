using System.Net.Http.Json;
using System.Text.Json;

namespace AiTrader.Services.Data;

/// <summary>账户键：(WebApi 服务器, 客户ID, MT5 服务器, MT5 账号)。
/// MT5 账号并入作用域键，保证同一 MT5 账号能稳定幂等对应。</summary>
internal sealed record CalendarFollowAccountKey(string WebServer, int CustomerId, string Mt5Server, long Mt5Login)
{
    /// <summary>
    /// Normalizing trailing slashes and MT5 server case makes equivalent inputs produce equal
    /// record keys, e.g. "srv " and "SRV".
    /// </summary>
    internal static CalendarFollowAccountKey Create(string webServer, int customerId, string mt5Server, long mt5Login)
        => new(webServer.TrimEnd('/'), customerId, mt5Server.Trim().ToUpperInvariant(), mt5Login);
}
