using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives the find-lobby and in-lobby panels and the chat box. Player cards and the start button
/// are rebuilt from LobbyManager's player list whenever that list changes.
/// </summary>
public class UIManager : MonoBehaviour
{
    // Private variable to track the current chat channel
    private ChatChannel currentChatChannel = ChatChannel.Lobby;

    // Add these lists to keep track of all the cards and buttons we create
    private List<GameObject> playerCardInstances = new List<GameObject>();
    private List<GameObject> lobbyButtonInstances = new List<GameObject>();

    /// <summary>
    /// The join button is enabled only when the code and the join password have exactly these
    /// lengths. Creating a lobby checks the password length too.
    /// </summary>
    private const int LOBBY_CODE_LENGTH = 6;
    private const int LOBBY_PASS_LENGTH = 4;

    [Header("PANELS")]
    [SerializeField] private GameObject findLobbyPanel;
    [SerializeField] private GameObject inLobbyPanel;

    [Header("FIND LOBBY ELEMENTS")]
    [SerializeField] private Button createLobbyButton;
    [SerializeField] private Button joinLobbyButton;
    [SerializeField] private TMP_InputField codeInputField;
    [SerializeField] private Button refreshButton;
    [SerializeField] private Transform friendsLobbyListContent;
    [SerializeField] private GameObject lobbyButtonPrefab;
    [SerializeField] private TMP_InputField passwordInputField_Create;
    [SerializeField] private TMP_InputField passwordInputField_Join;
    [SerializeField] private Button quitGameButton; // The quit button

    [Header("IN LOBBY ELEMENTS")]
    [SerializeField] private TextMeshProUGUI lobbyInfoText;
    [SerializeField] private Button switchTeamButton;
    [SerializeField] private Button startGameButton;
    [SerializeField] private Transform redTeamPanel;
    [SerializeField] private Transform blueTeamPanel;
    [SerializeField] private GameObject playerCardPrefab; // We need the prefab reference
    [SerializeField] private Button leaveLobbyButton;

    [Header("CHAT ELEMENTS")]
    [SerializeField] private TMP_InputField chatInputField;
    [SerializeField] private Button sendChatButton;
    [SerializeField] private Button chatModeButton;
    [SerializeField] private TextMeshProUGUI chatModeText; // The text on the chat mode button
    [SerializeField] private Transform chatContentPanel; // The "Content" of the ScrollView
    [SerializeField] private GameObject messagePrefab;

    // Singleton for easy access from other scripts
    public static UIManager Instance { get; private set; }

