/*
 * Merges closed MT5 positions into the local trade and close tables and lists history closes that
 * still need uploading. There are three merge paths: a local history import (Save), a downloaded
 * trade (MergeDownloadedTrade) and a downloaded close (MergeDownloadedClose). Each merge runs in
 * one transaction. It gathers the records of the same account that share a ticket, an order ticket
 * or a trade GUID, and throws when their analysis links, copy sources or trade links disagree. It
 * then keeps one surviving trade and one surviving close and deletes the rest. The survivor's
 * CloseReason stores merged Mt5HistoryCloseMetadata, so later merges can still find the removed
 * tickets and GUIDs.
 */
using AiTrader.Models.Logs;
using AiTrader.Protocol;
using Microsoft.EntityFrameworkCore;
using System.IO;
namespace AiTrader.Services.Data;

public sealed class Mt5HistoryRepository
{
    /// <summary>
    /// Imports one complete closed position for a user and returns it carrying the GUID and labels
    /// the database ended with. The canonical GUIDs choose which existing records survive and what
    /// they are renamed to. With preserveExisting, stored prices, volumes and times stay when
    /// matches exist, and Uploaded can then only be set to true, never cleared.
    /// </summary>
    public Mt5HistoryTrade Save(string user, Mt5HistoryTrade history, bool uploaded = false,
                                string? canonicalTradeGuid = null, string? canonicalCloseGuid = null, bool preserveExisting = false)
    {
        // Validation runs before the context opens, so bad input throws without starting a
        // transaction.
        Validate(history);
        using var db = new AppDbContext(); using var tx = db.Database.BeginTransaction();
        // The update sets Uploaded to its own value, so no data changes. It makes the transaction
        // issue a write before any read, so the reads below happen inside a writing transaction.
        db.Database.ExecuteSqlRaw("UPDATE trade_records SET Uploaded = Uploaded WHERE Id = -1");
        // The position id joins the order tickets, so a record stored under either kind of ticket
        // is matched.
        var tickets = history.OrderTickets.Append(history.PositionId).Distinct().ToHashSet();
        var existing = db.CloseRecords.Where(c => c.Mt5Account == history.Mt5Account).ToList();
        // A history close for this position that carries another user's GUID stops the import
        // without writing. The caller gets this user's computed trade GUID with the analysis and
        // copy source cleared.
        if (existing.Any(c => IsOtherUsersPosition(c, user, history.PositionId)))
            return history with { TradeGuid = Mt5HistoryIdentity.Trade(user, history.Mt5Account, history.PositionId), AnalysisGuid = null, CopyLeaderCode = null };
        // Any other user's history close touching these tickets, directly or through its
        // order-ticket metadata, makes the merge ambiguous, so it throws before anything is
        // written.
        if (existing.Any(c => Mt5HistoryIdentity.IsHistoryClose(c.ClientGuid) && c.ClientGuid != Mt5HistoryIdentity.Close(user, c.Mt5Account, c.Ticket) &&
            (tickets.Contains(c.Ticket) || Mt5HistoryCloseMetadata.Decode(c.CloseReason) is { } m && m.OrderTickets.Any(tickets.Contains))))
        {
            throw new InvalidDataException("本机同一 MT5 仓位属于其他登录用户，无法可靠合并");
        }
        // Metadata on closes at these tickets brings in order tickets and trade GUIDs from earlier
        // merges. This lets trades deleted under old tickets or GUIDs still be matched. The
        // expansion runs once and is not repeated for newly found tickets.
        var priorMetadata = existing.Where(c => tickets.Contains(c.Ticket)).Select(c => Mt5HistoryCloseMetadata.Decode(c.CloseReason)).OfType<Mt5HistoryCloseMetadata>().ToList();
        tickets.UnionWith(priorMetadata.SelectMany(m => m.OrderTickets));
        var aliases = priorMetadata.SelectMany(m => m.TradeGuids).ToHashSet();
        // The ticket and alias filter runs in memory after AsEnumerable. Ordering by Id makes the
        // last fallback below pick the lowest-Id trade.
        var trades = db.TradeRecords.Where(t => t.Mt5Account == history.Mt5Account).OrderBy(t => t.Id).AsEnumerable()
                       .Where(t => tickets.Contains(t.Ticket) || aliases.Contains(t.ClientGuid)).ToList();
        // The incoming value takes part in the analysis and copy-source checks, but comments are
        // compared only among stored trades. Example: stored "A" with incoming "B" throws, while
        // stored null with incoming "B" passes.
        EnsureCompatible(trades.Select(t => t.AnalysisGuid).Append(history.AnalysisGuid), "分析关联");
        EnsureCompatible(trades.Select(t => t.CopyLeaderCode).Append(history.CopyLeaderCode), "跟单来源");
        EnsureCompatible(trades.Select(t => t.Comment), "备注");
        // The surviving trade is chosen in this order: the one holding the canonical GUID, then
        // the first whose GUID is not history-style, then the lowest Id. When nothing matches, a
        // new record with this user's computed GUID is added.
        TradeRecord? trade = trades.FirstOrDefault(t => t.ClientGuid == canonicalTradeGuid) ?? trades.FirstOrDefault(t => !Mt5HistoryIdentity.IsHistoryTrade(t.ClientGuid)) ?? trades.FirstOrDefault();
        if (trade is null) { trade = new TradeRecord { ClientGuid = Mt5HistoryIdentity.Trade(user, history.Mt5Account, history.PositionId), Mt5Account = history.Mt5Account, Comment = history.Comment }; db.TradeRecords.Add(trade); }
        // The survivor's GUID is captured before any rename, so closes still pointing at it count
        // as linked.
        var oldGuids = trades.Select(t => t.ClientGuid).Append(trade.ClientGuid).ToHashSet();
        // Labels are filled only when null, using the first non-empty value among the matched
        // trades, which include the survivor, and otherwise the history's value.
        trade.AnalysisGuid ??= trades.Select(t => t.AnalysisGuid).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? history.AnalysisGuid;
        trade.CopyLeaderCode ??= trades.Select(t => t.CopyLeaderCode).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? history.CopyLeaderCode;
        trade.Comment ??= trades.Select(t => t.Comment).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? history.Comment;
        if (!string.IsNullOrEmpty(canonicalTradeGuid)) trade.ClientGuid = canonicalTradeGuid;
        // Opening economics are overwritten unless preserveExisting is set and a stored trade
        // already matched.
        if (!preserveExisting || trades.Count == 0) ApplyEconomics(trade, history);
        if (!preserveExisting || trades.Count == 0 || uploaded) trade.Uploaded = uploaded;
        // Closes are matched by ticket or by a link to any of the old trade GUIDs.
        var closes = existing.Where(c => tickets.Contains(c.Ticket) || oldGuids.Contains(c.TradeGuid)).ToList();
        EnsureCloseLinks(closes, oldGuids);
        // The surviving close is the one with the canonical GUID, else the first history-style
        // close, else the first match.
        CloseRecord? close = closes.FirstOrDefault(c => c.ClientGuid == canonicalCloseGuid) ?? closes.FirstOrDefault(c => Mt5HistoryIdentity.IsHistoryClose(c.ClientGuid)) ?? closes.FirstOrDefault();
        if (close is null) { close = new CloseRecord(); db.CloseRecords.Add(close); }
        // The close GUID and Ticket are always reset, even when the survivor was found through an
        // order ticket, so the survivor ends keyed by the position id.
        close.ClientGuid = canonicalCloseGuid ?? Mt5HistoryIdentity.Close(user, history.Mt5Account, history.PositionId);
        close.Mt5Account = history.Mt5Account; close.Ticket = history.PositionId; close.TradeGuid = trade.ClientGuid;
        if (!preserveExisting || closes.Count == 0) { close.ClosePrice = history.ClosePrice; close.RealizedProfit = history.Profit; close.ClosedVolume = history.Volume; close.Status = CloseRecordStatus.Closed; close.ClosedAtUtc = history.ClosedAtUtc; }
        if (!preserveExisting || closes.Count == 0 || uploaded) close.Uploaded = uploaded;
        // Metadata is rebuilt from every matched close, including the survivor. It lists all
        // tickets and every old and new trade GUID, so aliases of deleted records stay findable.
        close.CloseReason = MergeMetadata(closes, tickets, oldGuids.Append(trade.ClientGuid), history.RawOpenTime, history.RawCloseTime, history.Costs);
        // Duplicates are deleted only after the survivors are updated, and everything is saved and
        // committed together.
        db.CloseRecords.RemoveRange(closes.Where(c => c != close)); db.TradeRecords.RemoveRange(trades.Where(t => t != trade));
        db.SaveChanges(); tx.Commit();
        return history with { TradeGuid = trade.ClientGuid, AnalysisGuid = trade.AnalysisGuid, CopyLeaderCode = trade.CopyLeaderCode, Comment = trade.Comment };
    }

