// The console start: does the Unity player's part. It signs in to Steam, builds what LobbyScene and its
// prefabs hold, runs about 60 frames a second and takes the user's clicks and typing as typed commands.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Threading;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Templates under this inactive root count as hidden, so a UIManager field wired to one is
    /// reported by Click instead of clicked.
    /// </summary>
    private static GameObject canvas;

    /// <summary>
    /// Builds all objects before the first frame, then runs until Application.Quit.
    /// </summary>
    static int Main()
    {
        SteamClient.Init(480, false);
        var prefabs = Make("Prefabs", null);
        prefabs.SetActive(false);
        var networkManagerPrefab = Make("networkManagerPrefab", prefabs, typeof(NetworkManager), typeof(FacepunchTransport));
        var playerCardPrefab = Make("playerCardPrefab", prefabs, typeof(PlayerCard));
        Make("nameText", playerCardPrefab, typeof(TextMeshProUGUI));
        Make("avatarImage", playerCardPrefab, typeof(RawImage));
        Label(Make("hostStarIcon", playerCardPrefab), "Host");
        Label(Make("muteButton", playerCardPrefab, typeof(Button), typeof(Image)), "Mute");
        // The card's children must exist first, since Wire finds each serialized field's object by
        // name among them.
        Wire(playerCardPrefab.GetComponent<PlayerCard>(), playerCardPrefab);
        var lobbyButtonPrefab = Label(Make("lobbyButtonPrefab", prefabs, typeof(LobbyButton), typeof(Button)), "");
        var messagePrefab = Make("messagePrefab", prefabs, typeof(TextMeshProUGUI));

        Make("SteamManager", null, typeof(SteamManager));
        var lobbyManager = Make("LobbyManager", null, typeof(LobbyManager)).GetComponent<LobbyManager>();
        Make("ChatManager", null, typeof(ChatManager));
        Make("VoiceController", null, typeof(VoiceController));
        Make("VoiceManager", null, typeof(VoiceManager));

        // The canvas stays inactive until UIManager is added and wired, so that its start-up,
        // which as in Unity waits for activation, sees set fields.
        canvas = Make("Canvas", null);
        canvas.SetActive(false);
        var find = Make("findLobbyPanel", canvas);
        Make("codeInputField", find, typeof(TMP_InputField));
        Make("passwordInputField_Create", find, typeof(TMP_InputField));
        Make("passwordInputField_Join", find, typeof(TMP_InputField));
        Label(Make("createLobbyButton", find, typeof(Button)), "Create");
        Label(Make("joinLobbyButton", find, typeof(Button)), "Join");
        Label(Make("refreshButton", find, typeof(Button)), "Refresh");
        Make("friendsLobbyListContent", find);
        Label(Make("quitGameButton", find, typeof(Button)), "Quit");
        var inLobby = Make("inLobbyPanel", canvas);
        // Hidden at first, so only findLobbyPanel's buttons pass Click's activeInHierarchy check.
        inLobby.SetActive(false);
        Make("lobbyInfoText", inLobby, typeof(TextMeshProUGUI));
        Make("redTeamPanel", inLobby);
        Make("blueTeamPanel", inLobby);
        Label(Make("switchTeamButton", inLobby, typeof(Button)), "Switch Team");
        Label(Make("startGameButton", inLobby, typeof(Button)), "Start Game");
        Label(Make("leaveLobbyButton", inLobby, typeof(Button)), "Leave");
        Make("chatContentPanel", inLobby);
        Make("chatInputField", inLobby, typeof(TMP_InputField));
        Label(Make("sendChatButton", inLobby, typeof(Button)), "Send");
        Make("chatModeText", Make("chatModeButton", inLobby, typeof(Button)), typeof(TextMeshProUGUI));
        var ui = canvas.AddComponent<UIManager>();
        // Roots are searched in order, so a name found under both the canvas and the prefabs
        // resolves to the canvas object.
        Wire(ui, canvas, prefabs);
        Wire(lobbyManager, prefabs);
        canvas.SetActive(true);
        SceneManager.RaiseSceneLoaded("LobbyScene");

        var lines = new BlockingCollection<string>();
        // ReadLine blocks, so reading runs on a background thread that cannot keep the process
        // alive; null at the end of input completes the queue.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        var resume = DateTime.MinValue;
        for (PlayerLoop.Tick(); !PlayerLoop.Quitting; PlayerLoop.Tick())
        {
            Thread.Sleep(16);
            while (DateTime.UtcNow >= resume && lines.TryTake(out string line)) resume = Command(line);
            // IsCompleted is true only once input has ended and every line is taken, so the player
            // quits after the last command and its wait.
            if (DateTime.UtcNow >= resume && lines.IsCompleted) Application.Quit();
        }
        PlayerLoop.Quit();
        return 0;
    }

    private static GameObject Make(string name, GameObject parent, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent?.transform);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    /// <summary>
    /// The label text is what `click TEXT` matches when no UIManager field has that name.
    /// </summary>
    private static GameObject Label(GameObject go, string text)
    {
        Make("Text", go, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>().text = text;
        return go;
    }

    /// <summary>Sets each [SerializeField] to the object of its name under the roots, as the scene file would.</summary>
    private static void Wire(Component target, params GameObject[] roots)
    {
        foreach (var field in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.IsDefined(typeof(SerializeField))))
        {
            // Each root's subtree is searched, root included; First throws when no root holds an
            // object of the field's name.
            var go = roots.Select(r => Find(r.transform, t => t.gameObject.name == field.Name)).First(t => t != null).gameObject;
            // A GameObject field gets the object, a Transform field its transform, any other field
            // the component of that type, or null when the object lacks it.
            field.SetValue(target, field.FieldType == typeof(GameObject) ? go : field.FieldType == typeof(Transform) ? go.transform : go.GetComponent(field.FieldType));
        }
    }

    private static Transform Find(Transform root, Func<Transform, bool> match)
    {
        // Depth-first, a node before its children, so the first match in that order wins; null
        // when none.
        return match(root) ? root : root.children.Select(c => Find(c, match)).FirstOrDefault(t => t != null);
    }

    private static T Field<T>(string name) where T : class
    {
        // Null when UIManager has no private field of that name or its value is not a T.
        return typeof(UIManager).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(UIManager.Instance) as T;
    }

    /// <summary>Carries out one typed command; returns when the next one may run.</summary>
    private static DateTime Command(string line)
    {
        // Splits at the first space only: `type chatInputField hello there` gives field
        // chatInputField and text `hello there`.
        string[] words = line.Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "type":
                string[] field = rest.Split(' ', 2);
                var input = Field<TMP_InputField>(field[0]);
                if (input == null) Console.WriteLine($"No input field {field[0]}.");
                else input.text = field.Length > 1 ? field[1] : "";
                break;
            case "click":
                // A UIManager field name is tried first, then an active button under the canvas
                // whose first TextMeshProUGUI reads exactly the text, so `click Create` finds
                // createLobbyButton by its label.
                Click(Field<Button>(rest) ?? Find(canvas.transform, t => t.gameObject.activeInHierarchy && t.GetComponent<Button>() != null
                    && t.GetComponentInChildren<TextMeshProUGUI>()?.text == rest)?.GetComponent<Button>(), rest);
                break;
            case "mute":
                var card = Find(canvas.transform, t => t.GetComponent<PlayerCard>() != null && t.gameObject.activeInHierarchy && Find(t, n => n.gameObject.name == "nameText").GetComponent<TextMeshProUGUI>().text == rest);
                Click(card == null ? null : Find(card, t => t.gameObject.name == "muteButton").GetComponent<Button>(), "mute on " + rest);
                break;
            case "hold": Keyboard.Press(rest); break;
            case "release": Keyboard.Release(rest); break;
            case "join": SteamFriends.JoinGame(rest); break;
            case "show":
                Console.WriteLine("screen:");
                Show(canvas.transform, 1);
                Console.WriteLine("end of screen");
                break;
            // Invariant culture, so `wait 0.5` is half a second in any locale.
            case "wait": return DateTime.UtcNow.AddSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture));
            case "quit": Application.Quit(); break;
            default: Console.WriteLine($"Unknown command: {line}"); break;
        }
        return DateTime.MinValue;
    }

    /// <summary>
    /// A missing, hidden or non-interactable button is reported, not clicked, as a user could not
    /// click it; otherwise the onClick listeners run directly.
    /// </summary>
    private static void Click(Button button, string name)
    {
        if (button == null) Console.WriteLine($"No button {name}.");
        else if (!button.gameObject.activeInHierarchy) Console.WriteLine($"Button {name} is hidden; not clicked.");
        else if (!button.interactable) Console.WriteLine($"Button {name} is disabled; not clicked.");
        else button.onClick.Invoke();
    }

    private static void Show(Transform t, int depth)
    {
        // An object inactive itself or listed in PlayerLoop.doomed is left out with all its
        // children.
        if (!t.gameObject.activeSelf || PlayerLoop.doomed.Contains(t.gameObject)) return;
        // Two spaces of indent per level, then the name and each component's Shows text.
        Console.WriteLine(new string(' ', 2 * depth) + t.gameObject.name + string.Concat(t.gameObject.components.Select(c => c.Shows)));
        foreach (var child in t.children) Show(child, depth + 1);
    }
}
