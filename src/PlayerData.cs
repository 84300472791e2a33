// Vars and Code for a network Player.
using UnityEngine;
using Mirror;

public class PlayerData : NetworkBehaviour
{
    // This hook is called on all clients when
    // the server changes the value of the SyncVar.
    void OnNumberChangedHook(int _Old, int _New)
    {
        UnityEngine.Debug.Log(name + " - OnNumberChangedHook: " + playerNumber);
    }
    
    // Number of this player
    public int playerIndex = 1;

    [SyncVar(hook = nameof(OnNumberChangedHook))]
    public int playerNumber;
}