    /// <summary>
    /// True when the close is a history close for this position but its GUID differs from the one
    /// computed for this user, account and position.
    /// </summary>
    private static bool IsOtherUsersPosition(CloseRecord close, string user, long position)
        => close.Ticket == position && Mt5HistoryIdentity.IsHistoryClose(close.ClientGuid) && close.ClientGuid != Mt5HistoryIdentity.Close(user, close.Mt5Account, position);

    /// <summary>
    /// Throws unless every field is present, positive where required and finite. Profit may be zero
    /// or negative, and a close time equal to the open time passes. Example: Volume NaN or Side
    /// "buy" in lowercase throws.
    /// </summary>
    public static void Validate(Mt5HistoryTrade trade)
    {
        if (trade.Mt5Account <= 0 || trade.PositionId <= 0 || string.IsNullOrWhiteSpace(trade.Symbol) || trade.Side is not ("BUY" or "SELL") ||
            !double.IsFinite(trade.Volume) || trade.Volume <= 0 || !double.IsFinite(trade.OpenPrice) || trade.OpenPrice <= 0 ||
            !double.IsFinite(trade.ClosePrice) || trade.ClosePrice <= 0 || !double.IsFinite(trade.Profit) || trade.OpenedAtUtc == default || trade.ClosedAtUtc < trade.OpenedAtUtc)
            throw new InvalidDataException("MT5 完整交易字段无效");
    }
    /// <summary>
    /// Null and empty values are ignored, and Distinct uses ordinal string equality. Take(2) stops
    /// at the second distinct value. Example: ["x", null, "x"] passes, while ["x", "X"] throws.
    /// </summary>
    private static void EnsureCompatible(IEnumerable<string?> values, string name)
    {
        if (values.Where(s => !string.IsNullOrEmpty(s)).Distinct().Take(2).Count() > 1) throw new InvalidDataException($"同仓位旧记录的{name}冲突，未导入");
    }
    /// <summary>
    /// Closes with no trade link pass; only a link to a GUID outside the set throws.
    /// </summary>
    private static void EnsureCloseLinks(IEnumerable<CloseRecord> closes, IReadOnlySet<string> tradeGuids)
    {
        if (closes.Any(c => !string.IsNullOrEmpty(c.TradeGuid) && !tradeGuids.Contains(c.TradeGuid))) throw new InvalidDataException("同仓位平仓记录关联到其他交易，未导入");
    }
    /// <summary>
    /// Combines the decoded metadata of the given closes with new tickets, GUIDs, raw times and
    /// costs, and returns the encoded text for CloseReason.
    /// </summary>
    private static string? MergeMetadata(IEnumerable<CloseRecord> closes, IEnumerable<long> tickets, IEnumerable<string> tradeGuids,
        string? rawOpenTime, string? rawCloseTime, Mt5TradingCosts? costs = null)
    {
        var list = closes.ToList();
        // Closes whose CloseReason does not decode contribute only their raw text as a reason.
        var metadata = list.Select(c => Mt5HistoryCloseMetadata.Decode(c.CloseReason)).OfType<Mt5HistoryCloseMetadata>().ToList();
        var merged = new Mt5HistoryCloseMetadata
        {
            Costs = Mt5TradingCosts.Merge(metadata.Select(m => m.Costs).FirstOrDefault(c => c != null), costs),
            OrderTickets = tickets.Concat(metadata.SelectMany(m => m.OrderTickets)).Where(t => t > 0).Distinct().ToArray(),
            TradeGuids = tradeGuids.Concat(metadata.SelectMany(m => m.TradeGuids)).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct().ToArray(),
            Reasons = metadata.SelectMany(m => m.Reasons).Concat(list.Where(c => Mt5HistoryCloseMetadata.Decode(c.CloseReason) is null).Select(c => c.CloseReason))
                .Where(r => !string.IsNullOrWhiteSpace(r) && r != "MT5历史").Select(r => r!).Distinct().ToArray()
        };
        // A non-blank new raw time wins. Otherwise the first stored non-blank one is used, else an
        // empty string.
        merged = merged with { RawOpenTime = string.IsNullOrWhiteSpace(rawOpenTime) ? (metadata.Select(m => m.RawOpenTime).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "") : rawOpenTime };
        merged = merged with { RawCloseTime = string.IsNullOrWhiteSpace(rawCloseTime) ? (metadata.Select(m => m.RawCloseTime).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "") : rawCloseTime };
        return merged.Encode();
    }
    /// <summary>
    /// Copies only the opening side of the position. GUIDs, labels, Uploaded and close fields are
    /// left alone.
    /// </summary>
    private static void ApplyEconomics(TradeRecord trade, Mt5HistoryTrade history)
    {
        trade.Ticket = history.PositionId; trade.Symbol = history.Symbol; trade.Side = history.Side; trade.Volume = history.Volume;
        trade.OpenPrice = history.OpenPrice; trade.OpenedAtUtc = history.OpenedAtUtc;
    }

