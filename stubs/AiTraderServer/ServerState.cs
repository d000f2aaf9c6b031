// Stands in for the vendor server's storage, in memory: users and sessions, SMS codes, each account's
// billing (unpaid: balance 0 and no VIP expiry; only a test's own in-process call changes it),
// and what each user uploads (sync, MT5 accounts, copy trading).
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiTrader.Protocol;

namespace AiTraderServer;

public sealed class ServerState
{
    // Prices billed in yuan; 20 牛气值 make one yuan.
    public const decimal AutoAnalyzePrice = 0.02m, ManualAnalyzePrice = 0.10m,
        PromptGeneratePrice = 0.10m, PromptRevisionPrice = 0.20m;
    // The stand-in grants no free manual analyses: an unpaid account is refused every AI call.
    public const int FreeManualPerDay = 0;
    /// <summary>Monthly price of a publisher's signals until the publisher sets one, in 牛气值.</summary>
    public const decimal PublisherPriceBull = 100m;

    internal readonly Lock Sync = new();
    internal readonly TimeProvider Clock;
    internal readonly TextWriter SmsOut;
    internal readonly Seed Seed;
    internal readonly List<User> Users = [];
    internal readonly Dictionary<string, (User User, DateTime ExpiresAtUtc)> Tokens = new();
    internal readonly Dictionary<(string Purpose, string Phone), (string Code, DateTime SentAtUtc)> Codes = new();
    internal readonly List<(string Username, string? Contact, string? Reason)> ResetRequests = [];
    internal readonly Dictionary<string, (User User, DateTime ExpiresAtUtc)> Orders = new();
    internal readonly List<Leader> Leaders = [];
    internal int LeaderCount;   // numbers share codes; never reused after a delete

    internal ServerState(TimeProvider clock, TextWriter smsOut)
    {
        Clock = clock;
        SmsOut = smsOut;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("seed.json")!;
        Seed = JsonSerializer.Deserialize<Seed>(stream, JsonSerializerOptions.Web)!;
    }

    internal DateTime Now => Clock.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Sets an account's balance (yuan) and VIP expiry. Only a test calls this, in-process; no
    /// route, setting or file of the stand-in reaches it.
    /// </summary>
    public void SetAccount(string username, decimal balance, DateTime? vipExpiresAtUtc)
    {
        lock (Sync)
        {
            var user = FindUser(username) ?? throw new ArgumentException("no such user", nameof(username));
            user.Balance = balance;
            user.VipExpiresAt = vipExpiresAtUtc;
        }
    }

    internal User? FindUser(string? identifier) => Users.FirstOrDefault(u =>
        string.Equals(u.Name, identifier, StringComparison.OrdinalIgnoreCase) || u.PhoneBound && u.Phone == identifier);

    internal string NewToken(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        Tokens[token] = (user, Now.AddDays(7));
        return token;
    }

    /// <summary>Sends (writes) a six-digit code; null when the last one is younger than a minute.</summary>
    internal int? SendCode(string purpose, string phone)
    {
        if (Codes.TryGetValue((purpose, phone), out var last) && Now - last.SentAtUtc < TimeSpan.FromSeconds(60))
            return 60 - (int)(Now - last.SentAtUtc).TotalSeconds;
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        Codes[(purpose, phone)] = (code, Now);
        SmsOut.WriteLine($"[SMS] {purpose} code for {phone}: {code}");
        return null;
    }

    /// <summary>A code is good once, for ten minutes.</summary>
    internal bool TakeCode(string purpose, string? phone, string? code)
    {
        if (phone is null || !Codes.TryGetValue((purpose, phone), out var sent) || sent.Code != code
            || Now - sent.SentAtUtc > TimeSpan.FromMinutes(10)) return false;
        Codes.Remove((purpose, phone));
        return true;
    }

