/*
 * Defines the request and response shapes for uploading closed MT5 positions, along with two
 * helpers. Close metadata is packed into one prefixed JSON string by Encode and read back by
 * Decode. DisplayReason uses Decode to turn a stored value into readable text. Mt5HistoryIdentity
 * derives fixed trade and close identifiers from user, account and position, so the same position
 * always maps to the same ids.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace AiTrader.Protocol;
/// <summary>
/// Profit is JsonRequired, so deserializing a trade whose JSON lacks it throws instead of
/// defaulting to zero.
/// </summary>
public sealed record Mt5HistoryTrade{public long Mt5Account{get;init;}public long PositionId{get;init;}public long[] OrderTickets{get;init;}=Array.Empty<long>();public string Symbol{get;init;}=string.Empty;public string Side{get;init;}=string.Empty;public double Volume{get;init;}public double OpenPrice{get;init;}public double ClosePrice{get;init;}[JsonRequired]public double Profit{get;init;}public Mt5TradingCosts? Costs{get;init;}public DateTime OpenedAtUtc{get;init;}public DateTime ClosedAtUtc{get;init;}public string RawOpenTime{get;init;}=string.Empty;public string RawCloseTime{get;init;}=string.Empty;public string? Comment{get;init;}public string? TradeGuid{get;init;}public string? AnalysisGuid{get;init;}public string? CopyLeaderCode{get;init;}}
public sealed record Mt5HistoryUploadRequest(List<Mt5HistoryTrade> Trades);
public sealed record Mt5HistoryUploadResponse(List<Mt5HistoryUploadResult> Results);
public sealed record Mt5HistoryUploadResult(long PositionId, string? TradeGuid, string CloseGuid, string? Error=null, Mt5HistoryTrade? Trade=null);
public sealed record Mt5HistoryCloseMetadata
{
 /// <summary>
 /// Decode and DisplayReason recognise encoded metadata only by this exact, case-sensitive prefix.
 /// </summary>
 const string Prefix="MT5H1:";
 public Mt5TradingCosts? Costs{get;init;}
 public long[] OrderTickets{get;init;}=Array.Empty<long>();
 public string[] TradeGuids{get;init;}=Array.Empty<string>();
 public string[] Reasons{get;init;}=Array.Empty<string>();
 public string RawOpenTime{get;init;}=string.Empty;
 public string RawCloseTime{get;init;}=string.Empty;
 public string Encode()=>Prefix+JsonSerializer.Serialize(this);
 public static Mt5HistoryCloseMetadata? Decode(string? value)
 {
  // A null value or one without the prefix yields null rather than an error.
  if(value?.StartsWith(Prefix,StringComparison.Ordinal)!=true)return null;
  try
  {
   var item=JsonSerializer.Deserialize<Mt5HistoryCloseMetadata>(value[Prefix.Length..]);
   // Explicit JSON nulls override the property initializers, so null arrays are swapped for empty
   // ones and callers can iterate without checks.
   return item is null?null:item with{OrderTickets=item.OrderTickets??Array.Empty<long>(),TradeGuids=item.TradeGuids??Array.Empty<string>(),Reasons=item.Reasons??Array.Empty<string>()};
  }
  catch(JsonException){return null;}
 }
 public static string DisplayReason(string? value)
 {
  // Unprefixed values, including null, pass through unchanged. Prefixed values become their
  // reasons joined by " / ", falling back to a fixed label when none decode.
  return value?.StartsWith(Prefix,StringComparison.Ordinal)==true
   ?string.Join(" / ",Decode(value)?.Reasons??Array.Empty<string>())is{Length:>0} text?text:"MT5历史"
   :value;
 }
}
public static class Mt5HistoryIdentity
{
 public static string Trade(string user,long account,long position)=>Make("mht-",user,account,position);
 public static string Close(string user,long account,long position)=>Make("mhc-",user,account,position);
 public static bool IsHistoryTrade(string? guid)=>guid?.StartsWith("mht-",StringComparison.Ordinal)==true;
 public static bool IsHistoryClose(string? guid)=>guid?.StartsWith("mhc-",StringComparison.Ordinal)==true;
 static string Make(string prefix,string user,long account,long position)
 {
  // Serializing the three parts as a JSON array keeps the field boundaries unambiguous. Trimming
  // and lowercasing the user makes " Bob" and "bob" give the same id.
  var value=JsonSerializer.Serialize(new[]{user.Trim().ToLowerInvariant(),account.ToString(CultureInfo.InvariantCulture),position.ToString(CultureInfo.InvariantCulture)});
  // The first 32 hex characters, 128 bits of the SHA-256, are kept, giving a 36-character id such
  // as "mht-" plus 32 lowercase hex digits.
  return prefix+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..32].ToLowerInvariant();
 }
}