    /// <summary>
    /// Merges a trade downloaded from the server, matching stored trades of the same account by
    /// GUID or by a positive ticket.
    /// </summary>
    public static void MergeDownloadedTrade(TradeRecord incoming, string? user = null)
    {
        using var db = new AppDbContext();
        using var tx = db.Database.BeginTransaction();
        db.Database.ExecuteSqlRaw("UPDATE trade_records SET Uploaded = Uploaded WHERE Id = -1");
        var candidates = db.TradeRecords.Where(t => t.Mt5Account == incoming.Mt5Account && (t.ClientGuid == incoming.ClientGuid ||
            (incoming.Ticket > 0 && t.Ticket == incoming.Ticket))).ToList();
        // The cross-user checks run only when a user is given.
        if (user is not null)
        {
            var guids = candidates.Select(t => t.ClientGuid).ToHashSet();
            // These closes are selected by the "mhc-" prefix, not through IsHistoryClose.
            var closeCandidates = db.CloseRecords.Where(c => c.Mt5Account == incoming.Mt5Account && c.ClientGuid.StartsWith("mhc-")).ToList();
            // Another user's history close at this ticket makes the download a silent no-op.
            if (closeCandidates.Any(c => IsOtherUsersPosition(c, user, incoming.Ticket)))
                return;
            // Any close that is not this user's and touches the ticket, a candidate GUID or the
            // ticket in its metadata throws.
            if (closeCandidates.Any(c => c.ClientGuid != Mt5HistoryIdentity.Close(user, c.Mt5Account, c.Ticket) &&
                (c.Ticket == incoming.Ticket || guids.Contains(c.TradeGuid ?? "") ||
                 Mt5HistoryCloseMetadata.Decode(c.CloseReason) is { } m && m.OrderTickets.Contains(incoming.Ticket))))
                throw new InvalidDataException("下载交易与其他登录用户的本机历史冲突");
        }
        EnsureCompatible(candidates.Select(t => t.AnalysisGuid).Append(incoming.AnalysisGuid), "分析关联");
        EnsureCompatible(candidates.Select(t => t.CopyLeaderCode).Append(incoming.CopyLeaderCode), "跟单来源");
        // The survivor is the trade with the same GUID, else the first candidate returned by the
        // query. With no candidate, the incoming record is inserted already marked uploaded.
        var local = candidates.FirstOrDefault(t => t.ClientGuid == incoming.ClientGuid) ?? candidates.FirstOrDefault();
        if (local is null) { incoming.Uploaded = true; db.TradeRecords.Add(incoming); }
        else
        {
            var oldGuids = candidates.Select(t => t.ClientGuid).ToList();
            // Closes of every candidate are relinked to the incoming GUID. History closes also
            // record the old GUIDs and tickets, and they pass null raw times so the stored times
            // are kept.
            foreach (var close in db.CloseRecords.Where(c => c.Mt5Account == incoming.Mt5Account && oldGuids.Contains(c.TradeGuid)))
            {
                if (Mt5HistoryIdentity.IsHistoryClose(close.ClientGuid))
                    close.CloseReason = MergeMetadata(new[] { close }, candidates.Select(t => t.Ticket),
                        oldGuids.Append(incoming.ClientGuid), null, null);
                close.TradeGuid = incoming.ClientGuid;
            }
            local.ClientGuid = incoming.ClientGuid;
            // Server economics replace local ones only when no unuploaded local history close
            // exists at this ticket. Otherwise local data that is still pending wins.
            if (!db.CloseRecords.Any(c => c.Mt5Account == incoming.Mt5Account && c.Ticket == incoming.Ticket && !c.Uploaded && c.ClientGuid.StartsWith("mhc-")))
            {
                local.Symbol = incoming.Symbol; local.Side = incoming.Side; local.Volume = incoming.Volume; local.OpenPrice = incoming.OpenPrice;
                local.Sl = incoming.Sl; local.Tp = incoming.Tp;
                local.OpenedAtUtc = incoming.OpenedAtUtc;
                local.Uploaded = true;
            }
            // Null labels take the incoming value first, then a candidate's. For analysis and copy
            // source, an empty string counts as a value.
            local.AnalysisGuid ??= incoming.AnalysisGuid ?? candidates.Select(t => t.AnalysisGuid).FirstOrDefault(s => s is not null);
            local.CopyLeaderCode ??= incoming.CopyLeaderCode ?? candidates.Select(t => t.CopyLeaderCode).FirstOrDefault(s => s is not null);
            local.Comment ??= incoming.Comment ?? candidates.Select(t => t.Comment).FirstOrDefault(s => !string.IsNullOrEmpty(s));
            db.TradeRecords.RemoveRange(candidates.Where(t => t != local));
        }
        db.SaveChanges(); tx.Commit();
    }

