// Stand-in for the Rewired input library: a small working replacement, not Rewired. Eight players (ids 0-7), each with
// two map categories, both disabled at start: "Assignment" holds JoinGame, "Default" holds Option1..Option4. A press of
// a controller button comes from the host (ReInput.Press) and counts for one frame, only while its category is enabled.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Rewired
{
    public static class ReInput
    {
        public static bool isReady => true;

        public static PlayerHelper players { get; } = new PlayerHelper();

        // Stand-in only: a player presses the controller button of an action in this frame.
        public static void Press(int playerId, string actionName)
        {
            players.GetPlayer(playerId).pressedFrames[actionName] = Time.frameCount;
        }

        public class PlayerHelper
        {
            public IList<Player> Players { get; } = Enumerable.Range(0, 8).Select(id => new Player()).ToList();

            public int playerCount => Players.Count;

            public Player GetPlayer(int playerId)
            {
                return Players[playerId];
            }
        }
    }

    public class Player
    {
        private static readonly Dictionary<string, string> categories = new Dictionary<string, string>
        {
            ["JoinGame"] = "Assignment",
            ["Option1"] = "Default",
            ["Option2"] = "Default",
            ["Option3"] = "Default",
            ["Option4"] = "Default"
        };

        internal readonly Dictionary<string, int> pressedFrames = new Dictionary<string, int>();

        public ControllerHelper controllers { get; } = new ControllerHelper();

        public bool GetButtonDown(string actionName)
        {
            return pressedFrames.TryGetValue(actionName, out int frame) && frame == Time.frameCount
                && controllers.maps.enabledCategories.Contains(categories[actionName]);
        }

        public class ControllerHelper
        {
            public MapHelper maps { get; } = new MapHelper();
        }

        public class MapHelper
        {
            internal readonly HashSet<string> enabledCategories = new HashSet<string>();

            public void SetMapsEnabled(bool state, string categoryName)
            {
                if (state)
                {
                    enabledCategories.Add(categoryName);
                }
                else
                {
                    enabledCategories.Remove(categoryName);
                }
            }
        }
    }
}
