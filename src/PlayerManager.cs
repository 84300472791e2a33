using System;
using UnityEngine;
using Mirror;

public class PlayerManager : NetworkBehaviour
{
    private readonly SyncList<GameObject> playersList = new SyncList<GameObject>();

    [SerializeField]
    public GameObject playerPrefab;

    public override void OnStartAuthority()
    {
        NetworkController.instance.PlayerManager = this;
    }

    [Command]
    public void CmdAddPlayer(Guid matchId, Guid randomId)
    {
        GameObject gameObject = UnityEngine.Object.Instantiate(playerPrefab);
        gameObject.GetComponent<PlayerData>().playerIndex = NetworkController.instance.playerIndex;
        NetworkController.instance.playerIndex++;

        gameObject.GetComponent<NetworkMatch>().matchId = matchId;

        NetworkServer.Spawn(gameObject, connectionToClient);

        playersList.Add(gameObject);

        // Assign response sub player id
        int playerId = NetworkController.instance.AddSubPlayer(connectionToClient, matchId, randomId);

        // Return new sub player id
        PlayerAdded(connectionToClient, playerId);
    }

    // This is a target RPC as it is only invoked on the client that owns the connection
    [TargetRpc]
    private void PlayerAdded(NetworkConnection conn, int playerId)
    {

    }

    [Command]
    public void CmdRemovePlayer()
    {
    }
}