    /// <summary>
    /// Merges a downloaded close. History closes must match this user's computed GUID, and other
    /// closes go through MergeLegacyClose.
    /// </summary>
    public static void MergeDownloadedClose(CloseRecord incoming, string? user = null)
    {
        using var db = new AppDbContext(); using var tx = db.Database.BeginTransaction();
        db.Database.ExecuteSqlRaw("UPDATE trade_records SET Uploaded = Uploaded WHERE Id = -1");
        bool serverHistory = Mt5HistoryIdentity.IsHistoryClose(incoming.ClientGuid);
        if (serverHistory && user is not null && incoming.ClientGuid != Mt5HistoryIdentity.Close(user, incoming.Mt5Account, incoming.Ticket))
            throw new InvalidDataException("下载历史平仓身份与当前登录用户不一致");
        if (!serverHistory)
        {
            // The legacy merge shares this context and transaction and is committed here.
            MergeLegacyClose(db, incoming);
            db.SaveChanges(); tx.Commit(); return;
        }
        var metadata = Mt5HistoryCloseMetadata.Decode(incoming.CloseReason);
        // Tickets and GUIDs start from the incoming close and its metadata. Non-positive tickets
        // and blank GUIDs are dropped.
        var tickets = (metadata?.OrderTickets ?? Array.Empty<long>()).Append(incoming.Ticket).Where(t => t > 0).ToHashSet();
        var guids = (metadata?.TradeGuids ?? Array.Empty<string>()).Append(incoming.TradeGuid ?? "").Where(g => !string.IsNullOrWhiteSpace(g)).ToHashSet();
        var accountCloses = db.CloseRecords.Where(c => c.Mt5Account == incoming.Mt5Account).ToList();
        // Another user's history close at this ticket makes the download a silent no-op.
        if (user is not null && accountCloses.Any(c => IsOtherUsersPosition(c, user, incoming.Ticket)))
            return;
        var closes = accountCloses.Where(c =>
            c.ClientGuid == incoming.ClientGuid || tickets.Contains(c.Ticket) || guids.Contains(c.TradeGuid ?? "")).ToList();
        // Metadata of the first matched closes widens the tickets and GUIDs. Trades are then found
        // with the widened sets, and the closes are selected again with the trade GUIDs added. The
        // widening runs once.
        var metadataList = closes.Select(c => Mt5HistoryCloseMetadata.Decode(c.CloseReason))
            .OfType<Mt5HistoryCloseMetadata>().ToList();
        tickets.UnionWith(metadataList.SelectMany(m => m.OrderTickets));
        guids.UnionWith(metadataList.SelectMany(m => m.TradeGuids));
        var tradeCandidates = db.TradeRecords.Where(t => t.Mt5Account == incoming.Mt5Account).AsEnumerable()
            .Where(t => tickets.Contains(t.Ticket) || guids.Contains(t.ClientGuid)).ToList();
        guids.UnionWith(tradeCandidates.Select(t => t.ClientGuid));
        closes = accountCloses.Where(c => c.ClientGuid == incoming.ClientGuid || tickets.Contains(c.Ticket) || guids.Contains(c.TradeGuid ?? "")).ToList();
        // Only the incoming close's own history GUID may appear among the matched history closes.
        if (closes.Any(c => Mt5HistoryIdentity.IsHistoryClose(c.ClientGuid) && c.ClientGuid != incoming.ClientGuid))
            throw new InvalidDataException("下载历史平仓与其他登录用户的本机历史冲突");
        EnsureCompatible(tradeCandidates.Select(t => t.AnalysisGuid), "分析关联");
        EnsureCompatible(tradeCandidates.Select(t => t.CopyLeaderCode), "跟单来源");
        // Every linked close must point to one of the matched trades.
        if (closes.Any(c => !string.IsNullOrEmpty(c.TradeGuid) &&
            !tradeCandidates.Any(t => t.ClientGuid == c.TradeGuid))) throw new InvalidDataException("同仓位平仓记录关联到其他交易，未导入");
        guids.UnionWith(closes.Select(c => c.TradeGuid).OfType<string>());
        var canonicalTrade = tradeCandidates.FirstOrDefault(t => t.ClientGuid == incoming.TradeGuid);
        // Past the legacy branch serverHistory is always true, so a missing trade for
        // incoming.TradeGuid always throws.
        if (serverHistory && canonicalTrade is null)
            throw new InvalidDataException("服务端历史平仓记录缺少对应开仓交易");
        if (canonicalTrade is not null)
        {
            // The surviving trade fills null labels from the other candidates, which are then
            // deleted.
            canonicalTrade.AnalysisGuid ??= tradeCandidates.Select(t => t.AnalysisGuid).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            canonicalTrade.CopyLeaderCode ??= tradeCandidates.Select(t => t.CopyLeaderCode).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            canonicalTrade.Comment ??= tradeCandidates.Select(t => t.Comment).FirstOrDefault(s => !string.IsNullOrWhiteSpace(s));
            db.TradeRecords.RemoveRange(tradeCandidates.Where(t => t != canonicalTrade));
        }
        // An unuploaded history close is preferred, because it holds local data not yet sent.
        // After it come the close with the same GUID, then any history close, then any close.
        var local = closes.FirstOrDefault(c => Mt5HistoryIdentity.IsHistoryClose(c.ClientGuid) && !c.Uploaded) ??
                    closes.FirstOrDefault(c => c.ClientGuid == incoming.ClientGuid) ??
                    closes.FirstOrDefault(c => Mt5HistoryIdentity.IsHistoryClose(c.ClientGuid)) ?? closes.FirstOrDefault();
        // Server economics replace the local ones only when no unuploaded history close exists.
        // Otherwise only the identity and links are updated.
        bool activeServerRecord = closes.Any(c => Mt5HistoryIdentity.IsHistoryClose(c.ClientGuid) && !c.Uploaded);
        bool canonicalServerCurrent = serverHistory && !activeServerRecord;
        // With no local match, the incoming close is inserted marked uploaded.
        if (local is null) { local = incoming; local.Uploaded = true; db.CloseRecords.Add(local); }
        else
        {
            if (serverHistory) local.ClientGuid = incoming.ClientGuid;
            local.Ticket = incoming.Ticket;
            local.TradeGuid = incoming.TradeGuid;
            if (canonicalServerCurrent)
            {
                local.ClosePrice = incoming.ClosePrice;
                local.ClosedAtUtc = incoming.ClosedAtUtc;
                local.RealizedProfit = incoming.RealizedProfit;
                local.ClosedVolume = incoming.ClosedVolume;
                local.Status = incoming.Status;
                local.Uploaded = true;
            }
            db.CloseRecords.RemoveRange(closes.Where(c => c != local));
        }
        // The incoming close is merged too, so its own metadata and plain reason are kept. Raw
        // times come from the incoming metadata when they are non-blank. No new costs are passed,
        // so only stored costs are merged.
        local.CloseReason = MergeMetadata(closes.Append(incoming), tickets, guids.Append(incoming.TradeGuid ?? ""),
                                          metadata?.RawOpenTime, metadata?.RawCloseTime);
        db.SaveChanges(); tx.Commit();
    }

