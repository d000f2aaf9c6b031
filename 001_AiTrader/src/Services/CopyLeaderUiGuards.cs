/*
 * Decides how copy-trading leader cards are filtered and ordered, when a leader's short VIP term
 * should trigger a warning before subscribing, and whether a leader can be stopped. It also keeps
 * per-account local copy switches in a JSON file. Arrange puts the user's own cards and the
 * followed leader above the cards that pass the list filter, and applies the keyword to all of
 * them. CopyLocalState reads the file only when Load is called. Each setter that changes a value
 * then writes the whole state back at once.
 */
using AiTrader.ViewModels;

namespace AiTrader.Services;

public static class CopyLeaderListFilter
{
    public static bool Matches(CopyLeaderCardViewModel card, CopyListFilter filter, IReadOnlySet<string>? subscribedCodes,
        string keyword) => MatchesFilter(card, filter, subscribedCodes) && MatchesKeyword(card, keyword);

    /// <summary>
    /// Cards marked IsMine, and the card whose share code equals the trimmed followingShareCode
    /// (ignoring case), skip the list filter and need only the keyword. The result is own cards in
    /// input order, then the followed card, then the filtered cards. Example: input [A, Mine1, F,
    /// B, Mine2] with F followed gives [Mine1, Mine2, F, A, B] when A and B pass. A card that is
    /// both mine and followed is placed with the mine cards.
    /// </summary>
    public static List<CopyLeaderCardViewModel> Arrange(IEnumerable<CopyLeaderCardViewModel> all, CopyListFilter filter, IReadOnlySet<string>? subscribedCodes, string keyword, string? followingShareCode)
    {
        var following = followingShareCode?.Trim() ?? "";
        var filtered = new List<CopyLeaderCardViewModel>();
        CopyLeaderCardViewModel? followed = null;
        var mine = new List<CopyLeaderCardViewModel>();
        foreach (var card in all)
        {
            var isFollowed = following.Length > 0 &&
                string.Equals(card.ShareCode, following, StringComparison.OrdinalIgnoreCase);
            if (card.IsMine)
            {
                if (MatchesKeyword(card, keyword)) mine.Add(card);
            }
            else if (isFollowed)
            {
                // If several cards share the followed code, the last one seen is kept.
                if (MatchesKeyword(card, keyword)) followed = card;
            }
            else if (Matches(card, filter, subscribedCodes, keyword)) filtered.Add(card);
        }
        if (followed != null) filtered.Insert(0, followed);
        // Inserting at index 0 from the end keeps the mine cards in their original order, ahead of
        // the followed card.
        for (var i = mine.Count - 1; i >= 0; i--) filtered.Insert(0, mine[i]);
        return filtered;
    }

