/*
 * Immutable state of one live calendar-follow order: its tag, direction, submit time and price
 * steps, plus defaulted position, realized result and trailing partial-close fields.
 */
using System;
using System.Text.Json;
using AiTrader.Protocol;

namespace AiTrader.Services;

internal sealed record CalendarFollowLiveOrder(
    string Tag,
    bool Buy,
    DateTime SubmittedAtUtc,
    int TrailingTriggerPoints,
    decimal Point,
    decimal TickSize,
    decimal MinimumStopDistance,
    long PositionId = 0,
    CalendarFollowPaperPosition? LastPosition = null,
    decimal RealizedNet = 0m,
    decimal? TrailingCloseVolumeBefore = null,
    bool TrailingHalfClosed = false,
    decimal OpenedVolume = 0m,
    decimal RealizedPoints = 0m,
    bool TrailingPartialCloseEnabled = false);