    private static void MergeLegacyClose(AppDbContext db, CloseRecord incoming)
    {
        // Any history close related by ticket, trade GUID or metadata makes a legacy close a
        // silent no-op.
        var existing = db.CloseRecords.Where(c => c.Mt5Account == incoming.Mt5Account).ToList();
        if (existing.Where(c => Mt5HistoryIdentity.IsHistoryClose(c.ClientGuid))
            .Any(c => c.Ticket == incoming.Ticket || c.TradeGuid == incoming.TradeGuid ||
                      Mt5HistoryCloseMetadata.Decode(c.CloseReason) is { } m &&
                      (m.OrderTickets.Contains(incoming.Ticket) || m.TradeGuids.Contains(incoming.TradeGuid ?? ""))))
            return;
        var candidates = existing.Where(c => c.ClientGuid == incoming.ClientGuid ||
                                             (incoming.Ticket > 0 && c.Ticket == incoming.Ticket)).ToList();
        // A candidate linked to a different non-empty trade GUID throws.
        if (candidates.Any(c => !string.IsNullOrEmpty(c.TradeGuid) && c.TradeGuid != incoming.TradeGuid))
            throw new InvalidDataException("下载平仓记录关联冲突");
        var local = candidates.FirstOrDefault();
        if (local is null) { incoming.Uploaded = true; db.CloseRecords.Add(incoming); return; }
        // Newer local state is never regressed. A stored Closed is not replaced by an incoming
        // Open, and a stored volume larger by more than 1e-9 is kept. Example: stored 0.5 against
        // incoming 0.3 is kept.
        if ((local.Status == CloseRecordStatus.Closed && incoming.Status == CloseRecordStatus.Open) ||
            local.ClosedVolume > incoming.ClosedVolume + 1e-9) return;
        // All fields are overwritten, and CloseReason is replaced wholesale rather than merged.
        local.ClientGuid = incoming.ClientGuid; local.TradeGuid = incoming.TradeGuid; local.ClosePrice = incoming.ClosePrice;
        local.ClosedAtUtc = incoming.ClosedAtUtc; local.RealizedProfit = incoming.RealizedProfit; local.ClosedVolume = incoming.ClosedVolume;
        local.Status = incoming.Status; local.CloseReason = incoming.CloseReason; local.Uploaded = true;
        db.CloseRecords.RemoveRange(candidates.Where(c => c != local));
    }