    private static bool MatchesKeyword(CopyLeaderCardViewModel card, string? keyword)
    {
        // An empty or whitespace keyword matches every card; otherwise the keyword must be a
        // substring of the nickname or the share code, ignoring case.
        var term = keyword?.Trim() ?? "";
        return term.Length == 0 ||
               card.Nickname.Contains(term, StringComparison.OrdinalIgnoreCase) ||
               card.ShareCode.Contains(term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any filter value other than the three listed lets every card through; Subscribed matches
    /// nothing when the code set is null or empty.
    /// </summary>
    private static bool MatchesFilter(CopyLeaderCardViewModel card,
        CopyListFilter filter, IReadOnlySet<string>? subscribedCodes) => filter switch
    {
        CopyListFilter.Subscribed => subscribedCodes is { Count: > 0 } && subscribedCodes.Contains(card.ShareCode),
        CopyListFilter.Favorite => card.IsFavorite,
        CopyListFilter.Mine => card.IsMine,
        _ => true
    };
}

public static class CopyLeaderVipWarning
{
    public const int MinDays = 30;

    /// <summary>
    /// Warns for any term under 30 days, including zero and negative values, which Message words as
    /// already expired or about to expire.
    /// </summary>
    public static bool NeedsWarning(int leaderVipDays) => leaderVipDays < MinDays;

    public static string Message(string nickname, int leaderVipDays)
    {
        var who = string.IsNullOrWhiteSpace(nickname) ? "该信号源" : $"「{nickname}」";
        var desc = leaderVipDays <= 0
            ? $"{who}发布者的 VIP 已到期或即将到期。"
            : $"{who}发布者的 VIP 仅剩 {leaderVipDays} 天，不足 {MinDays} 天。";
        return $"{desc}\nVIP 到期后他将无法继续发布信号，届时您会收不到新的跟单信号，而订阅费已支付且不退还。\n仍要订阅吗？";
    }
}

public static class CopyLeaderStopPolicy
{
    /// <summary>
    /// A leader can be stopped only when it is enabled and tied to a positive account number;
    /// AffectsLocalPublishing is true only when that same positive account is the one currently
    /// loaded.
    /// </summary>
    public static bool CanStop(bool enabled, long mt5Account) => enabled && mt5Account > 0;

    public static bool AffectsLocalPublishing(long stoppedAccount, long currentAccount) =>
        stoppedAccount > 0 && stoppedAccount == currentAccount;
}

public sealed class CopyLocalState
{
    private const string FileName = "copy-local.json";

    private readonly AccountConfigStore _accounts;
    private State _state = new();

    public CopyLocalState(AccountConfigStore accounts) => _accounts = accounts;

    public event Action<string>? Error;

    /// <summary>
    /// The file lives in the current account's directory, so each account keeps its own switches.
    /// </summary>
    private string FilePath => System.IO.Path.Combine(_accounts.AccountDir, FileName);

    public bool FollowEnabled
    {
        get => _state.FollowEnabled;
        set { if (_state.FollowEnabled == value) return; _state.FollowEnabled = value; Save(); }
    }

    public bool LeadEnabled
    {
        get => _state.LeadEnabled;
        set { if (_state.LeadEnabled == value) return; _state.LeadEnabled = value; Save(); }
    }

    public string FollowShareCode
    {
        get => _state.FollowShareCode ?? "";
        set
        {
            // The code is stored trimmed and upper-cased. The comparison happens after that step,
            // so setting " abc " over "ABC" writes nothing.
            var v = (value ?? "").Trim().ToUpperInvariant();
            if (FollowShareCode == v) return;
            _state.FollowShareCode = v;
            Save();
        }
    }

    public void Load()
    {
        try
        {
            var p = FilePath;
            if (!File.Exists(p)) { _state = new State(); return; }
            _state = JsonSerializer.Deserialize<State>(File.ReadAllText(p, System.Text.Encoding.UTF8)) ?? new State();
            // Going through the setter means a file that had lead enabled is rewritten with it
            // off, so leading never stays on after a load.
            LeadEnabled = false;
        }
        catch (Exception ex)
        {
            // Any read or parse failure falls back to all switches off and an empty code, and is
            // reported through Error rather than thrown.
            _state = new State();
            Error?.Invoke("读取跟单本机开关失败，已按关闭处理: " + ex.Message);
        }
    }

    private void Save()
    {
        try
        {
            var dir = _accounts.AccountDir;
            // With no account directory there is nowhere to write, so the change stays in memory
            // only.
            if (string.IsNullOrEmpty(dir)) return;
            Directory.CreateDirectory(dir);
            // Writes UTF-8 without a byte-order mark; write errors go to Error instead of
            // propagating.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }),
                new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            Error?.Invoke("保存跟单本机开关失败: " + ex.Message);
        }
    }

    /// <summary>
    /// The JSON names are fixed by attribute, independent of the C# member names.
    /// </summary>
    private sealed class State
    {
        [System.Text.Json.Serialization.JsonPropertyName("FollowEnabled")]
        public bool FollowEnabled { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("LeadEnabled")]
        public bool LeadEnabled { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("FollowShareCode")]
        public string? FollowShareCode { get; set; }
    }
}
