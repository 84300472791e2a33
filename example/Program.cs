// The host's part: what Unity's scene would hold, built in code (the UI with its view, the players container,
// PlayersAssignment, NetworkController, the NetworkManager and its prefabs), then the frame loop. With -batchmode the
// program is the dedicated server; otherwise a client, which prints its visible screen to stdout whenever it changes
// and reads typed commands from stdin, one a frame (see README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Mirror;
using Rewired;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

public static class Program
{
    /// <summary>
    /// Filled by the stdin thread and drained on the frame loop, hence a concurrent queue; lines
    /// typed faster than frames run one a frame, in the order typed.
    /// </summary>
    private static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
    private static VisualElement root;
    /// <summary>
    /// Starts null, so the first frame always prints, even an empty screen, which is just the
    /// separator line.
    /// </summary>
    private static string lastScreen;

    public static void Main(string[] args)
    {
        var ui = new GameObject("UI");
        // The view asset must be set before rootVisualElement is read, because the document builds
        // its tree from that asset on the first read and keeps it.
        ui.AddComponent<UIDocument>().visualTreeAsset = Resources.Load<VisualTreeAsset>("Main");
        root = ui.GetComponent<UIDocument>().rootVisualElement;

        var playersContainer = new GameObject("Players");
        for (int i = 1; i <= 8; i++)
        {
            var player = new GameObject($"Player{i}");
            player.transform.parent = playersContainer.transform;
            player.AddComponent<PlayerController>();
        }
        ui.AddComponent<UI>().playersContainer = playersContainer.transform;
        new GameObject("PlayersAssignment").AddComponent<PlayersAssignment>();

        GameObject playerData = CreatePrefab("PlayerData", typeof(PlayerData));
        GameObject matchController = CreatePrefab("MatchController", typeof(MatchController));
        GameObject playerPrefab = CreatePrefab("Player", typeof(PlayerManager));
        playerPrefab.GetComponent<PlayerManager>().playerPrefab = playerData;
        new GameObject("NetworkController").AddComponent<NetworkController>().matchControllerPrefab = matchController;

        var manager = new GameObject("NetworkManager").AddComponent<MatchNetworkManager>();
        manager.playerPrefab = playerPrefab;
        // Together with playerPrefab, this list is where a client looks up, by name, the prefab
        // that the server tells it to spawn.
        manager.spawnPrefabs.AddRange(new[] { playerData, matchController });
        // IndexOf gives -1 without -port, so the manager's default port stays; with "-port 7800"
        // the next argument gives 7800, and a -port with nothing after it throws here.
        int port = Array.IndexOf(args, "-port");
        if (port >= 0)
        {
            manager.port = int.Parse(args[port + 1]);
        }

        if (Application.isBatchMode)
        {
            Application.Run(() => { });
            return;
        }

        // ReadLine blocks, so it runs off the frame loop; as a background thread it does not keep
        // the process alive, and it ends when stdin ends.
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                commands.Enqueue(line);
            }
        }) { IsBackground = true }.Start();

        // The screen is printed before the command runs, so a command's effect shows from the next
        // frame on.
        Application.Run(() =>
        {
            PrintScreen();
            if (commands.TryDequeue(out string command))
            {
                RunCommand(command);
            }
        });
    }

    private static GameObject CreatePrefab(string name, Type behaviour)
    {
        var prefab = new GameObject(name) { isPrefab = true };
        prefab.AddComponent<NetworkIdentity>();
        prefab.AddComponent<NetworkMatch>();
        prefab.AddComponent(behaviour);
        return prefab;
    }

    private static void RunCommand(string command)
    {
        // Runs of spaces give no empty words; a blank line gives no words at all, so words[0]
        // throws and the catch below reports it.
        string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words[0])
            {
                case "click":
                    // Needs a shown button with that name that is enabled through all its
                    // ancestors; if there is none, First throws.
                    Visible(root).OfType<Button>().First(button => button.name == words[1] && button.enabledInHierarchy).SendEvent(new ClickEvent());
                    break;
                case "select":
                    // "select 2" picks row 2 of the first shown list and clicks the list; a row at
                    // or past the item count throws.
                    var list = Visible(root).OfType<MultiColumnListView>().First();
                    int row = int.Parse(words[1]);
                    list.selectedIndex = row < list.itemsSource.Count ? row : throw new ArgumentOutOfRangeException(nameof(row));
                    list.SendEvent(new ClickEvent());
                    break;
                case "press":
                    ReInput.Press(int.Parse(words[1]), words[2]);
                    break;
                case "send":
                    ((Component)Object.FindObjectOfType(Type.GetType(words[1]))).SendMessage(words[2]);
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    throw new FormatException(words[0]);
            }
        }
        catch (Exception)
        {
            Console.Error.WriteLine($"Comando não executado: {command}");
        }
    }

    // The elements shown: those whose own display and whose ancestors' display are not None.
    private static IEnumerable<VisualElement> Visible(VisualElement element)
    {
        if (element.style.display == DisplayStyle.None)
        {
            return Enumerable.Empty<VisualElement>();
        }
        // A list is yielded without its descendants: PrintScreen prints its rows as numbered
        // lines, so its cell labels must not show up again as separate labels.
        return element is MultiColumnListView ? new[] { element } : element.Children().SelectMany(Visible).Prepend(element);
    }

    private static void PrintScreen()
    {
        var screen = new StringBuilder();

        foreach (VisualElement element in Visible(root))
        {
            if (element is Label label && label.text != string.Empty)
            {
                screen.AppendLine($"{label.name}: {label.text}{ColourName(label.style.color)}");
            }
            else if (element is Button button)
            {
                screen.AppendLine($"[{button.name}] {button.text}{(button.enabledInHierarchy ? string.Empty : " (disabled)")}");
            }
            else if (element is MultiColumnListView list)
            {
                foreach (var (row, i) in list.Children().Select((row, i) => (row, i)))
                {
                    screen.AppendLine($"{list.name}[{i}]: {string.Join(" | ", row.Children().Cast<Label>().Select(cell => cell.text))}");
                }
            }
        }

        // Output only when the text changes, each screen ending in a "----" line, so an idle loop
        // prints nothing.
        if (screen.ToString() != lastScreen)
        {
            lastScreen = screen.ToString();
            Console.Write(lastScreen + "----\n");
        }
    }

    private static string ColourName(StyleColor? colour)
    {
        if (colour == null || colour.Value.value == Color.white)
        {
            return string.Empty;
        }
        // The name of the static Color property equal to the colour, found by reflection: red text
        // gives " [red]". A colour that no such property equals makes First throw.
        return " [" + typeof(Color).GetProperties(BindingFlags.Public | BindingFlags.Static).First(property => property.GetValue(null).Equals(colour.Value.value)).Name + "]";
    }
}
