namespace AiTrader.Models;

public enum ConflictDecision
{
    /// <summary>Nothing newer on the server: the local settings stay and are uploaded later.</summary>
    KeepLocal,
    /// <summary>The server holds a newer version: the user chooses which one to keep.</summary>
    Prompt,
}

/// <summary>Decides what to do when an MT5 account's settings exist both here and on the server.</summary>
public static class AccountConfigConflict
{
    public static ConflictDecision Decide(bool serverExists, long serverVersion, long localVersion) =>
        serverExists && serverVersion > localVersion ? ConflictDecision.Prompt : ConflictDecision.KeepLocal;
}
