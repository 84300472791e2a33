/*
 * Serializable records of a network player's index and match Guid, plus the local sub-players it
 * carries and their ready flags.
 */
using System;
using System.Collections.Generic;
using Mirror;

[Serializable]
public class PlayerInfo
{
    public int playerIndex;
    public Guid matchId;

    public List<SubPlayerInfo> subPlayersInfo = new List<SubPlayerInfo>();
}

[Serializable]
public class SubPlayerInfo
{
    public Guid randomId;
    public int playerId;
    public string playerName; 
    public bool ready;
}
