using System.Text.Json.Serialization;
using AiTrader.Models;

namespace AiTrader.Services;

public sealed partial class AppSettings
{
    public sealed partial class TradingOptions
    {
        /// <summary>Direction 解析出的方向；无法识别时为多空都做。</summary>
        [JsonIgnore]
        public TradeDirection DirectionEnum =>
            Enum.TryParse<TradeDirection>(Direction, true, out var direction) ? direction : TradeDirection.Both;
    }
}
