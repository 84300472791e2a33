/*
 * Polls every Rewired player each frame for a JoinGame press and registers each press as a new
 * local player. On a join, that player's Assignment maps are switched off and its Default maps on.
 * A pair of Rewired id and new Guid is then stored and the UI is told. PlayerCanAssign turns the
 * Assignment maps on or off for all players at once.
 */
using System.Collections.Generic;
using System;
using UnityEngine;
using Rewired;

[AddComponentMenu("")]
public class PlayersAssignment : MonoBehaviour
{
    public static PlayersAssignment instance;

    public List<PlayerMap> PlayerMaps = new List<PlayerMap>();

    void Awake()
    {
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;

        DontDestroyOnLoad(gameObject);
    }

    void Update()
    {
        for (int i = 0; i < ReInput.players.playerCount; i++)
        {
            if (ReInput.players.GetPlayer(i).GetButtonDown("JoinGame"))
            {
                AssignNewPlayer(i);
            }
        }
    }

    private void AssignNewPlayer(int rewiredPlayerId)
    {
        // Creates a new Guid
        Guid randomId = Guid.NewGuid();

        Player player = ReInput.players.GetPlayer(rewiredPlayerId);

        // Assignment maps are disabled before Default maps are enabled for this one player only.
        player.controllers.maps.SetMapsEnabled(false, "Assignment");
        player.controllers.maps.SetMapsEnabled(true, "Default");

        PlayerMaps.Add(new PlayerMap() { RewiredPlayerId = rewiredPlayerId, RandomId = randomId });

        // Post that there is a new player
        UI.instance.NotifyNewPlayer(rewiredPlayerId, randomId);
    }

    /// <summary>
    /// True enables and false disables the Assignment category for every Rewired player, including
    /// ones that have already joined.
    /// </summary>
    public void PlayerCanAssign(bool value)
    {
        // Enable Assignment map category in all Players
        foreach (Player player in ReInput.players.Players)
        {
            player.controllers.maps.SetMapsEnabled(value, "Assignment");
        }
    }
}
