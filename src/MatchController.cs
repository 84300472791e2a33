/*
 * Runs one match of the quiz on the server and relays its events to the clients in it. When a
 * client sends a chosen answer, the server finds the controller whose synced player table holds
 * that sender's identity. That controller sends the answer to every player in the match and
 * schedules one shared random question for each of them. Clients pass incoming questions and
 * answers to the UI. A voluntary exit or a disconnect ends the match: clients are told by RPC, the
 * server waits briefly, resends the match list and then destroys the match object.
 */
using UnityEngine;
using Mirror;
using System.Collections;
using System.Linq;

[RequireComponent(typeof(NetworkMatch))]
public class MatchController : NetworkBehaviour
{
    /// <summary>
    /// Keyed by each player's network identity; membership here is the only test used to tie a
    /// connection to this match, for answers, exits and disconnects alike.
    /// </summary>
    internal readonly SyncDictionary<NetworkIdentity, MatchPlayerData> matchPlayerData = new SyncDictionary<NetworkIdentity, MatchPlayerData>();

    bool playAgain;

    void OnEnable()
    {

    }

    public override void OnStartServer()
    {
        NetworkServer.RegisterHandler<ServerPlayMessage>(OnServerPlayMessage);
    }

    public override void OnStartClient()
    {
        NetworkClient.RegisterHandler<ClientPlayMessage>(OnClientPlayMessage);
    }

    #region Message Handlers
    [ServerCallback]
    void OnServerPlayMessage(NetworkConnectionToClient conn, ServerPlayMessage msg)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        Debug.Log("DEBUG - MatchController - OnServerPlayMessage");
        Debug.Log($"serverMatchOperation: {msg.serverMatchOperation}");

        // Only the ChoosenAnswer operation is acted on; any other server operation is just logged.
        if (msg.serverMatchOperation == ServerMatchOperation.ChoosenAnswer)
        {
            // One handler serves every match: the answer goes to the sender's match.
            MatchController match = FindObjectsOfType<MatchController>().FirstOrDefault(controller => controller.matchPlayerData.ContainsKey(conn.identity));

            // A sender whose identity is in no match's table has its answer dropped without a
            // reply.
            if (match != null)
            {
                match.OnServerChoosenAnswer(conn, msg.playerId, msg.optionId);
            }
        }
    }

    [ClientCallback]
    void OnClientPlayMessage(ClientPlayMessage msg)
    {
        if (!NetworkClient.active)
        {
            return;
        }

        Debug.Log("DEBUG - MatchController - OnClientPlayMessage");
        Debug.Log($"clientMatchOperation: {msg.clientMatchOperation}");

        switch (msg.clientMatchOperation)
        {
            case ClientMatchOperation.NewQuestion:
                UI.instance.currentQuestion = msg.question;
                UI.instance.RenderQuestion();
                break;
            case ClientMatchOperation.ChoosenAnswer:
                UI.instance.ChoosenAnswer(msg.playerId, msg.optionId);
                break;
        }
    }
    #endregion

    #region Server Match Actions
    [ServerCallback]
    void OnServerChoosenAnswer(NetworkConnectionToClient conn, int playerId, int optionId)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        Debug.Log($"DEBUG - MatchController - OnServerChoosenAnswer");

        // The question is drawn once, before the loop, so every player in the match receives the
        // same next question.
        Question currentQuestion = QuestionsService.GetRandomQuestion();

        foreach (var pair in matchPlayerData)
        {
            // Each player first sees which sub-player picked which option, then gets the new
            // question three seconds later through NetworkController.
            pair.Key.connectionToClient.Send(new ClientPlayMessage
            {
                clientMatchOperation = ClientMatchOperation.ChoosenAnswer,
                playerId = playerId,
                optionId = optionId
            });

            NetworkController.instance.SendNewQuestionDelay(pair.Key.connectionToClient, currentQuestion, 3f);
        }
    }
    #endregion

    #region Commands
    [Client]
    public void RequestExitGame()
    {
        if (!NetworkClient.active)
        {
            Debug.LogWarning("[Client] function 'System.Void MatchController::RequestExitGame()' called when client was not active");
        }
        else
        {
            Debug.Log("DEBUG - MatchController - RequestExitGame");
            // The server fills in the sender connection, since the command does not require
            // authority.
            CmdRequestExitGame();
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdRequestExitGame(NetworkConnectionToClient sender = null)
    {
        Debug.Log("DEBUG - MatchController - CmdRequestExitGame");

        // Only a member of this match can end it; requests from anyone else are ignored.
        if (sender.identity != null && matchPlayerData.ContainsKey(sender.identity))
        {
            StartCoroutine(ServerEndMatch(sender, false));
        }
    }
    #endregion

    #region Server System Callbacks

    [ServerCallback]
    public void OnPlayerDisconnected(NetworkConnectionToClient conn)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        Debug.Log("DEBUG - MatchController - OnPlayerDisconnected");

        if (conn.identity != null && matchPlayerData.ContainsKey(conn.identity))
        {
            StartCoroutine(ServerEndMatch(conn, true));
        }           
    }

    [ServerCallback]
    public IEnumerator ServerEndMatch(NetworkConnectionToClient conn, bool disconnected)
    {
        if (!NetworkServer.active)
        {
            yield break;
        }

        Debug.Log("DEBUG - MatchController - ServerEndMatch");

        // The RPC goes out before the object is destroyed, so clients learn the match ended while
        // it still exists.
        RpcExitGame();

        // Unsubscribing keeps a later disconnect event from starting this end sequence a second
        // time.
        NetworkController.instance.OnPlayerDisconnected -= OnPlayerDisconnected;

        // Wait a moment for clients to all get the disconnect message
        yield return new WaitForSeconds(0.1f);

        yield return null;

        // The refreshed match list is sent after the short wait and before the destroy.
        NetworkController.instance.SendMatchList();

        // Destroying the networked object removes the match from the server and from every client,
        // together with its player table.
        NetworkServer.Destroy(gameObject);
    }
    #endregion

    #region RPCs

    [ClientRpc]
    public void RpcExitGame()
    {
        Debug.Log("DEBUG - MatchController - RpcExitGame");
        NetworkController.instance.OnMatchEnded();
    }
    #endregion
}
