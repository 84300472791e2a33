using UnityEngine;
using System.Collections;
using Mirror;

[AddComponentMenu("")]
public class MatchNetworkManager : NetworkManager
{
    public static MatchNetworkManager instance;
    NetworkManager manager;    

    #region MonoBehaviour Overrides

    public override void Awake()
    {
        // Create singleton
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;

        base.Awake();

        DontDestroyOnLoad(gameObject);
    }

    void OnEnable()
    {
        manager = GetComponent<NetworkManager>();
    }
    #endregion

    #region Server System Callbacks

    public override void OnServerReady(NetworkConnectionToClient conn)
    {
        base.OnServerReady(conn);
        NetworkController.instance.OnServerReady(conn);
    }

    public override void OnServerDisconnect(NetworkConnectionToClient conn)
    {
        StartCoroutine(DoServerDisconnect(conn));
    }

    private IEnumerator DoServerDisconnect(NetworkConnectionToClient conn)
    {
        yield return NetworkController.instance.OnServerDisconnect(conn);

        base.OnServerDisconnect(conn);
    }
    #endregion

    #region Client System Callbacks

    /// <summary>
    /// Called on client when connected to server.
    /// <para>This is invoked on clients when the client has successfully connected to the server. This is only called on clients and not on the host.</para>
    /// </summary>
    public override void OnClientConnect()
    {
        base.OnClientConnect();
        NetworkController.instance.OnClientConnect();
    }

    /// <summary>
    /// Called on clients when disconnected from a server.
    /// <para>This is called on the client when it disconnects from the server. Override this function to decide what happens when the client disconnects.</para>
    /// </summary>
    public override void OnClientDisconnect()
    {
        NetworkController.instance.OnClientDisconnect();

        base.OnClientDisconnect();
    }
    #endregion

    #region Start & Stop Callbacks

    public override void OnStartServer()
    {
        NetworkController.instance.OnStartServer();
    }

    public override void OnStartClient()
    {
        NetworkController.instance.OnStartClient();
    }

    // This is invoked when a server is stopped - including when a host is stopped.
    public override void OnStopServer()
    {
        NetworkController.instance.OnStopServer();
    }

    // This is called when a client is stopped.
    public override void OnStopClient()
    {
        NetworkController.instance.OnStopClient();
    }
    #endregion

    public void StartConnect()
    {
        manager.StartClient();

    }
}

public class ListViewMatch
{
    public string Id { get; set; }

    public string CurrentPlayers { get; set; }

    public string MaxPlayers { get; set; }
}
