/*
 * Reads one local player's four option buttons through Rewired each frame and turns them into
 * actions that depend on the current UI screen. Nothing is read until a Rewired player id is
 * assigned and Rewired reports it is ready. On the Online lobby screen Option4 requests a ready
 * change through NetworkController. In an offline match, answers go straight to the UI with a
 * one-based player number. In an online match they go to NetworkController with the network
 * sub-player id.
 */
using UnityEngine;
using Rewired;

public class PlayerController : MonoBehaviour
        {
            /// <summary>
            /// Zero-based local index; offline answers report it plus one.
            /// </summary>
            public int playerId;
            public string playerName;
            public int playerPoints;
            public bool playerReady;

            public int networkPlayerId;
            /// <summary>
            /// Identifies this player to the server in ready-change and answer requests.
            /// </summary>
            public int networkSubPlayerId;
            void Awake()
            {
            }

            /// <summary>
            /// Null until a Rewired player is bound to this controller; Update returns early while
            /// it is null.
            /// </summary>
            public int? rewiredPlayerId;
            private Player player;

            bool option1;
            bool option2;
            bool option3;
            bool option4;

            void Update()
            {
                if (rewiredPlayerId != null)
                {
                    // Fetched again every frame, so a changed rewiredPlayerId takes effect on the
                    // next Update.
                    player = ReInput.players.GetPlayer(rewiredPlayerId.Value);
                }

                if (!ReInput.isReady || player == null || rewiredPlayerId == null)
                {
                    return;
                }

                GetInput();
                ProcessInput();
            }

            private void GetInput()
            {
                // The flags are refreshed only on these four screens, and ProcessInput acts only
                // on screens among them.
                if (UI.instance.currentScreen.Equals("Offline") || UI.instance.currentScreen.Equals("Online"))
                {
                    // GetButtonDown is true only on the frame the button goes down, so holding a
                    // button sends one answer, not one per frame.
                    option1 = player.GetButtonDown("Option1");
                    option2 = player.GetButtonDown("Option2");
                    option3 = player.GetButtonDown("Option3");
                    option4 = player.GetButtonDown("Option4");
                }
                else if (UI.instance.currentScreen.Equals("OfflineMatch") || UI.instance.currentScreen.Equals("OnlineMatch"))
                {
                    option1 = player.GetButtonDown("Option1");
                    option2 = player.GetButtonDown("Option2");
                    option3 = player.GetButtonDown("Option3");
                    option4 = player.GetButtonDown("Option4");
                }
            }

            private void ProcessInput()
            {
                if (UI.instance.currentScreen.Equals("Online"))
                {
                    // On the lobby screen Option4 doubles as the ready toggle.
                    if (option4)
                    {
                        Debug.Log($"PlayerId: {playerId} - playerName: {playerName} networkPlayerId: {networkPlayerId} - networkSubPlayerId: {networkSubPlayerId}");

                        NetworkController.instance.RequestReadyChange(networkSubPlayerId);
                    }
                }
                else if(UI.instance.currentScreen.Equals("OfflineMatch"))
                {                    
                    // Presses made while the UI is not accepting answers are discarded.
                    if(UI.instance.acceptingAnswers)
                    {                        
                        // This is an else-if chain, so when several buttons go down in one frame
                        // the lowest option wins; with Option2 and Option4 together, only 2 is
                        // sent.
                        if(option1)
                        {
                            // Option ids run from 1 to 4, and player 0 is reported as player 1.
                            UI.instance.ChoosenAnswer(playerId+1,1);
                        }
                        else if (option2)
                        {
                            UI.instance.ChoosenAnswer(playerId+1,2);
                        }
                        else if (option3)
                        {
                            UI.instance.ChoosenAnswer(playerId+1,3);
                        }
                        else if (option4)
                        {
                            UI.instance.ChoosenAnswer(playerId+1,4);
                        }
                    }
                }
                else if(UI.instance.currentScreen.Equals("OnlineMatch"))
                {
                    if(UI.instance.acceptingAnswers)
                    {                        
                        if(option1)
                        {
                            // Online answers carry the sub-player id unchanged.
                            NetworkController.instance.ChoosenAnswer(networkSubPlayerId,1);
                        }
                        else if (option2)
                        {
                            NetworkController.instance.ChoosenAnswer(networkSubPlayerId,2);
                        }
                        else if (option3)
                        {
                            NetworkController.instance.ChoosenAnswer(networkSubPlayerId,3);
                        }
                        else if (option4)
                        {
                            NetworkController.instance.ChoosenAnswer(networkSubPlayerId,4);
                        }
                    }
                }
            }            
        }
