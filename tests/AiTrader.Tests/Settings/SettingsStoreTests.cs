/*
 * Checks the settings stores against a fresh temp folder that each test instance makes and
 * deletes. AppSettings falls back to defaults for a missing or broken file and reads back what
 * Save wrote. AccountConfigStore keeps a subset of settings per user and MT5 login. McpConfigStore
 * turns a legacy host and port into an endpoint.
 */
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Mcp;

namespace AiTrader.Tests.Settings;

public sealed class SettingsStoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "aitrader-settings-" + Guid.NewGuid().ToString("N"));

    public SettingsStoreTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AppSettings_MissingOrDamagedFile_LoadsDefaults_SavedFileLoadsBack()
    {
        var path = Path.Combine(_dir, "appsettings.json");
        var missing = AppSettings.Load(path);
        Assert.Equal(0.01, missing.Trading.Volume);
        Assert.Equal(60, missing.Ai1.MinConfidence);
        Assert.Equal("", missing.Auth.BaseUrl);

        File.WriteAllText(path, "{ \"Trading\": { \"Volume\": ");
        var damaged = AppSettings.Load(path);
        Assert.Equal(0.01, damaged.Trading.Volume);

        // Save replaces the damaged file, and the values come back on the next Load.
        damaged.Auth.BaseUrl = "http://127.0.0.1:5080";
        damaged.Trading.Volume = 0.3;
        damaged.Trading.StopLossTakeProfitMode = StopLossTakeProfitMode.FixedPoints;
        damaged.RiskControl.DailyMaxTrades = 7;
        // Save takes no path, yet the next Load of the same path returns the new values, so Save
        // writes where Load read from.
        damaged.Save();
        var loaded = AppSettings.Load(path);
        Assert.Equal("http://127.0.0.1:5080", loaded.Auth.BaseUrl);
        Assert.Equal(0.3, loaded.Trading.Volume);
        Assert.Equal(StopLossTakeProfitMode.FixedPoints, loaded.Trading.StopLossTakeProfitMode);
        Assert.Equal(7, loaded.RiskControl.DailyMaxTrades);
    }

    [Fact]
    public void AccountOverlay_RoundTripsPerAccount_AndSkipsUnboundOrDamaged()
    {
        var settings = new AppSettings();
        settings.Trading.Volume = 0.2;
        settings.Capture.Preset = nameof(TimeframePreset.MidLong);
        settings.Ai3.Enabled = true;
        settings.RiskControl.MaxOpenPositions = 9;
        settings.SessionFilter.Preset = "OnlyAsia";
        settings.CopyTrading.VolumeMultiplier = 2.5;

        // Login 0 (no MT5 account yet) never writes anything.
        var store = new AccountConfigStore(_dir);
        store.Activate("Alice", 0);
        store.Save(settings);
        // Activating login 0 makes Save write nothing, so the folder stays empty.
        Assert.Empty(Directory.GetFileSystemEntries(_dir));

        store.Activate("Alice", 1001);
        store.Save(settings);
        // The stored sync version 4 is read back later as Sync.Version by a new store.
        store.UpdateSync(4, new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc));

        // A new account starts from defaults (as the account switch in App does) and finds no file.
        new AccountConfigSubset().ApplyTo(settings);
        store.Activate("Alice", 2002);
        store.LoadInto(settings);
        // Account 2002 has no file, so LoadInto keeps the reset defaults and the volume stays
        // 0.01.
        Assert.Equal(0.01, settings.Trading.Volume);

        var reopened = new AccountConfigStore(_dir);
        // The lowercase alice still finds the file Alice saved for login 1001.
        reopened.Activate("alice", 1001);
        reopened.LoadInto(settings);
        Assert.Equal(0.2, settings.Trading.Volume);
        Assert.Equal(nameof(TimeframePreset.MidLong), settings.Capture.Preset);
        Assert.True(settings.Ai3.Enabled);
        Assert.Equal(9, settings.RiskControl.MaxOpenPositions);
        Assert.Equal("OnlyAsia", settings.SessionFilter.Preset);
        Assert.Equal(2.5, settings.CopyTrading.VolumeMultiplier);
        Assert.Equal(4, reopened.Sync.Version);

        // A damaged account file leaves the settings as they are.
        File.WriteAllText(Path.Combine(reopened.AccountDir, "account-config.json"), "{ broken");
        settings.RiskControl.MaxOpenPositions = 5;
        // LoadInto on the broken file keeps the in-memory 5 rather than the saved 9.
        reopened.LoadInto(settings);
        Assert.Equal(5, settings.RiskControl.MaxOpenPositions);
    }

    [Fact]
    public void McpConfig_LegacyHostPort_MigratesToEndpoint_AndFallsBackToDefault()
    {
        var path = Path.Combine(_dir, "mcp.json");
        var store = new McpConfigStore(path);
        // With no file, Load returns the default endpoint, and a file that is not JSON gives a
        // config that IsUsable rejects.
        Assert.Equal("http://127.0.0.1:22346/mcp", store.Load().Endpoint);
        File.WriteAllText(path, "not json");
        Assert.False(McpConfigStore.IsUsable(store.Load()));

        // An old file without "endpoint" is migrated from host/port, and Save drops host/port.
        File.WriteAllText(path, "{\"host\":\"::1\",\"port\":8080,\"key\":\"k\"}");
        var legacy = store.Load();
        // The host ::1 is an IPv6 literal, so the migrated URL brackets it.
        Assert.Equal("http://[::1]:8080/mcp", legacy.Endpoint);
        Assert.True(McpConfigStore.IsUsable(legacy));
        store.Save(legacy);
        Assert.DoesNotContain("port", File.ReadAllText(path));

        // Port 70000 lies beyond the 65535 TCP range, and the result is the default endpoint.
        Assert.Equal("http://127.0.0.1:22346/mcp",
            McpConfigStore.Migrate(new McpConfig { Endpoint = "", LegacyHost = "10.0.0.5", LegacyPort = 70000 }).Endpoint);
        // An endpoint already present is kept over the legacy fields, and the legacy port is
        // cleared.
        var kept = McpConfigStore.Migrate(new McpConfig { Endpoint = "http://h:1/mcp", LegacyHost = "x", LegacyPort = 2 });
        Assert.Equal("http://h:1/mcp", kept.Endpoint);
        Assert.Null(kept.LegacyPort);
    }
}