    /// <summary>Returns only closes this local database has never acknowledged.</summary>
    public IReadOnlyList<Mt5HistoryTrade> Pending(string user, long account)
    {
        // The read-only context builds upload payloads from this user's unuploaded history closes
        // and their linked trades.
        using var db = new AppDbContext();
        // ToDictionary throws if two trades of the account share a ClientGuid.
        var trades = db.TradeRecords.AsNoTracking().Where(t => t.Mt5Account == account).ToDictionary(t => t.ClientGuid);
        // The prefix filter runs in the database, while the exact per-user GUID check runs in
        // memory.
        return db.CloseRecords.AsNoTracking().Where(c => c.Mt5Account == account && !c.Uploaded && c.ClientGuid.StartsWith("mhc-")).ToList()
            .Where(c => c.ClientGuid == Mt5HistoryIdentity.Close(user, account, c.Ticket)).Select(c =>
            {
                // Closes without a linked trade, close price or profit are skipped rather than
                // sent incomplete.
                if (c.TradeGuid is null || !trades.TryGetValue(c.TradeGuid, out var t) || c.ClosePrice is null || c.RealizedProfit is null) return null;
                // PositionId comes from the trade's ticket. Order tickets, costs and raw times
                // come from the metadata and are empty when it does not decode.
                var metadata = Mt5HistoryCloseMetadata.Decode(c.CloseReason); return new Mt5HistoryTrade {
                Mt5Account = account, PositionId = t.Ticket, TradeGuid = t.ClientGuid,
                OrderTickets = metadata?.OrderTickets ?? Array.Empty<long>(), Symbol = t.Symbol, Side = t.Side, Volume = t.Volume, OpenPrice = t.OpenPrice,
                ClosePrice = c.ClosePrice.Value, Profit = c.RealizedProfit.Value, OpenedAtUtc = t.OpenedAtUtc,
                ClosedAtUtc = c.ClosedAtUtc, Costs = metadata?.Costs, RawOpenTime = metadata?.RawOpenTime ?? "", RawCloseTime = metadata?.RawCloseTime ?? "",
                AnalysisGuid = t.AnalysisGuid, CopyLeaderCode = t.CopyLeaderCode, Comment = t.Comment};
            }).OfType<Mt5HistoryTrade>().ToList();
    }
}