    /// <summary>Deducts a price from the balance; refused when the balance does not cover it.</summary>
    internal bool TryCharge(User user, decimal price, string type, string note)
    {
        if (price <= 0) return true;
        if (user.Balance < price) return false;
        user.Balance -= price;
        user.Ledger.Add(new(type, Now, note, -price, user.Balance, false));
        return true;
    }

    /// <summary>An AI call, billed by its kind.</summary>
    internal bool TryChargeAi(User user, string kind, string? note)
    {
        // The ledger types are the ones the account page lists and filters by (AccountPage, LedgerDisplayText).
        var (price, type) = kind switch
        {
            "auto" => (AutoAnalyzePrice, "AutoAnalyzeDeduct"),
            "prompt" => (PromptGeneratePrice, "PromptGenerateDeduct"),
            "prompt-revision" => (PromptRevisionPrice, "PromptRevisionDeduct"),
            _ => (ManualAnalyzePrice, "AnalyzeDeduct"),
        };
        return TryCharge(user, price, type, note ?? kind);
    }

    internal Mt5Account Account(User user, long login) =>
        user.Accounts.TryGetValue(login, out var account) ? account : user.Accounts[login] = new();
}

internal sealed record Seed(string SupportWeChat, List<SeedSymbol> Symbols, List<JsonObject> News,
    List<SeedMessage> Messages, List<DefaultPromptSetDto> DefaultPrompts);

internal sealed record SeedSymbol(string Symbol, int Digits, double BasePrice, double Spread);

internal sealed record SeedMessage(long Id, string Title, string Body, DateTimeOffset SentAtUtc, DateTimeOffset? PinUntilUtc);

internal sealed record LedgerEntry(string Type, DateTime CreatedAt, string Note, decimal Amount, decimal BalanceAfter, bool IsCredit);

internal sealed class User(int id, string name, string password)
{
    public int Id { get; } = id;
    public string Name { get; } = name;
    public string Password { get; set; } = password;
    public string Nickname { get; set; } = name;
    // Publisher profile: style and monthly price in 牛气值 (null: not priced, can't be subscribed).
    public string StyleDescription { get; set; } = "";
    public decimal? PriceBullPerMonth { get; set; } = ServerState.PublisherPriceBull;
    public string Phone { get; set; } = "";
    public bool PhoneBound { get; set; }
    public decimal Balance { get; set; }
    public DateTime? VipExpiresAt { get; set; }
    public List<LedgerEntry> Ledger { get; } = [];
    public HashSet<long> ReadMessages { get; } = [];
    // Sync uploads by client guid, with the time each arrived.
    public Dictionary<string, (JsonObject Item, DateTime ReceivedAtUtc)> Analyses { get; } = new();
    public Dictionary<string, (JsonObject Item, DateTime ReceivedAtUtc)> Trades { get; } = new();
    public Dictionary<string, (JsonObject Item, DateTime ReceivedAtUtc)> Closes { get; } = new();
    public Dictionary<(string Guid, int Index), byte[]> Screenshots { get; } = new();
    public Dictionary<long, Mt5Account> Accounts { get; } = new();
    // Copy trading as a follower.
    public HashSet<string> Favorites { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, DateTime> Subscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<int, PublisherSubscription> PublisherSubscriptions { get; } = new();
}

/// <summary>What a user uploaded for one MT5 login.</summary>
internal sealed class Mt5Account
{
    public Mt5AccountBalanceSnapshot? Balance { get; set; }
    public Mt5AccountProfileSnapshot? Profile { get; set; }
    public Mt5StatisticsBatch? Statistics { get; set; }
    public Dictionary<long, Mt5HistoryTrade> History { get; } = new();
    public JsonObject? Config { get; set; }
    public long ConfigVersion { get; set; }
    public DateTime? ConfigUpdatedAtUtc { get; set; }
}

internal sealed class PublisherSubscription
{
    public DateTime PaidUntilUtc { get; set; }
    public bool IsSubscribed { get; set; }
}
