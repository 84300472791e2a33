/*
 * Network messages as plain structs, each tagged with an operation code that fits in one byte.
 * Match messages carry a match id, a player id, match listings and player infos; play messages
 * carry a question, a player and an option. MatchInfo counts a match's players against its
 * maximum.
 */
using System;
using System.Collections.Generic;
using Mirror;

public enum ServerMatchOperation : byte
{
    /// <summary>
    /// None is 0, so a message whose operation field was never set reads as None.
    /// </summary>
    None,
    Create,
    Cancel,
    Start,
    Join,
    Leave,
    Ready,
    ChoosenAnswer
}

public enum ClientMatchOperation : byte
{
    None,
    List,
    Created,
    Cancelled,
    Joined,
    Departed,
    UpdateRoom,
    Started,
    NewQuestion,
    ChoosenAnswer
}

public struct ServerMatchMessage : NetworkMessage
{
    public ServerMatchOperation serverMatchOperation;
    public Guid matchId;
    public int playerId;
}

public struct ClientMatchMessage : NetworkMessage
{
    public ClientMatchOperation clientMatchOperation;
    public Guid matchId;
    public MatchInfo[] matchInfos;
    public List<PlayerInfo> playerInfos;
    public int assignedId;
}

public struct ServerPlayMessage : NetworkMessage
{
    public ServerMatchOperation serverMatchOperation;
    public int playerId;
    public int optionId;
}

public struct ClientPlayMessage : NetworkMessage
{
    public ClientMatchOperation clientMatchOperation;
    public Question question;
    public int playerId;
    public int optionId;
}

[Serializable]
public struct MatchInfo
{
    public Guid matchId;
    public byte players;
    public byte maxPlayers;
    public int subPlayers;
}

[Serializable]
public struct MatchPlayerData
{
    public int playerIndex;
}