    private void Awake()
    {
        // A second UIManager destroys its whole GameObject, so Instance keeps pointing at the
        // first one.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
        }
        else
        {
            Instance = this;
        }
    }
    void Start()
    {
        createLobbyButton.onClick.AddListener(OnCreateLobbyClicked);
        joinLobbyButton.onClick.AddListener(OnJoinLobbyClicked);
        switchTeamButton.onClick.AddListener(OnSwitchTeamClicked);
        refreshButton.onClick.AddListener(OnRefreshClicked);
        leaveLobbyButton.onClick.AddListener(OnLeaveLobbyClicked);
        quitGameButton.onClick.AddListener(OnQuitGameClicked);

        // Add listeners to both input fields and set the initial button state.
        codeInputField.onValueChanged.AddListener(ValidateJoinButton);
        passwordInputField_Join.onValueChanged.AddListener(ValidateJoinButton);
        // The handler ignores its argument and reads the fields directly, so null is enough to set
        // the starting state.
        ValidateJoinButton(null); // Set the initial state to disabled.

        // Add listeners to chat elements
        sendChatButton.onClick.AddListener(OnSendChatClicked);
        chatModeButton.onClick.AddListener(OnChatModeSwitched);
        chatInputField.onValueChanged.AddListener(ValidateSendButton);
        // Null here only triggers a re-read of the chat field.
        ValidateSendButton(null); // Set the initial state to disabled

        // Set the initial UI state for the chat
        UpdateChatModeUI();
    }
    
    /// <summary>
    /// Requires a TextMeshProUGUI on the root of messagePrefab. Every call adds one more line under
    /// chatContentPanel.
    /// </summary>
    public void DisplayChatMessage(ChatMessageData messageData)
    {
        // 1. Create a new message object from the prefab
        GameObject messageObj = Instantiate(messagePrefab, chatContentPanel);
        TextMeshProUGUI messageText = messageObj.GetComponent<TextMeshProUGUI>();

        // 2. Determine the prefix and color
        string channelPrefix;
        if (messageData.Channel == ChatChannel.Lobby)
        {
            channelPrefix = "[Lobby]";
            messageText.color = Color.white;
        }
        else // Team message
        {
            // Any team other than Red is shown in cyan.
            channelPrefix = "[Team]";
            // This is a basic way to color by team. You could use more advanced string formatting for player names.
            messageText.color = (messageData.SenderTeam == Team.Red) ? Color.red : Color.cyan;
        }

        // 3. Set the final message text
        messageText.text = $"{channelPrefix} {messageData.SenderName}: {messageData.MessageContent}";
    }
    
    /// <summary>
    /// Only empty text disables the button. Whitespace-only text enables it, but OnSendChatClicked
    /// then drops it.
    /// </summary>
    private void ValidateSendButton(string text)
    {
        // The send button is only interactable if the input field has text.
        // The `text` parameter is just to match the signature of OnValueChanged.
        sendChatButton.interactable = !string.IsNullOrEmpty(chatInputField.text);
    }

    private void OnChatModeSwitched()
    {
        // Switch between Lobby and Team chat
        currentChatChannel = (currentChatChannel == ChatChannel.Lobby) ? ChatChannel.Team : ChatChannel.Lobby;

        // Update the UI to reflect the change
        UpdateChatModeUI();
    }

    private void UpdateChatModeUI()
    {
        if (currentChatChannel == ChatChannel.Lobby)
        {
            chatModeText.text = "All";
            chatModeText.color = Color.white;
        }
        else // Team Chat
        {
            chatModeText.text = "Team";
            chatModeText.color = Color.green;
        }
    }

    private void OnSendChatClicked()
    {
        string message = chatInputField.text;
        // Whitespace-only input is not sent and stays in the field.
        if (string.IsNullOrWhiteSpace(message)) return;

        // Use our ChatManager
        ChatManager.Instance.SendChatMessage(message, currentChatChannel);

        // Clear the input field
        chatInputField.text = "";
        // Keep keyboard focus on the input field
        chatInputField.ActivateInputField();
    }

    /// <summary>
    /// Subscribes only if LobbyManager.Instance exists at the moment this component is enabled.
    /// </summary>
    private void OnEnable()
    {
        // Wait until the LobbyManager is ready
        if (LobbyManager.Instance != null)
        {
            // Subscribe our OnLobbyPlayersChanged method to the event.
            // Now, whenever the event fires, our method will be called.
            LobbyManager.Instance.LobbyPlayers.OnListChanged += OnLobbyPlayersChanged;
        }
    }

    private void OnDisable()
    {
        // Always unsubscribe when the object is disabled or destroyed to prevent errors.
        if (LobbyManager.Instance != null)
        {
            // Must remove the same handler added in OnEnable, otherwise a disabled UI would keep
            // rebuilding cards.
            LobbyManager.Instance.LobbyPlayers.OnListChanged -= OnLobbyPlayersChanged;
        }
    }
    /// <summary>
    /// Old buttons are destroyed before the query, so a null or empty result leaves the list empty
    /// rather than stale.
    /// </summary>
    private async void OnRefreshClicked()
    {
        Debug.Log("Refreshing friends lobby list...");

        // Clear out the old lobby buttons first
        foreach (var buttonInstance in lobbyButtonInstances)
        {
            Destroy(buttonInstance);
        }
        lobbyButtonInstances.Clear();

        var friendLobbies = await LobbyManager.Instance.GetFriendLobbies();

        if (friendLobbies == null || friendLobbies.Count == 0)
        {
            Debug.Log("No friend lobbies found.");
            return;
        }

        foreach (var lobby in friendLobbies)
        {
            GameObject buttonInstance = Instantiate(lobbyButtonPrefab, friendsLobbyListContent);
            lobbyButtonInstances.Add(buttonInstance);
            // Names are resolved one lobby at a time, so buttons appear progressively as Steam
            // info requests complete.
            string friendName = await GetFriendName(lobby.Owner.Id);
            buttonInstance.GetComponentInChildren<TextMeshProUGUI>().text = $"{friendName}'s Lobby";
            var lobbyButton = buttonInstance.GetComponent<LobbyButton>();
            lobbyButton.Initialize(lobby);
            // The lambda captures this iteration's lobbyButton and reads AssociatedLobby only when
            // clicked.
            buttonInstance.GetComponent<Button>().onClick.AddListener(async () => await OnFriendLobbyButtonClicked(lobbyButton.AssociatedLobby));
        }
    }

    public void ClearPlayerCards()
    {
        // Destroy is deferred to the end of the frame. The list is cleared at once so new cards
        // are tracked separately.
        foreach (var cardInstance in playerCardInstances)
        {
            Destroy(cardInstance); // Destroy the old card GameObject
        }
        playerCardInstances.Clear();
    }

    private void OnSwitchTeamClicked()
    {
        LobbyManager.Instance.RequestTeamSwitch();
    }

    public void ShowFindLobbyPanel()
    {
        inLobbyPanel.SetActive(false);
        findLobbyPanel.SetActive(true);
        UpdateStartButtonState();
    }

    /// <summary>
    /// The event is not inspected. Every add, remove or change rebuilds all cards from the full
    /// list.
    /// </summary>
    private void OnLobbyPlayersChanged(NetworkListEvent<LobbyPlayerData> changeEvent)
    {
        // 1. Clear the old player cards
        ClearPlayerCards();

        // 2. Loop through the data we already have in our "cache" and create cards
        foreach (var playerData in LobbyManager.Instance.LobbyPlayers)
        {
            // Any team other than Red goes to the blue panel, which matches the blue count in
            // UpdateStartButtonState.
            Transform parentPanel = (playerData.Team == Team.Red) ? redTeamPanel : blueTeamPanel;
            GameObject cardObject = Instantiate(playerCardPrefab, parentPanel);
            
            // The host always has the server's client ID
            bool isPlayerHost = playerData.ClientId == NetworkManager.ServerClientId;
            cardObject.GetComponent<PlayerCard>().UpdateDisplay(playerData, isPlayerHost);
            playerCardInstances.Add(cardObject);
        }

        // 3. Update the start button state
        UpdateStartButtonState();
    }

    private void OnCreateLobbyClicked()
    {
        string password = passwordInputField_Create.text;
        // Only the length is checked, not whether the characters are digits.
        if (password.Length != LOBBY_PASS_LENGTH)
        {
            Debug.Log("Password must be 4 digits long!");
            return;
        }
        LobbyManager.Instance.CreateLobby(password);
    }

    private void OnJoinLobbyClicked()
    {
        // The code is upper-cased so it matches however it was typed. The password is passed
        // exactly as entered, and the join button already guarantees both lengths.
        string code = codeInputField.text.ToUpper();
        string password = passwordInputField_Join.text;
        LobbyManager.Instance.JoinLobbyByCode(code, password);
    }

    private void OnLeaveLobbyClicked()
    {
        LobbyManager.Instance.LeaveLobby();
    }

    private void OnQuitGameClicked()
    {
        // Tell the application to close.
        Application.Quit();
    }

    // This function will be called every time an input field's value changes.
    private void ValidateJoinButton(string text)
    {
        // Check if both conditions are met
        bool codeIsComplete = codeInputField.text.Length == LOBBY_CODE_LENGTH;
        // Both lengths must match exactly, so a longer paste also keeps the button disabled.
        bool passIsComplete = passwordInputField_Join.text.Length == LOBBY_PASS_LENGTH;

        // The button is only interactable if both conditions are true.
        joinLobbyButton.interactable = codeIsComplete && passIsComplete;
    }

    private async Task OnFriendLobbyButtonClicked(Steamworks.Data.Lobby lobby)
    {
        // Resolves the owner's name again, only for the log line.
        string friendName = await GetFriendName(lobby.Owner.Id);
        Debug.Log($"Attempting to join {friendName}'s lobby ({lobby.Id})...");
        await LobbyManager.Instance.JoinLobby(lobby, passwordInputField_Join.text);
    }


    public void ShowInLobbyPanel()
    {
        findLobbyPanel.SetActive(false);
        inLobbyPanel.SetActive(true);
        UpdateStartButtonState();
    }

    public void UpdateLobbyInfoText(string code, string password)
    {
        lobbyInfoText.text = $"CODE: {code} | PASS: {password}";
    }

    private async Task<string> GetFriendName(Steamworks.SteamId steamId)
    {
        var friend = new Steamworks.Friend(steamId);
        // Steam info is requested only when the cached name is empty. The fallback applies only to
        // null, and an empty name is returned as is.
        if (string.IsNullOrEmpty(friend.Name))
        {
            await friend.RequestInfoAsync();
        }
        return friend.Name ?? "Friend's";
    }

    private void UpdateStartButtonState()
    {
        // Clients never see the start button. For them the interactable state is left untouched.
        bool isHost = NetworkManager.Singleton.IsHost;
        startGameButton.gameObject.SetActive(isHost); // Only host can see the start button

        if (!isHost) return;

        var players = LobbyManager.Instance.LobbyPlayers;

        // A game requires at least 2 players to start.
        if (players.Count < 2)
        {
            startGameButton.interactable = false;
            return;
        }

        // Host example: 3 players all Red gives red 3 and blue 0, so the button stays disabled. 1
        // Red and 1 Blue enables it.
        int redTeamCount = 0;
        int blueTeamCount = 0;
        foreach (var player in players)
        {
            if (player.Team == Team.Red) redTeamCount++;
            else blueTeamCount++;
        }

        // Teams must not be empty
        if (redTeamCount == 0 || blueTeamCount == 0) 
        {
            startGameButton.interactable = false;
        }
        else 
        {
            startGameButton.interactable = true;
        }
    }
}
