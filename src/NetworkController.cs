/*
 * Runs a lobby and matchmaking layer over Mirror. Clients send ServerMatchMessage requests to
 * create, cancel, join, leave, toggle ready or start a match. The server keeps all lobby state in
 * static dictionaries keyed by connection and match Guid, and answers with ClientMatchMessage
 * updates that the client handler applies to its own fields and to the UI. A connection must pass
 * through OnServerReady, which creates its PlayerInfo, before any match handler runs for it,
 * because those handlers index playerInfos directly. Starting a match spawns a match controller,
 * sends each member the first question, and removes the match from every lobby collection.
 */
using Mirror;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class NetworkController : MonoBehaviour
{
    /// <summary>
    /// Set by Awake to the first instance that survives; later duplicates destroy themselves.
    /// </summary>
    public static NetworkController instance;

    #region VARIAVEIS GLOBAIS
    #region VARIAVEIS INTERNAS
    // Client keep track of the match they're in.
    internal Guid localPlayerMatch = Guid.Empty;
    /// <summary>
    /// Set from the Created message when this client hosts, while localJoinedMatch is set from
    /// Joined when it is a guest. RequestReadyChange prefers the hosted id when both are set.
    /// </summary>
    internal Guid localJoinedMatch = Guid.Empty;

    /// <summary>
    /// Server side, this maps only hosting connections to the match they created. Guests are
    /// tracked through PlayerInfo.matchId and matchConnections instead. Entries are removed on
    /// cancel, on start and when the host disconnects.
    /// </summary>
    internal static readonly Dictionary<NetworkConnectionToClient, Guid> playerMatches = new Dictionary<NetworkConnectionToClient, Guid>();
    /// <summary>
    /// Matches still listed in the lobby. Entries are read, changed and written back, as in
    /// OnServerJoinMatch. On the client, the List message replaces the contents with the server's
    /// snapshot.
    /// </summary>
    internal static readonly Dictionary<Guid, MatchInfo> openMatches = new Dictionary<Guid, MatchInfo>();
    /// <summary>
    /// Members of each match, including the host, whom OnServerCreateMatch adds first. Rosters sent
    /// to clients are built from these sets.
    /// </summary>
    internal static readonly Dictionary<Guid, HashSet<NetworkConnectionToClient>> matchConnections = new Dictionary<Guid, HashSet<NetworkConnectionToClient>>();
    /// <summary>
    /// Filled in OnServerReady and removed only on disconnect. Handlers index it with [conn], so a
    /// connection without an entry throws KeyNotFoundException.
    /// </summary>
    internal static readonly Dictionary<NetworkConnection, PlayerInfo> playerInfos = new Dictionary<NetworkConnection, PlayerInfo>();
    /// <summary>
    /// Connections that receive broadcast match lists. Entries are added on ready and removed only
    /// on disconnect, so players inside a match keep getting list updates.
    /// </summary>
    internal static readonly List<NetworkConnectionToClient> waitingConnections = new List<NetworkConnectionToClient>();

    // Storing the match the client wishes to join.
    public Guid matchId = Guid.Empty;
    /// <summary>
    /// Changed only by SelectMatch, which accepts only ids present in the current openMatches.
    /// </summary>
    internal Guid selectedMatch = Guid.Empty;
    #endregion

    public bool isHost;
    /// <summary>
    /// On the server this is the next index to hand out: it starts at 1 and grows with each ready
    /// connection, so the third ready connection gets 3. On a client it is overwritten with
    /// assignedId from Created or Joined.
    /// </summary>
    public int playerIndex = 1;
    /// <summary>
    /// Copied into each new MatchInfo. OnServerJoinMatch rejects a join once players reaches this
    /// value.
    /// </summary>
    public byte maxPlayers = 8;

    /// <summary>
    /// The client's copy of the room roster. Created, Joined and UpdateRoom replace it before
    /// UI.UpdateRoom redraws.
    /// </summary>
    public List<PlayerInfo> clientPlayersInfos = new List<PlayerInfo>();

    /// <summary>
    /// Instantiated and spawned by OnServerStartMatch, which reads NetworkMatch and MatchController
    /// components from it.
    /// </summary>
    public GameObject matchControllerPrefab;
    #endregion

    public PlayerManager PlayerManager;
    /// <summary>
    /// Raised at the start of OnServerDisconnect. The MatchController of each started match
    /// subscribes to it.
    /// </summary>
    public event Action<NetworkConnectionToClient> OnPlayerDisconnected;

    // ===================================== //

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        // Statics outlive a play session when the domain is not reloaded. Clearing them at
        // subsystem registration empties them before any scene loads. Unlike InitializeData, this
        // also clears playerInfos.
        playerMatches.Clear();
        openMatches.Clear();
        matchConnections.Clear();
        playerInfos.Clear();
        waitingConnections.Clear();
    }

    // MonoBehaviour singleton
    void Awake()
    {
        // A second controller, for example from a scene loaded later, removes itself so the static
        // instance stays unique.
        if (instance != null && instance != this)
        {
            Destroy(gameObject);
            return;
        }
        instance = this;
        // Keeps the controller, and the coroutines it starts, alive across scene changes.
        DontDestroyOnLoad(gameObject);
    }

    void OnEnable()
    {
        // Every enable resets the match bookkeeping, not only the first one.
        InitializeData();
    }

    internal void InitializeData()
    {
        // playerInfos and playerIndex are left untouched, so player records and the index counter
        // survive this reset.
        playerMatches.Clear();
        openMatches.Clear();
        matchConnections.Clear();
        waitingConnections.Clear();

        localPlayerMatch = Guid.Empty;
        localJoinedMatch = Guid.Empty;
    }

    void ResetCanvas()
    {
        InitializeData();
    }

    #region UTILS

    #region CLIENT CALLS TO SERVER
    [ClientCallback]
    public void SelectMatch(Guid matchId)
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - SelectMatch");

        if (matchId == Guid.Empty)
        {
            selectedMatch = Guid.Empty;
            return;
        }

        // An id not found in the last received list leaves the previous selection in place.
        if (!openMatches.Keys.Contains(matchId))
            return;

        selectedMatch = matchId;
    }

    [ClientCallback]
    public void RequestCreateMatch()
    {
        if (!NetworkClient.active) return;
        Debug.Log("DEBUG - NetworkController - RequestCreateMatch");

        // No match id is sent; the server generates it and makes the sender the host.
        NetworkClient.Send(new ServerMatchMessage
        {
            serverMatchOperation = ServerMatchOperation.Create
        }, Channels.Reliable);
    }

    [ClientCallback]
    public void RequestCancelMatch()
    {
        if (!NetworkClient.active) return;
        Debug.Log("DEBUG - NetworkController - RequestCancelMatch");

        // Only a client that hosts sends this, and the server checks playerMatches again.
        if (localPlayerMatch == Guid.Empty)
            return;

        NetworkClient.Send(new ServerMatchMessage
        {
            serverMatchOperation = ServerMatchOperation.Cancel
        }, Channels.Reliable);
    }

    [ClientCallback]
    public void RequestJoinMatch(string matchId)
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - RequestJoinMatch");

        // A string that does not parse as a Guid is dropped without contacting the server.
        if (!Guid.TryParse(matchId, out Guid joinMatchId)) return;

        NetworkClient.Send(new ServerMatchMessage
        {
            serverMatchOperation = ServerMatchOperation.Join,
            matchId = joinMatchId
        }, Channels.Reliable);
    }

    [ClientCallback]
    public void RequestLeaveMatch()
    {
        if (!NetworkClient.active) return;
        Debug.Log("DEBUG - NetworkController - RequestLeaveMatch");

        // Only a guest, with localJoinedMatch set, sends a leave request from here.
        if (localJoinedMatch == Guid.Empty) return;

        NetworkClient.Send(new ServerMatchMessage
        {
            serverMatchOperation = ServerMatchOperation.Leave,
            matchId = localJoinedMatch
        }, Channels.Reliable);
    }

    [ClientCallback]
    public void RequestReadyChange(int playerId)
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - RequestReadyChange");

        if (localPlayerMatch == Guid.Empty && localJoinedMatch == Guid.Empty)
            return;

        // For example, a host has localPlayerMatch set and localJoinedMatch empty, so its own
        // match id is sent. playerId names a sub-player of this connection, not the connection
        // itself.
        Guid localMatch = localPlayerMatch != Guid.Empty ? localPlayerMatch : localJoinedMatch;
        Debug.Log(String.Format("Enviando ServerMatchOperation.Ready: {0}", playerId));
        NetworkClient.Send(new ServerMatchMessage
        {
            serverMatchOperation = ServerMatchOperation.Ready,
            matchId = localMatch,
            playerId = playerId
        }, Channels.Reliable);
    }

    [ClientCallback]
    public void RequestStartMatch()
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - RequestStartMatch");

        // Only a hosting client may request a start; the server checks playerMatches again.
        if (localPlayerMatch == Guid.Empty)
            return;

        NetworkClient.Send(new ServerMatchMessage
        {
            serverMatchOperation = ServerMatchOperation.Start
        }, Channels.Reliable);
    }

    [ClientCallback]
    public void OnMatchEnded()
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - OnMatchEnded");

        // Clearing both ids makes the guards in the request methods treat the client as outside
        // any match.
        localPlayerMatch = Guid.Empty;
        localJoinedMatch = Guid.Empty;
        ShowLobbyView();
    }

    [ClientCallback]
    public void ChoosenAnswer(int playerId, int optionId)
    {
        if (!NetworkClient.active) return;
        Debug.Log(string.Format("DEBUG - NetworkController - ChoosenAnswer - PlayerId: {0} - Option: {1}", playerId, optionId));

        // Sent as a ServerPlayMessage, so it does not pass through OnServerMatchMessage, the
        // handler registered in OnStartServer.
        NetworkClient.Send(new ServerPlayMessage
        {
            serverMatchOperation = ServerMatchOperation.ChoosenAnswer,
            playerId = playerId,
            optionId = optionId
        }, Channels.Reliable);
    }
    #endregion

    #region SERVER SYSTEM CALLBACKS
    [ServerCallback]
    internal void OnStartServer()
    {
        if (!NetworkServer.active) return;
        Debug.Log("DEBUG - NetworkController - OnStartServer");
        // State is cleared before the handler is registered, so no message is processed against
        // stale dictionaries.
        InitializeData();

        NetworkServer.RegisterHandler<ServerMatchMessage>(OnServerMatchMessage);
    }

    [ServerCallback]
    internal void OnServerReady(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active) return;
        Debug.Log("DEBUG - NetworkController - OnServerReady");

        // Joining the waiting list means this connection receives every later match-list
        // broadcast.
        waitingConnections.Add(conn);

        // Dictionary.Add throws if the connection already has an entry, so each connection must
        // become ready only once. The current index is stored and then advanced.
        playerInfos.Add(conn, new PlayerInfo { playerIndex = playerIndex });
        playerIndex++;

        // Broadcasts to every waiting connection, the new one included.
        SendMatchList();
    }

    [ServerCallback]
    internal IEnumerator OnServerDisconnect(NetworkConnectionToClient conn)
    {
        // As an iterator, nothing here runs until the caller iterates it, for example through
        // StartCoroutine.
        if (!NetworkServer.active) yield break;

        Debug.Log("DEBUG - NetworkController - OnServerDisconnect");

        // Fired before any dictionary changes, so subscribers still find the connection's records.
        OnPlayerDisconnected?.Invoke(conn);

        // 1) Se a conexão estava HOSPEDANDO uma partida, encerre a partida inteira
        if (playerMatches.TryGetValue(conn, out Guid hostMatchId))
        {
            // remove o registro de hospedagem
            playerMatches.Remove(conn);     // dono/host não está mais na sala
            // A disconnecting host closes the whole match. Every member, the host included, has
            // its matchId cleared and receives Departed.
            openMatches.Remove(hostMatchId);      // remove a sala da lista pública

            // avisa quem ainda estava na sala para sair dela
            foreach (var member in matchConnections[hostMatchId])
            {
                // The host's own connection is among the members and still has its PlayerInfo,
                // because playerInfos is cleaned only at the end.
                var memberInfo = playerInfos[member];
                memberInfo.matchId = Guid.Empty;
                playerInfos[member] = memberInfo;
                member.Send(new ClientMatchMessage { clientMatchOperation = ClientMatchOperation.Departed });
            }
            // The member set goes with the match, so the guest branch below cannot find it for a
            // host.
            matchConnections.Remove(hostMatchId);
        }

        // remove esta conexão de todas as salas
        foreach (var match in matchConnections)
        {
            // Removes the connection from whatever member set still holds it, which covers the
            // guest case.
            match.Value.Remove(conn);
        }

        // 2) Se ele estava dentro de uma sala (convidado), atualiza a sala
        if (playerInfos.TryGetValue(conn, out PlayerInfo info) && info.matchId != Guid.Empty)
        {
            // conta 1 jogador a menos na sala
            if (openMatches.TryGetValue(info.matchId, out MatchInfo matchInfo))
            {
                // For a host, the loop above already cleared matchId, so this branch runs only for
                // guests. Example: a room with 3 players drops to 2.
                matchInfo.players--;
                openMatches[info.matchId] = matchInfo;
            }

            // The roster is built after the removal above, so it lists only the remaining players.
            if (matchConnections.TryGetValue(info.matchId, out var members))
            {
                // envia update para os outros da sala
                var roomPlayers = members
                    .Select(playerConn => playerInfos[playerConn])
                    .ToList();

                foreach (var member in matchConnections[info.matchId])
                {
                    if (member != conn)
                    {
                        member.Send(new ClientMatchMessage
                        {
                            clientMatchOperation = ClientMatchOperation.UpdateRoom,
                            playerInfos = roomPlayers
                        });
                    }
                }
            }
        }

        // Removed last, after every lookup above that needs this connection's record.
        waitingConnections.Remove(conn);
        playerInfos.Remove(conn);

        // 3) Agora sim atualiza lista de salas disponíveis
        SendMatchList();

        // The single yield means all the work finishes on the first step of the coroutine.
        yield return null;
    }

    [ServerCallback]
    internal void OnStopServer()
    {
        if (!NetworkServer.active) return;

        Debug.Log("DEBUG - NetworkController - OnStopServer");

        // ResetCanvas only calls InitializeData, so playerInfos survives a server stop.
        ResetCanvas();
    }

    [ClientCallback]
    internal void OnClientConnect()
    {
        if (!NetworkClient.active) return;
        Debug.Log("DEBUG - NetworkController - OnClientConnect");
    }

    [ClientCallback]
    internal void OnStartClient()
    {
        if (!NetworkClient.active) return;
        Debug.Log("DEBUG - NetworkController - OnStartClient");

        // Clears any match ids left from an earlier session before the lobby is shown.
        InitializeData();

        ShowLobbyView();

        // Only ClientMatchMessage gets a handler here; ClientPlayMessage, sent by SendNewQuestion,
        // is not routed to OnClientMatchMessage.
        NetworkClient.RegisterHandler<ClientMatchMessage>(OnClientMatchMessage);
    }

    [ClientCallback]
    internal void OnClientDisconnect()
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - OnClientDisconnect");

        // Forgets the local match ids so the request guards fail until a new Created or Joined
        // arrives.
        InitializeData();
    }

    [ClientCallback]
    internal void OnStopClient()
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - OnStopClient");

        ResetCanvas();
    }
    #endregion

    #region SERVER CALLBACK HANDLERS
    //
    // ==================================================
    //

    [ServerCallback]
    void OnServerMatchMessage(NetworkConnectionToClient conn, ServerMatchMessage msg)
    {
        if (!NetworkServer.active) return;
        Debug.Log("DEBUG - NetworkController - OnServerMatchMessage");
        Debug.Log(String.Format("serverMatchOperation: {0}", msg.serverMatchOperation));

        // Operations without a case here, such as ChoosenAnswer, fall to default and are ignored.
        switch (msg.serverMatchOperation)
        {
            case ServerMatchOperation.None:
                Debug.LogWarning("Missing ServerMatchOperation");
                break;
            case ServerMatchOperation.Create:
                OnServerCreateMatch(conn);
                break;
            case ServerMatchOperation.Cancel:
                OnServerCancelMatch(conn);
                break;
            case ServerMatchOperation.Join:
                OnServerJoinMatch(conn, msg.matchId);
                break;
            case ServerMatchOperation.Leave:
                OnServerLeaveMatch(conn, msg.matchId);
                break;
            case ServerMatchOperation.Ready:
                OnServerPlayerReady(conn, msg.matchId, msg.playerId);
                break;
            case ServerMatchOperation.Start:
                OnServerStartMatch(conn);
                break;
            default:
                break;
        }
    }

    [ServerCallback]
    void OnServerCreateMatch(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active) return;

        Debug.Log("DEBUG - NetworkController - OnServerCreateMatch");

        // Only hosting is checked, so a connection that already hosts cannot open a second match.
        if (playerMatches.ContainsKey(conn))
            return;

        var matchId = Guid.NewGuid();

        // The host becomes the first member, and players starts at 1 to count it.
        matchConnections.Add(matchId, new HashSet<NetworkConnectionToClient>());
        matchConnections[matchId].Add(conn);
        playerMatches.Add(conn, matchId);

        openMatches.Add(matchId, new MatchInfo
        {
            matchId = matchId,
            maxPlayers = maxPlayers,
            players = 1
        });

        // subPlayersInfo is cleared so the new room starts with no sub-players for the host.
        var info = playerInfos[conn];
        info.matchId = matchId;
        info.subPlayersInfo.Clear();

        // At creation the roster holds only the host.
        var roomplayers = matchConnections[matchId]
            .Select(playerConn => playerInfos[playerConn])
            .ToList();

        conn.Send(new ClientMatchMessage
        {
            clientMatchOperation = ClientMatchOperation.Created,
            matchId = matchId,
            playerInfos = roomplayers,
            assignedId = info.playerIndex
        });

        // Creates a fresh player object tagged with the match id. It replaces the connection's
        // current player object.
        GameObject matchObject = Instantiate(NetworkManager.singleton.playerPrefab);

        var networkMatch = matchObject.GetComponent<NetworkMatch>();
        networkMatch.matchId = matchId;

        // The old player object is removed, with true asking for it to be destroyed, before the
        // new one is bound to the connection.
        NetworkServer.RemovePlayerForConnection(conn, true);
        NetworkServer.AddPlayerForConnection(conn, matchObject);

        SendMatchList();
    }

    [ServerCallback]
    void OnServerCancelMatch(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active) return;
        Debug.Log("DEBUG - NetworkController - OnServerCancelMatch");

        //O jogador tentou cancelar uma partida que ele não iniciou ou não existe mais,
        //nada de inválido, simplesmente ignora.
        if (!playerMatches.ContainsKey(conn))
            return;

        // A pedido do cliente, desfaz a partida que ele estava hospedando.
        conn.Send(new ClientMatchMessage
        {
            clientMatchOperation = ClientMatchOperation.Cancelled
        });

        // The ContainsKey check above means this lookup always succeeds here.
        if (playerMatches.TryGetValue(conn, out Guid matchId))
        {
            playerMatches.Remove(conn);
            openMatches.Remove(matchId);

            // The host is a member too, so it receives Departed after Cancelled, and its matchId
            // is cleared like everyone else's.
            foreach (var player in matchConnections[matchId])
            {
                var info = playerInfos[player];
                info.matchId = Guid.Empty;
                playerInfos[player] = info;

                player.Send(new ClientMatchMessage
                {
                    clientMatchOperation = ClientMatchOperation.Departed
                });
            }
            matchConnections.Remove(matchId);

            // The cancelled match disappears from every waiting client's list.
            SendMatchList();
        }
    }

    [ServerCallback]
    void OnServerJoinMatch(NetworkConnectionToClient conn, Guid matchId)
    {
        if (!NetworkServer.active) return;

        Debug.Log("DEBUG - NetworkController - OnServerJoinMatch");

        // A join is refused if the match is unknown, the connection is already a member, or the
        // room is full. Example: with maxPlayers 8 and players 8, the request is ignored.
        if (!matchConnections.ContainsKey(matchId) || !openMatches.ContainsKey(matchId)
            || matchConnections[matchId].Contains(conn) || openMatches[matchId].players >= openMatches[matchId].maxPlayers)
        {
            return;
        }

        // Read, increment and write back the player count.
        var info = openMatches[matchId];
        info.players++;
        openMatches[matchId] = info;

        matchConnections[matchId].Add(conn);
        var playerinfo = playerInfos[conn];
        playerinfo.matchId = matchId;
        // The joiner starts with no sub-players in the new room.
        playerinfo.subPlayersInfo.Clear();
        playerInfos[conn] = playerinfo;

        // Built after the Add, so the roster includes the joining player.
        var roomplayers = matchConnections[matchId]
            .Select(playerConn => playerInfos[playerConn])
            .ToList();

        // Waiting clients see the new player count at once.
        SendMatchList();

        // To joining player
        conn.Send(new ClientMatchMessage
        {
            clientMatchOperation = ClientMatchOperation.Joined,
            matchId = matchId,
            playerInfos = roomplayers,
            assignedId = playerinfo.playerIndex
        });

        // To host and all other players
        foreach (var player in matchConnections[matchId])
        {
            // The loop covers the joiner too, so it receives UpdateRoom right after Joined.
            player.Send(new ClientMatchMessage
            {
                clientMatchOperation = ClientMatchOperation.UpdateRoom,
                playerInfos = roomplayers
            });
        }

        // Spawn new Player
        GameObject playerObject = Instantiate(NetworkManager.singleton.playerPrefab);

        // The replacement player object carries the match id, the same way as in
        // OnServerCreateMatch.
        var networkMatch = playerObject.GetComponent<NetworkMatch>();
        networkMatch.matchId = matchId;

        NetworkServer.RemovePlayerForConnection(conn, true);
        NetworkServer.AddPlayerForConnection(conn, playerObject);
    }

    [ServerCallback]
    void OnServerLeaveMatch(NetworkConnectionToClient conn, Guid matchId)
    {
        if (!NetworkServer.active) return;

        Debug.Log("DEBUG - NetworkController - OnServerLeaveMatch");

        // The connection must be a current member of the match named in the request; otherwise
        // nothing changes.
        if (!openMatches.ContainsKey(matchId)
            || !matchConnections.TryGetValue(matchId, out var members)
            || !members.Contains(conn))
            return;

        var info = openMatches[matchId];
        info.players--;
        openMatches[matchId] = info;

        var playerinfo = playerInfos[conn];
        playerinfo.matchId = Guid.Empty;
        playerInfos[conn] = playerinfo;

        // Removes the connection from all member sets, not just this match's set.
        foreach (var match in matchConnections)
        {
            match.Value.Remove(conn);
        }

        // Built after the removal, so the leaver is missing from the roster and does not get this
        // UpdateRoom.
        var roomplayers = matchConnections[matchId]
            .Select(playerConn => playerInfos[playerConn])
            .ToList();

        foreach (var player in matchConnections[matchId])
        {
            player.Send(new ClientMatchMessage
            {
                clientMatchOperation = ClientMatchOperation.UpdateRoom,
                playerInfos = roomplayers
            });
        }

        // The leaver gets Departed only after the lists are updated; its client then resets
        // localJoinedMatch and returns to the lobby screen.
        SendMatchList();

        // To leaving player only
        conn.Send(new ClientMatchMessage
        {
            clientMatchOperation = ClientMatchOperation.Departed
        });
    }

    [ServerCallback]
    void OnServerPlayerReady(NetworkConnectionToClient conn, Guid matchId, int playerId)
    {
        if (!NetworkServer.active) return;

        Debug.Log("DEBUG - NetworkController - OnServerPlayerReady");

        // The sender must belong to the match it names.
        if (!matchConnections.TryGetValue(matchId, out var members) || !members.Contains(conn))
            return;

        // The sub-player must be in the sender's own list, so a connection can toggle only its own
        // sub-players.
        if (!playerInfos.TryGetValue(conn, out PlayerInfo connInfo)
            || connInfo.subPlayersInfo == null
            || !connInfo.subPlayersInfo.Any(player => player.playerId.Equals(playerId)))
            return;

        // The Any check above guarantees a matching entry exists here.
        SubPlayerInfo subPlayer = playerInfos[conn].subPlayersInfo.FirstOrDefault(player => player.playerId.Equals(playerId));

        // A toggle rather than a set, so two requests in a row return the sub-player to its first
        // state.
        subPlayer.ready = !subPlayer.ready;

        var roomplayers = matchConnections[matchId]
            .Select(playerConn => playerInfos[playerConn])
            .ToList();

        // Logging only; it changes nothing that is sent.
        foreach (PlayerInfo info in roomplayers)
        {
            if (info.subPlayersInfo != null)
                foreach (SubPlayerInfo sub in info.subPlayersInfo)
                {
                    Debug.Log(String.Format("iterando player {0}: {1}", sub.playerId, sub.ready ? "pronto" : "despronto"));
                }
        }

        // Every member, the requester included, gets the full roster.
        foreach (var player in matchConnections[matchId])
        {
            player.Send(new ClientMatchMessage
            {
                clientMatchOperation = ClientMatchOperation.UpdateRoom,
                playerInfos = roomplayers
            });
        }
    }

    [ServerCallback]
    void OnServerStartMatch(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active) return;
        Debug.Log("DEBUG - NetworkController - OnServerStartMatch");

        if (!playerMatches.ContainsKey(conn))
            return;

        // The ContainsKey guard above means this lookup always succeeds.
        if (playerMatches.TryGetValue(conn, out Guid matchId))
        {
            // Start new match

            GameObject matchObject = Instantiate(matchControllerPrefab);

            var networkMatch = matchObject.GetComponent<NetworkMatch>();
            networkMatch.matchId = matchId;

            // Spawned before matchPlayerData is filled, so the MatchController exists when players
            // are added to it.
            NetworkServer.Spawn(matchObject);
            // Question data is read on each start, and one random question is shared by all
            // members.
            QuestionsService.ReadData();
            Question question = QuestionsService.GetRandomQuestion();

            MatchController matchController = matchObject.GetComponent<MatchController>();

            foreach (var player in matchConnections[matchId])
            {
                // Keyed by the identity of each member's player object, the one spawned on create
                // or join, which stores the player's lobby index.
                matchController.matchPlayerData.Add(player.identity, new MatchPlayerData() { playerIndex = playerInfos[player].playerIndex });

                player.Send(new ClientMatchMessage
                {
                    clientMatchOperation = ClientMatchOperation.Started

                });

                // Members get Started first, then the question, sent with a zero delay through the
                // coroutine path.
                SendNewQuestionDelay(player, question, 0);
            }
            // Cleanup match
            playerMatches.Remove(conn);
            // After this, lobby handlers no longer find the match, and AddSubPlayer would throw
            // for its id.
            openMatches.Remove(matchId);
            matchConnections.Remove(matchId);

            SendMatchList();

            // The match controller hears later disconnects through the OnPlayerDisconnected event.
            OnPlayerDisconnected += matchController.OnPlayerDisconnected;
        }
    }

    /// <summary>
    /// The coroutine runs on this DontDestroyOnLoad object, so a pending send outlives scene
    /// changes.
    /// </summary>
    public void SendNewQuestionDelay(NetworkConnectionToClient conn, Question question, float delay)
    {
        StartCoroutine(DelayedSendNewQuestion(conn, question, delay));
    }

    private IEnumerator DelayedSendNewQuestion(NetworkConnectionToClient conn, Question question, float delay)
    {
        // Waits the given number of seconds before the question is sent.
        yield return new WaitForSeconds(delay); // Espera o tempo antes de enviar a pergunta
        SendNewQuestion(conn, question);
    }

    private void SendNewQuestion(NetworkConnectionToClient conn, Question question)
    {
        // Sent as ClientPlayMessage, a different type from the ClientMatchMessage list and room
        // updates.
        conn.Send(new ClientPlayMessage
        {
            clientMatchOperation = ClientMatchOperation.NewQuestion,
            question = question
        });
    }

    [ServerCallback]
    internal void SendMatchList(NetworkConnectionToClient conn = null)
    {
        if (!NetworkServer.active) return;

        Debug.Log("DEBUG - NetworkController - SendMatchList");

        // With a connection given, only that client gets the list. Otherwise every waiting
        // connection does. Each send takes its own array snapshot of openMatches.
        if (conn != null)
        {
            conn.Send(new ClientMatchMessage
            {
                clientMatchOperation = ClientMatchOperation.List,
                matchInfos = openMatches.Values.ToArray()
            });
            return;
        }

        foreach (var player in waitingConnections)
        {
            player.Send(new ClientMatchMessage
            {
                clientMatchOperation = ClientMatchOperation.List,
                matchInfos = openMatches.Values.ToArray()
            });
        }
    }

    [ServerCallback]
    internal int AddSubPlayer(NetworkConnectionToClient conn, Guid matchId, Guid randomId)
    {
        // Returns 0 when the server is not active.
        if (!NetworkServer.active) return default;
        var info = playerInfos[conn];
        var roominfo = openMatches[matchId];
        // The counter is per room, and no code here decreases it, so ids stay unique within a
        // room. Example: after two sub-players, the next one gets playerId 3 and the name "Player
        // 3".
        roominfo.subPlayers++;
        openMatches[matchId] = roominfo;
        info.subPlayersInfo.Add(new SubPlayerInfo 
        { 
            randomId = randomId, 
            playerId = roominfo.subPlayers, 
            ready = false, 
            playerName = $"Player {roominfo.subPlayers}" 
        });

        // Everyone in the room, the adding connection included, receives the updated roster.
        var roomplayers = matchConnections[matchId]
            .Select(playerConn => playerInfos[playerConn])
            .ToList();

        foreach (var player in matchConnections[matchId])
        {
            player.Send(new ClientMatchMessage
            {
                clientMatchOperation = ClientMatchOperation.UpdateRoom,
                playerInfos = roomplayers
            });
        }

        // Returns the new sub-player's id, the same value stored as its playerId.
        return roominfo.subPlayers;
    }

    #endregion

    #region CLIENT CALLBACK HANDLERS
    [ClientCallback]
    void OnClientMatchMessage(ClientMatchMessage msg)
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - OnClientMatchMessage");
        Debug.Log(String.Format("OnClientMatchMessage msg: {0}", msg.clientMatchOperation));

        // There is no default case, so any other operation is silently ignored.
        switch (msg.clientMatchOperation)
        {
            case ClientMatchOperation.None:
                Debug.LogWarning("Missing ClientMatchOperation");
                break;
            case ClientMatchOperation.List:
                {
                    // The cache is replaced wholesale rather than merged, so matches missing from
                    // the message disappear.
                    openMatches.Clear();

                    foreach (MatchInfo matchInfo in msg.matchInfos)
                        openMatches.Add(matchInfo.matchId, matchInfo);

                    RefreshMatchList();
                    break;
                }
            case ClientMatchOperation.Created:
                {
                    // Hosting client: matchId mirrors the hosted id, and isHost selects the host
                    // variant of the Online screen.
                    localPlayerMatch = msg.matchId;
                    matchId = msg.matchId;
                    isHost = true;
                    playerIndex = msg.assignedId;
                    clientPlayersInfos = msg.playerInfos.ToList();
                    UI.instance.UpdateRoom();
                    UI.instance.ChangeScreen("Online", isHost);

                    // Host has created new match
                    break;
                }
            case ClientMatchOperation.Cancelled:
                {
                    // Only the hosted id is reset here; the Departed message that follows from the
                    // server handles the screen change.
                    localPlayerMatch = Guid.Empty;
                    ShowLobbyView();
                    break;
                }
            case ClientMatchOperation.Joined:
                {
                    // Guest client: the same fields as Created, but isHost is false.
                    localJoinedMatch = msg.matchId;
                    matchId = msg.matchId;
                    isHost = false;
                    playerIndex = msg.assignedId;
                    clientPlayersInfos = msg.playerInfos.ToList();
                    UI.instance.UpdateRoom();

                    UI.instance.ChangeScreen("Online", isHost);

                    // Joined match successfully
                    break;
                }
            case ClientMatchOperation.Departed:
                {

                    // Left match
                    localJoinedMatch = Guid.Empty;
                    // ShowLobbyView already switches to Multiplayer; the next call repeats the
                    // switch with the extra false argument.
                    ShowLobbyView();

                    UI.instance.ChangeScreen("Multiplayer", false);

                    break;
                }
            case ClientMatchOperation.UpdateRoom:
                {
                    // Logging only; it expects every PlayerInfo in the message to carry a non-null
                    // subPlayersInfo.
                    foreach (PlayerInfo info in msg.playerInfos)
                    {
                        foreach (SubPlayerInfo sub in info.subPlayersInfo)
                        {
                            Debug.Log(String.Format("iterando player {0}: {1} - {2}", sub.playerId, sub.ready ? "pronto" : "despronto", sub.playerName));
                        }
                    }

                    // The roster is replaced before the UI redraws, so UI.UpdateRoom reads the new
                    // list.
                    clientPlayersInfos = msg.playerInfos.ToList();
                    UI.instance.UpdateRoom();
                    break;
                }
            case ClientMatchOperation.Started:
                {

                    // Switches every member's client to the match screen; the question arrives as
                    // a separate message.
                    UI.instance.ChangeScreen("OnlineMatch", false);
                    break;
                }
        }
    }

    [ClientCallback]
    void ShowLobbyView()
    {
        // Like the other client helpers, this does nothing when no client is running.
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - ShowLobbyView");

        UI.instance.ChangeScreen("Multiplayer");
    }

    [ClientCallback]
    void RefreshMatchList()
    {
        if (!NetworkClient.active) return;

        Debug.Log("DEBUG - NetworkController - RefreshMatchList");

        // Passes the static dictionary itself, not a copy, so the UI sees the same contents that
        // the List message filled.
        UI.instance.RefreshMatchList(openMatches);
    }


    #endregion
    #endregion
}
