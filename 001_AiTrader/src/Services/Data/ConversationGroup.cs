/*
 * Plain data holder for one conversation's id, first prompt, turn count and last start time.
 */
using Microsoft.EntityFrameworkCore;

namespace AiTrader.Services.Data;

public sealed class ConversationGroup
{
    public string ConversationId { get; set; } = "";
    public string FirstPrompt { get; set; } = "";
    public int TurnCount { get; set; }
    public DateTime LastStartedAt { get; set; }
}
