/*
 * Drives the quiz game's UI Toolkit screens as a scene-persistent singleton: main menu, offline or
 * online lobby, multiplayer match browser and match view. ChangeScreen hides every container,
 * shows one and stores the screen name in currentScreen. ButtonClickEvent and NotifyNewPlayer read
 * that name to decide what a click or a joining player means. In offline play a question cycle
 * runs: RenderQuestion shows the options, ChoosenAnswer marks them and scores, and
 * UpdatePlayersPoints refreshes the ranking and schedules the next question. Online lobby and
 * match-list data arrive from NetworkController through UpdateRoom and RefreshMatchList, and
 * per-player state lives on PlayerController children of playersContainer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;
using UnityEngine.UIElements;

public class UI : MonoBehaviour
{
    /// <summary>
    /// Set in Awake; any later copy of this component destroys its own GameObject, so only the
    /// first instance survives.
    /// </summary>
    public static UI instance;
    
    /// <summary>
    /// Options[0..3] correspond to option ids 1..4 and to the Y, X, B and A labels; CorrectOption
    /// is compared against those ids.
    /// </summary>
    public Question currentQuestion;
    /// <summary>
    /// RenderQuestion sets this true and ChoosenAnswer sets it false; ChoosenAnswer does not read
    /// it itself, so callers must check it before reporting an answer.
    /// </summary>
    public bool acceptingAnswers = false;

    public AudioClip hoverSound;
    public AudioClip clickSound;
    /// <summary>
    /// Fetched in OnEnable; PlaySound skips playback while it is null.
    /// </summary>
    private AudioSource audioSource;
    
    /// <summary>
    /// Containers are cached once in ConfigureUIComponents; ChangeScreen toggles their display and
    /// every lookup below queries inside them.
    /// </summary>
    private UnityEngine.UIElements.VisualElement root;
    private UnityEngine.UIElements.VisualElement mainContainer;
    private UnityEngine.UIElements.VisualElement lobbyContainer;
    private UnityEngine.UIElements.VisualElement multiplayerContainer;
    private UnityEngine.UIElements.VisualElement matchContainer;

    // Match
    private UnityEngine.UIElements.MultiColumnListView matchesListView;
    /// <summary>
    /// Must hold children named Player1 to Player8, each carrying a PlayerController, because
    /// GetPlayerController and the eight-slot loops find them by name.
    /// </summary>
    public Transform playersContainer;

    /// <summary>
    /// Backing list for matchesListView; the bindCell lambdas index into it, so it must stay the
    /// view's itemsSource.
    /// </summary>
    private List<ListViewMatch> matchesListViewData = new List<ListViewMatch>();
    /// <summary>
    /// Id of the clicked match row, passed to RequestJoinMatch; empty when nothing valid is
    /// selected.
    /// </summary>
    private string selectedMatch = string.Empty;
    /// <summary>
    /// Screen state read by the click and join handlers; ChangeScreen assigns it only as its last
    /// step, so code running inside ChangeScreen still sees the previous screen.
    /// </summary>
    public string currentScreen = "MainMenu";

    /// <summary>
    /// Number of local players in the offline lobby, which is also the 1-based slot of the newest
    /// one; reset to zero when leaving the offline lobby.
    /// </summary>
    private int offlinePlayersCount = 0;
    /// <summary>
    /// Score deltas applied in ChoosenAnswer; for example two right answers and one wrong one give
    /// 500 + 500 - 250 = 750.
    /// </summary>
    private int pointsToCorrectAnswer = 500;
    private int pointsToWrongAnswer = -250;


    private void Awake()
    {
        // Singleton guard: a second UI, for example from reloading a scene, removes itself before
        // touching any state.
        if (instance != null && instance != this)
        {
            Destroy(this.gameObject);
            return;
        }

        instance = this;
        // Keeps the UI and its singleton alive across scene loads.
        DontDestroyOnLoad(this.gameObject);
    }

    private void OnEnable()
    {
        // Order matters: the containers must be cached before callbacks are registered and before
        // ChangeScreen toggles their display.
        audioSource = GetComponent<AudioSource>();
        ConfigureUIComponents();
        RegisterCallbacks();

        ChangeScreen(currentScreen);
    }

    private void Start()
    {
        // Caps the frame rate at 60.
        Application.targetFrameRate = 60;
    }

    /// <summary>
    /// Writes the question and its four options, prefixing each with the controller button that
    /// picks it, and resets all colours to white to clear ChoosenAnswer's green and red. It needs
    /// at least four options, then reopens answering.
    /// </summary>
    public void RenderQuestion()
    {
        matchContainer.Q<Label>("LabelQuestion").text = currentQuestion.QuestionText;
        
        matchContainer.Q<Label>("Answer1").text = "Y: " + currentQuestion.Options[0].OptionText;
        matchContainer.Q<Label>("Answer1").style.color = new StyleColor(Color.white);

        matchContainer.Q<Label>("Answer2").text = "X: " + currentQuestion.Options[1].OptionText;;
        matchContainer.Q<Label>("Answer2").style.color = new StyleColor(Color.white);

        matchContainer.Q<Label>("Answer3").text = "B: " + currentQuestion.Options[2].OptionText;;
        matchContainer.Q<Label>("Answer3").style.color = new StyleColor(Color.white);

        matchContainer.Q<Label>("Answer4").text = "A: " + currentQuestion.Options[3].OptionText;;
        matchContainer.Q<Label>("Answer4").style.color = new StyleColor(Color.white);
        acceptingAnswers = true;
    }

    /// <summary>
    /// In the offline lobby the join is handled locally. The running count becomes the slot, for
    /// example the third joiner fills Player3, is named "Player 3" and gets playerId 2. In the
    /// online lobby the server is asked to add the player, and the slot is filled later by
    /// UpdateRoom. On any other screen the join is ignored.
    /// </summary>
    public void NotifyNewPlayer(int rewiredPlayerId, Guid randomId)
    {
        if (currentScreen.Equals("Offline"))
        {
            offlinePlayersCount++;
            string playerName = $"Player {offlinePlayersCount}";

            PopulePlayerSlot(offlinePlayersCount, playerName, true);
            
            PlayerController result = GetPlayerController(offlinePlayersCount);
            
            // playerId is zero-based while the slot number used for lookups is one-based.
            result.playerId = offlinePlayersCount - 1;
            result.playerName = playerName;
            result.rewiredPlayerId = rewiredPlayerId;
        } else if (currentScreen.Equals("Online"))
        {
            NetworkController.instance.PlayerManager.CmdAddPlayer(NetworkController.instance.matchId, randomId);
        }
    }

    /// <summary>
    /// Looks up Player{n}, Player{n}Label and Player{n}Ready inside the lobby container, so n must
    /// match the UXML slot names; the ready label is emptied when isReady is false.
    /// </summary>
    private void PopulePlayerSlot(int playerId, string playerName, bool isReady)
    {
        Debug.Log($"Chegou {isReady}");

        var playerSlot = lobbyContainer.Q<VisualElement>($"Player{playerId}");
        playerSlot.Q<Label>($"Player{playerId}Label").text = $"{playerName} conectado";
        playerSlot.Q<Label>($"Player{playerId}Ready").text = isReady ? "Pronto" : string.Empty;
    }

    /// <summary>
    /// Copies the server's view of a sub-player onto its local PlayerController slot, then looks up
    /// the local input mapping by randomId.
    /// </summary>
    private void AssignNetworkPlayer(int playerId, Guid randomId, int subPlayerId, string playerName)
    {
        Debug.Log($"subPlayerId: {subPlayerId}");

        var result = GetPlayerController(subPlayerId);
        result.networkPlayerId = playerId;
        result.networkSubPlayerId = subPlayerId;
        result.playerName = playerName;

        // Only sub-players whose randomId was registered in this client's PlayersAssignment get a
        // rewiredPlayerId; all others have it set to null below.
        var playerMap = PlayersAssignment.instance.PlayerMaps.FirstOrDefault(map => map.RandomId.Equals(randomId));

        if (playerMap != null)
        {
            result.rewiredPlayerId = playerMap.RewiredPlayerId;
        }
        else
        {
            result.rewiredPlayerId = null;
        }
    }

    /// <summary>
    /// Two passes over the labels. The first turns the correct option green and appends the
    /// player's name only if this player picked it. The second, for a wrong pick, appends the name
    /// to the chosen label, turns it red and subtracts points. Example: correct option 2, player
    /// picks 4, so Answer2 turns green without a name, Answer4 reads "A: ... (name)" in red, and
    /// the player loses 250.
    /// </summary>
    public void ChoosenAnswer(int playerId, int optionId)
    {
        // Closed first so that a second answer arriving during the result display is rejected by
        // callers that check the flag.
        acceptingAnswers = false;
        bool correctAnswer = currentQuestion.CorrectOption.Equals(optionId);
        // playerId here is the 1-based slot number used by GetPlayerController.
        var player = GetPlayerController(playerId);
        
        if (currentQuestion.CorrectOption.Equals(1))
        {
            Label answer = matchContainer.Q<Label>("Answer1");

            if (correctAnswer)
            {
                answer.text = "Y: " + currentQuestion.Options[0].OptionText + " (" + 
                              player.playerName + ")";    
            }
            answer.style.color = new StyleColor(Color.green);
        }
        else if (currentQuestion.CorrectOption.Equals(2))
        {
            Label answer = matchContainer.Q<Label>("Answer2");
            
            if (correctAnswer)
            {
                answer.text = "X: " + currentQuestion.Options[1].OptionText + " (" + 
                              player.playerName + ")";   
            }
            answer.style.color = new StyleColor(Color.green);
        }
        else if (currentQuestion.CorrectOption.Equals(3))
        {
            Label answer = matchContainer.Q<Label>("Answer3");
            
            if (correctAnswer)
            {
                answer.text = "B: " + currentQuestion.Options[2].OptionText + " (" + 
                              player.playerName + ")";   
            }
            answer.style.color = new StyleColor(Color.green);
        }
        else if (currentQuestion.CorrectOption.Equals(4))
        {
            Label answer = matchContainer.Q<Label>("Answer4");
            
            if (correctAnswer)
            {
                answer.text = "A: " + currentQuestion.Options[3].OptionText + " (" + 
                              player.playerName + ")";   
            }
            answer.style.color = new StyleColor(Color.green);
        }

        if (!correctAnswer)
        {
            if (optionId.Equals(1))
            {
                var answer = matchContainer.Q<Label>("Answer1");
                answer.text = "Y: " + currentQuestion.Options[0].OptionText + " (" + 
                              player.playerName + ")";
                if (!correctAnswer)
                {
                    answer.style.color = new StyleColor(Color.red);
                }
            }
        
            if (optionId.Equals(2))
            {
                var answer = matchContainer.Q<Label>("Answer2");
                answer.text = "X: " + currentQuestion.Options[1].OptionText + " (" + 
                              player.playerName + ")";
                if (!correctAnswer)
                {
                    answer.style.color = new StyleColor(Color.red);
                }
            } 
        
            if (optionId.Equals(3))
            {
                var answer = matchContainer.Q<Label>("Answer3");
                answer.text = "B: " + currentQuestion.Options[2].OptionText + " (" + 
                              player.playerName + ")";
                if (!correctAnswer)
                {
                    answer.style.color = new StyleColor(Color.red);
                }
            } 
        
            if (optionId.Equals(4))
            {
                var answer = matchContainer.Q<Label>("Answer4");
                answer.text = "A: " + currentQuestion.Options[3].OptionText + " (" + 
                              player.playerName + ")";
                if (!correctAnswer)
                {
                    answer.style.color = new StyleColor(Color.red);
                }
            }

            // Scores can go negative since wrong answers subtract regardless of the current total.
            player.playerPoints = player.playerPoints + pointsToWrongAnswer;
        }
        else
        {
            player.playerPoints = player.playerPoints + pointsToCorrectAnswer;
        }

        // Refreshes the ranking; in an offline match this also queues the next question.
        UpdatePlayersPoints();
    }

    /// <summary>
    /// Fills all eight ranking labels in slot order, not sorted by points, including hidden ones,
    /// so all eight labels and PlayerControllers must exist.
    /// </summary>
    public void UpdatePlayersPoints()
    {
        for (int i = 1; i <= 8; i++)
        {
            Label label = GetLabelRanking(i);
            PlayerController player = GetPlayerController(i);

            label.text = string.Format("{0}: {1} pontos", player.playerName, player.playerPoints);
        }

        // When ChangeScreen calls this on entering OfflineMatch, currentScreen is still the
        // previous screen and nothing is queued, because ChangeScreen renders the first question
        // itself.
        if (currentScreen.Equals("OfflineMatch"))
        {
            // The next question is picked at once but shown three seconds later via Invoke by
            // method name; acceptingAnswers stays false during that delay, so the result remains
            // on screen and no answers count.
            currentQuestion = QuestionsService.GetRandomQuestion();
            Invoke("RenderQuestion", 3);
        }
    }
    
    // Ui Toolkit
    private void ConfigureUIComponents()
    {
        // Requires a UIDocument on the same GameObject; the container names below must match the
        // UXML.
        root = GetComponent<UIDocument>().rootVisualElement;
        
        mainContainer = root.Q<VisualElement>("MainContainer");
        lobbyContainer = root.Q<VisualElement>("LobbyContainer");
        multiplayerContainer = root.Q<VisualElement>("MultiplayerContainer");
        matchContainer = root.Q<VisualElement>("MatchContainer");

        matchesListView = multiplayerContainer.Q<MultiColumnListView>("MatchesListView");

        InitializeListView();
    }

    private void InitializeListView()
    {
        // Each column's cells are cast to Label, so their makeCell must create Labels; columns
        // show match id, current players and max players in that order.
        matchesListView.columns[0].bindCell = (VisualElement cell, int index) => ((cell as Label).text = matchesListViewData[index].Id);
        matchesListView.columns[1].bindCell = (VisualElement cell, int index) => ((cell as Label).text = matchesListViewData[index].CurrentPlayers);
        matchesListView.columns[2].bindCell = (VisualElement cell, int index) => ((cell as Label).text = matchesListViewData[index].MaxPlayers);
    }

    /// <summary>
    /// Both containers have a button named ExitButton; each is resolved within its own container,
    /// and ButtonClickEvent tells them apart through currentScreen.
    /// </summary>
    private void RegisterCallbacks()
    {
        // MainContainer
        ConfigureButton(mainContainer.Q<Button>("OfflineButton"));
        ConfigureButton(mainContainer.Q<Button>("MultiplayerButton"));
        ConfigureButton(mainContainer.Q<Button>("OptionsButton"));
        ConfigureButton(mainContainer.Q<Button>("ExitButton"));
        
        // LobbyContainer
        ConfigureButton(lobbyContainer.Q<Button>("StartButton"));
        ConfigureButton(lobbyContainer.Q<Button>("ExitButton"));
        
        // MultiplayerContainer
        ConfigureButton(multiplayerContainer.Q<Button>("EnterButton"));
        ConfigureButton(multiplayerContainer.Q<Button>("CreateButton"));
        ConfigureButton(multiplayerContainer.Q<Button>("BackButton"));

        // MatchesListView
        ConfigureListView(matchesListView);
    }
    
    private void ConfigureButton(Button button)
    {
        // The handler receives only the button's name, so routing depends on names rather than on
        // the element.
        button.RegisterCallback<ClickEvent>(ev => ButtonClickEvent(button.name), TrickleDown.NoTrickleDown);
        button.RegisterCallback<PointerEnterEvent>(ev => ButtonHoverEvent(), TrickleDown.NoTrickleDown);
    }

    private void ConfigureListView(MultiColumnListView listView)
    {
        // Selection is read on click rather than on a selection-change event, so it runs after the
        // list has updated selectedItem.
        matchesListView.RegisterCallback<ClickEvent>(ListViewClickEvent);
    }

    private void ListViewClickEvent(ClickEvent clickEvent)
    {
        // A null selection, such as a click on empty space, clears the choice and disables the
        // Enter button.
        var listViewMatch = matchesListView.selectedItem as ListViewMatch; 

        if (listViewMatch != null)
        {
            selectedMatch = listViewMatch.Id;
            
            multiplayerContainer.Q<Button>("EnterButton").SetEnabled(true);
        }
        else
        {
            selectedMatch = string.Empty;
            multiplayerContainer.Q<Button>("EnterButton").SetEnabled(false);
        }
    }
    
    /// <summary>
    /// Dispatches first on currentScreen, then on button name. The network requests do not change
    /// the screen here, and the click sound plays after dispatch for every button, including those
    /// with no action.
    /// </summary>
    private void ButtonClickEvent(string buttonName)
    {
        if (currentScreen.Equals("MainMenu"))
        {
            if (buttonName.Equals("OfflineButton"))
            {
                ChangeScreen("Offline");
            }
            else if (buttonName.Equals("MultiplayerButton"))
            {
                ChangeScreen("Multiplayer");
            }
            else if (buttonName.Equals("OptionsButton"))
            {
            }
            else if (buttonName.Equals("ExitButton"))
            {
                Application.Quit();
            }
        }
        else if (currentScreen.Equals("Offline"))
        {
            if (buttonName.Equals("StartButton"))
            {
                ChangeScreen("OfflineMatch");
            } 
            else if (buttonName.Equals("ExitButton"))
            {
                // Releases the input bindings of every local slot and restarts the count, so the
                // next offline lobby fills from Player1 again.
                for (int i = 1; i <= offlinePlayersCount; i++)
                {
                    GetPlayerController(i).rewiredPlayerId = null;
                }
                offlinePlayersCount = 0;
                ChangeScreen("MainMenu");
            }
        }
        else if (currentScreen.Equals("Multiplayer"))
        {
            if (buttonName.Equals("EnterButton"))
            {
                NetworkController.instance.RequestJoinMatch(selectedMatch);
            }
            else if (buttonName.Equals("CreateButton"))
            {
                NetworkController.instance.RequestCreateMatch();
            }
            else if (buttonName.Equals("BackButton"))
            {
                ChangeScreen("MainMenu");
            } 
        }
        else if (currentScreen.Equals("Online"))
        {
            if (buttonName.Equals("StartButton"))
            {
                NetworkController.instance.RequestStartMatch();
            }
            else if (buttonName.Equals("ExitButton"))
            {
                // The host cancels the whole match; other clients only leave it.
                if (NetworkController.instance.isHost)
                {
                    NetworkController.instance.RequestCancelMatch();
                }
                else
                {
                    NetworkController.instance.RequestLeaveMatch();
                }
            }
        }
        else if (currentScreen.Equals("OfflineMatch"))
        {
            
        } 
        else if (currentScreen.Equals("OnlineMatch"))
        {
            
        }

        PlaySound(clickSound);
    }

    /// <summary>
    /// Hides all four containers and then shows the one for the requested screen. isHost is only
    /// used for Online, where it decides whether the Start button is shown. An unrecognised name
    /// leaves every container hidden but is still stored in currentScreen.
    /// </summary>
    public void ChangeScreen(string screen, bool isHost = false)
    {
        Debug.Log($"ChangeScreen: {screen}");
        
        mainContainer.style.display = DisplayStyle.None;
        lobbyContainer.style.display = DisplayStyle.None;
        multiplayerContainer.style.display = DisplayStyle.None;
        matchContainer.style.display = DisplayStyle.None;

        if (screen.Equals("MainMenu"))
        {
            mainContainer.style.display = DisplayStyle.Flex;
        }
        else if (screen.Equals("Offline"))
        {
            lobbyContainer.Q<Button>("ExitButton").style.display = DisplayStyle.Flex;
            lobbyContainer.Q<Button>("StartButton").style.display = DisplayStyle.Flex;
            lobbyContainer.Q<Button>("StartButton").SetEnabled(true);
            
            lobbyContainer.style.display = DisplayStyle.Flex;

            PlayersAssignment.instance.PlayerCanAssign(true);
        }
        else if (screen.Equals("Multiplayer"))
        {
            multiplayerContainer.style.display = DisplayStyle.Flex;
            
            // Opens the network client on demand the first time the browser is shown.
            if (!NetworkClient.active)
            {
                MatchNetworkManager.instance.StartConnect();
            }
        }
        else if (screen.Equals("Online"))
        {
            lobbyContainer.Q<Button>("ExitButton").style.display = DisplayStyle.Flex;
            lobbyContainer.Q<Button>("StartButton").style.display = isHost ? DisplayStyle.Flex : DisplayStyle.None;
            
            lobbyContainer.style.display = DisplayStyle.Flex;

            PlayersAssignment.instance.PlayerCanAssign(true);
        }
        else if (screen.Equals("OfflineMatch") || screen.Equals("OnlineMatch"))
        {
            // Stops new players joining once a match begins.
            PlayersAssignment.instance.PlayerCanAssign(false);

            // Each match starts from zero points
            for (int i = 1; i <= 8; i++)
            {
                GetPlayerController(i).playerPoints = 0;
            }
            // Runs with the old currentScreen, so only the labels are refreshed and no question is
            // queued here.
            UpdatePlayersPoints();

            if (screen.Equals("OfflineMatch"))
            {
                // Loads questions before the first random pick; online matches skip this branch.
                QuestionsService.ReadData();
                currentQuestion = QuestionsService.GetRandomQuestion();
                RenderQuestion();
            }

            matchContainer.style.display = DisplayStyle.Flex;

            // rankingTop
            
            Label rankingTop1 = matchContainer.Q<Label>("RankingTop1");
            Label rankingTop2 = matchContainer.Q<Label>("RankingTop2");
            Label rankingTop3 = matchContainer.Q<Label>("RankingTop3");
            Label rankingTop4 = matchContainer.Q<Label>("RankingTop4");
            Label rankingTop5 = matchContainer.Q<Label>("RankingTop5");
            Label rankingTop6 = matchContainer.Q<Label>("RankingTop6");
            Label rankingTop7 = matchContainer.Q<Label>("RankingTop7");
            Label rankingTop8 = matchContainer.Q<Label>("RankingTop8");
            
            rankingTop1.style.display = DisplayStyle.None;
            rankingTop2.style.display = DisplayStyle.None;
            rankingTop3.style.display = DisplayStyle.None;
            rankingTop4.style.display = DisplayStyle.None;
            rankingTop5.style.display = DisplayStyle.None;
            rankingTop6.style.display = DisplayStyle.None;
            rankingTop7.style.display = DisplayStyle.None;
            rankingTop8.style.display = DisplayStyle.None;

            int playersCount;

            if (!screen.Equals("OfflineMatch"))
            {
                // Online, the row count is the total of sub-players over all clients; for example
                // clients with 2 and 1 sub-players show three ranking rows.
                playersCount = NetworkController.instance.clientPlayersInfos.SelectMany(player => player.subPlayersInfo).Count();
            }
            else
            {
                playersCount = offlinePlayersCount;
            }
            
            // Shows the first playersCount ranking rows and leaves the rest hidden; counts above
            // eight still show only eight.
            if (playersCount >= 1)
            {
                rankingTop1.style.display = DisplayStyle.Flex;
            }
                    
            if (playersCount >= 2)
            {
                rankingTop2.style.display = DisplayStyle.Flex;
            }

            if (playersCount >= 3)
            {
                rankingTop3.style.display = DisplayStyle.Flex;
            }
                    
            if (playersCount >= 4)
            {
                rankingTop4.style.display = DisplayStyle.Flex;
            }

            if (playersCount >= 5)
            {
                rankingTop5.style.display = DisplayStyle.Flex;
            }
                    
            if (playersCount >= 6)
            {
                rankingTop6.style.display = DisplayStyle.Flex;
            }

            if (playersCount >= 7)
            {
                rankingTop7.style.display = DisplayStyle.Flex;
            }
                    
            if (playersCount >= 8)
            {
                rankingTop8.style.display = DisplayStyle.Flex;
            }
        }

        currentScreen = screen;
    }

    /// <summary>
    /// Fills a lobby slot and a PlayerController for every sub-player of every connected client,
    /// keyed by the sub-player's playerId, then decides whether the host may start.
    /// </summary>
    public void UpdateRoom()
    {
        foreach (PlayerInfo player in NetworkController.instance.clientPlayersInfos)
        {
            if (player.subPlayersInfo != null)
            {
                foreach (SubPlayerInfo subPlayer in player.subPlayersInfo)
                {
                    PopulePlayerSlot(subPlayer.playerId, subPlayer.playerName, subPlayer.ready);
                    AssignNetworkPlayer(player.playerIndex, subPlayer.randomId, subPlayer.playerId, subPlayer.playerName);
                }
            }
        }

        // Every client needs at least one sub-player and all of them ready; with no clients at
        // all, All returns true.
        bool allPlayerReady = NetworkController.instance.clientPlayersInfos.All(player => player.subPlayersInfo.Count > 0 && player.subPlayersInfo.All(subPlayer => subPlayer.ready));
        
        Debug.Log($"allPlayerReady: {allPlayerReady}");

        // Only the host's Start button is toggled, because non-hosts have it hidden by
        // ChangeScreen.
        if (NetworkController.instance.isHost)
        {
            lobbyContainer.Q<Button>("StartButton").SetEnabled(allPlayerReady);
        }
    }

    /// <summary>
    /// Rebuilds the browser rows from the open matches. With none, one message row is shown
    /// instead, the selection is cleared and Enter is disabled.
    /// </summary>
    public void RefreshMatchList(Dictionary<Guid, MatchInfo> openMatches)
    {
        matchesListViewData.Clear();

        if (openMatches.Count.Equals(0))
        {
            matchesListViewData.Add(new ListViewMatch() { Id = "Não há partidas criadas no momento", CurrentPlayers = string.Empty, MaxPlayers = string.Empty});
            selectedMatch = string.Empty;
            multiplayerContainer.Q<Button>("EnterButton").SetEnabled(false);
        }
        else
        {
            foreach (var match in openMatches.Values)
            {
                matchesListViewData.Add(
                    new ListViewMatch()
                    {
                        Id = match.matchId.ToString(),
                        CurrentPlayers = match.players.ToString(),
                        MaxPlayers = match.maxPlayers.ToString()
                    }
                );
            }
        }

        // Reassigning itemsSource and calling Rebuild makes the bindCell lambdas run again against
        // the refreshed list.
        matchesListView.itemsSource = matchesListViewData;
        matchesListView.Rebuild();
    }

    private void ButtonHoverEvent()
    {
        PlaySound(hoverSound);
    }

    private void PlaySound(AudioClip sound)
    {
        if (audioSource != null && sound != null)
        {
            // PlayOneShot lets hover and click sounds overlap instead of cutting each other off.
            audioSource.PlayOneShot(sound);
        }
    }

    /// <summary>
    /// Maps ranking positions 1 to 8 to their RankingTopN labels; any other id returns null.
    /// </summary>
    private Label GetLabelRanking(int id)
    {
        if (id.Equals(1))
        {
            return matchContainer.Q<Label>("RankingTop1");
        } else if (id.Equals(2))
        {
            return matchContainer.Q<Label>("RankingTop2");
        } else if (id.Equals(3))
        {
            return matchContainer.Q<Label>("RankingTop3");
        } else if (id.Equals(4))
        {
            return matchContainer.Q<Label>("RankingTop4");
        } else if (id.Equals(5))
        {
            return matchContainer.Q<Label>("RankingTop5");
        } else if (id.Equals(6))
        {
            return matchContainer.Q<Label>("RankingTop6");
        } else if (id.Equals(7))
        {
            return matchContainer.Q<Label>("RankingTop7");
        } else if (id.Equals(8))
        {
            return matchContainer.Q<Label>("RankingTop8");
        }
        else
        {
            return null;
        }
    }

    /// <summary>
    /// Transform.Find searches direct children by the name Player{n}, so a slot outside 1 to 8 or a
    /// renamed child yields null, and the GetComponent call then throws.
    /// </summary>
    private PlayerController GetPlayerController(int playerId)
    {
        return playersContainer.Find($"Player{playerId}").
            GetComponent<PlayerController>();
    }

}
