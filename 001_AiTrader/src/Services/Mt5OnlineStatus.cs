namespace AiTrader.Services;

/// <summary>NotMounted: no status.json; Offline: stale; Online: written within 30 s.</summary>
public enum Mt5OnlineStatus
{
    NotMounted,
    Offline,
    Online
}
