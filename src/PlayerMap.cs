/*
 * Pairs a Rewired player id with the Guid created when that player joined.
 */
using System;

public class PlayerMap
{
    public int RewiredPlayerId
    {
        get;
        set;
    }

    public Guid RandomId
    {
        get;
        set;
    }
}
