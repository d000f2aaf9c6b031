/*
 * Listens to status snapshots and uploads one balance sample per account login, spaced at least a
 * minute apart, through an injected upload delegate. SyncAsync takes the reported balance and
 * currency when the account has MCP statistics evidence and the plain values otherwise. It drops
 * samples with a non-positive login, a non-finite balance, or a blank or over-long currency. A
 * lock guards the per-login retry times, the single in-flight flag and the disposed flag, and
 * Dispose detaches from the poller and cancels any running upload.
 */
using AiTrader.Models;
using AiTrader.Protocol;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace AiTrader.Services;

/// <summary>
/// Uploads the MT5 account balance observed in status snapshots. Uploads are serialized and attempted
/// at most once a minute per account login.
/// </summary>
public sealed class Mt5AccountBalanceSyncService : IDisposable
{
	private readonly Func<Mt5AccountBalanceSnapshot, CancellationToken, Task<bool>> _upload;
	private readonly TimeProvider _clock;
	private readonly Action<string>? _log;
	private readonly Action? _detach;
	private readonly CancellationTokenSource _lifetime = new();
	/// <summary>
	/// Set before the upload starts, so a failed or thrown upload is also retried no sooner than a
	/// minute later.
	/// </summary>
	private readonly Dictionary<long, DateTimeOffset> _nextAttempt = new();
	private readonly object _sync = new();
	/// <summary>
	/// At most one upload runs at a time across all logins; a snapshot arriving meanwhile is
	/// dropped, not queued.
	/// </summary>
	private bool _uploading;
	private bool _disposed;

	public Mt5AccountBalanceSyncService(StatusPoller poller, SyncApiClient api, Action<string>? log)
		: this(api.UploadMt5AccountBalanceAsync, null, log)
	{
		poller.Updated += OnUpdated;
		_detach = () => poller.Updated -= OnUpdated;
	}

	public Mt5AccountBalanceSyncService(
		Func<Mt5AccountBalanceSnapshot, CancellationToken, Task<bool>> upload,
		TimeProvider? clock = null,
		Action<string>? log = null)
	{
		_upload = upload;
		_clock = clock ?? TimeProvider.System;
		_log = log;
	}

	private async void OnUpdated(StatusSnapshot snapshot) => await SyncAsync(snapshot);

	public async Task SyncAsync(StatusSnapshot snapshot)
	{
		var account = snapshot.Account;
		double? observedBalance = account.HasMcpStatisticsEvidence ? account.ReportedBalance : account.Balance;
		string? observedCurrency = account.HasMcpStatisticsEvidence ? account.ReportedCurrency : account.Currency;
		if (account.Login <= 0 || observedBalance is not { } balance || !double.IsFinite(balance) ||
			string.IsNullOrWhiteSpace(observedCurrency) || observedCurrency.Length > 32) return;

		var now = _clock.GetUtcNow();
		CancellationToken lifetimeToken;
		lock (_sync)
		{
			if (_disposed || _uploading || (_nextAttempt.TryGetValue(account.Login, out var retryAt) &&
				now < retryAt)) return;
			_nextAttempt[account.Login] = now.AddMinutes(1);
			_uploading = true;
			lifetimeToken = _lifetime.Token;
		}

		try
		{
			var sample = new Mt5AccountBalanceSnapshot(account.Login, balance, observedCurrency.Trim(), now.UtcDateTime);
			if (!await _upload(sample, lifetimeToken).ConfigureAwait(false))
				Log($"MT5 账户 {account.Login} 结余同步失败，稍后重试");
		}
		catch (OperationCanceledException) when (lifetimeToken.IsCancellationRequested) { }
		catch (Exception ex) { Log("MT5 结余同步失败：" + ex.Message); }
		finally { lock (_sync) _uploading = false; }
	}

	private void Log(string message)
	{
		try { _log?.Invoke(message); }
		// A faulty diagnostic stream must not stop the already-detached balance upload.
		catch (Exception) { }
	}

	/// <summary>
	/// Only the first call detaches and cancels; setting _disposed under the lock stops any later
	/// SyncAsync from starting an upload.
	/// </summary>
	public void Dispose()
	{
		lock (_sync)
		{
			if (_disposed) return;
			_disposed = true;
		}
		_detach?.Invoke();
		_lifetime.Cancel();
		_lifetime.Dispose();
	}
}
