/*
 * Runs the Steam lobby and the Netcode session that sits on top of it, and keeps the replicated
 * list of players and their teams. The host creates a Steam lobby, publishes its own SteamId and a
 * short code, and starts hosting. A joiner enters the lobby through a button, a code or a friend
 * invite. OnLobbyEntered then packs the SteamId, the password and a Steam auth ticket into the
 * connection payload. ApprovalCheck unpacks and checks that payload, records the client-to-SteamId
 * mapping, and OnClientConnectedCallback uses that mapping to add the player to a team. Shutdown
 * clears this shared state whether the player leaves or is disconnected.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Netcode;
using Netcode.Transports.Facepunch;
using UnityEngine;
using UnityEngine.SceneManagement;
using Steamworks;
using Steamworks.Data;

public enum Team { Red, Blue }

/// <summary>
/// Equality compares only SteamId, so two entries for the same Steam user count as equal whatever
/// their client id or team.
/// </summary>
public struct LobbyPlayerData : INetworkSerializable, System.IEquatable<LobbyPlayerData>
{
    public ulong SteamId;
    public ulong ClientId;
    public FixedString64Bytes SteamName;
    public Team Team;

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref SteamId);
        serializer.SerializeValue(ref ClientId);
        serializer.SerializeValue(ref SteamName);
        serializer.SerializeValue(ref Team);
    }

    public bool Equals(LobbyPlayerData other)
    {
        return SteamId == other.SteamId;
    }
}

public class LobbyManager : NetworkBehaviour
{
    public static LobbyManager Instance { get; private set; }

    [SerializeField]
    private GameObject networkManagerPrefab;

    private NetworkManager networkManager;

    public Lobby CurrentLobby { get; private set; }

    /// <summary>
    /// Replicated to all clients and written only by the server; it is created in Awake because the
    /// instance persists across scenes.
    /// </summary>
    public NetworkList<LobbyPlayerData> LobbyPlayers;

    private const string HostAddressKey = "HostAddress";
    private const string LobbyCodeKey = "LobbyCode";
    // Kept off the public lobby data: the host checks it at approval, a joiner sends it.
    private string lobbyPassword = "";

    /// <summary>
    /// Together these allow two teams of 4 in a lobby of 8.
    /// </summary>
    private const int MAX_PLAYERS_PER_TEAM = 4;
    private const int MAX_LOBBY_SIZE = 8;

    private void Awake()
    {
        // A duplicate is destroyed before it creates a NetworkList, so only the surviving instance
        // owns the list.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        else
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            LobbyPlayers = new NetworkList<LobbyPlayerData>();
        }
    }

    private void OnEnable()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private void OnDisable()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
        if (networkManager != null)
        {
            UnsubscribeFromEvents();
        }
    }

    /// <summary>
    /// The NetworkManager and event hooks are set up again each time the lobby scene loads.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == "LobbyScene")
        {
            InitializeNetworkManager();
        }
    }

    /// <summary>
    /// Reuses a NetworkManager that is already in the scene and creates one from the prefab only
    /// when none exists.
    /// </summary>
    private void InitializeNetworkManager()
    {
        networkManager = FindFirstObjectByType<NetworkManager>();
        if (networkManager == null)
        {
            networkManager = Instantiate(networkManagerPrefab).GetComponent<NetworkManager>();
        }

        // Unsubscribing first means reloading the scene never registers the same handler twice.
        UnsubscribeFromEvents();
        SubscribeToEvents();
    }

    private void SubscribeToEvents()
    {
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;

        networkManager.ConnectionApprovalCallback += ApprovalCheck;

        networkManager.OnClientConnectedCallback += OnClientConnectedCallback;
        networkManager.OnClientDisconnectCallback += OnClientDisconnectCallback;
    }

    private void UnsubscribeFromEvents()
    {
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;

        if (networkManager != null)
        {
            networkManager.ConnectionApprovalCallback -= ApprovalCheck;
            networkManager.OnClientConnectedCallback -= OnClientConnectedCallback;
            networkManager.OnClientDisconnectCallback -= OnClientDisconnectCallback;
        }
    }

    /// <summary>
    /// Filled at approval and read when the client connects; an entry is removed when the client
    /// disconnects or the server shuts down.
    /// </summary>
    private Dictionary<ulong, ulong> clientIdToSteamId = new Dictionary<ulong, ulong>();

    private AuthTicket authTicket;

    /// <summary>
    /// Example payload: a 3-byte password and a 234-byte ticket give 8 SteamId bytes, then the
    /// length byte 3, then the password at 9 to 11, then the ticket from 12, for 246 bytes in all.
    /// </summary>
    private void ApprovalCheck(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
    {
        // Counts only players already listed, so the check sees the lobby as it is at approval
        // time.
        if (LobbyPlayers.Count >= MAX_LOBBY_SIZE)
        {
            response.Approved = false;
            response.Reason = "Lobby is full.";
            return;
        }

        ulong steamId;

        // The host's own connection carries no payload, so its SteamId comes from the local Steam
        // client and no ticket is checked.
        if (request.ClientNetworkId == networkManager.LocalClientId)
        {
            steamId = SteamClient.SteamId;
        }
        else
        {
            // Refuses the connection when the payload is shorter than its 9-byte header plus the
            // password length that the header declares.
            if (request.Payload == null || request.Payload.Length < 9 || request.Payload.Length < 9 + request.Payload[8])
            {
                response.Approved = false;
                return;
            }
            steamId = BitConverter.ToUInt64(request.Payload, 0);
            int passwordLength = request.Payload[8];
            if (Encoding.UTF8.GetString(request.Payload, 9, passwordLength) != lobbyPassword)
            {
                response.Approved = false;
                response.Reason = "Wrong password.";
                return;
            }

            // Everything after the password is the auth ticket; if it is empty or Steam will not
            // begin a session for that SteamId, the connection is refused.
            byte[] ticketData = new byte[request.Payload.Length - 9 - passwordLength];
            Buffer.BlockCopy(request.Payload, 9 + passwordLength, ticketData, 0, ticketData.Length);
            if (ticketData.Length == 0 || SteamUser.BeginAuthSession(ticketData, steamId) != BeginAuthResult.OK)
            {
                response.Approved = false;
                response.Reason = "Steam authentication failed.";
                return;
            }
        }

        // The mapping must exist before the connected callback fires, because AddPlayerToList adds
        // nobody without it.
        clientIdToSteamId[request.ClientNetworkId] = steamId;

        response.Approved = true;
        response.CreatePlayerObject = true;
        response.Pending = false;
    }

    private void OnClientConnectedCallback(ulong clientId)
    {
        if (!IsServer) return;

        Debug.Log($"[Server] Client {clientId} connected, adding to list.");
        AddPlayerToList(clientId);
    }

    private void OnClientDisconnectCallback(ulong clientId)
    {
        if (IsServer)
        {
            // On the server, the host's own disconnect ends the whole lobby, while any other
            // client's disconnect removes only that player.
            if (clientId == NetworkManager.ServerClientId)
            {
                Debug.Log("[Server] Host disconnected. Shutting down lobby.");
                Shutdown();
            }
            else
            {
                Debug.Log($"[Server] Client {clientId} disconnected. Removing from list.");
                RemovePlayerFromList(clientId);
            }
        }
        else
        {
            Debug.Log("[Client] Disconnected from server.");
            Shutdown();
        }

    }

    public void LeaveLobby()
    {
        Debug.Log("LeaveLobby button clicked.");
        Shutdown();
    }

    /// <summary>
    /// Clears server state first, then cancels this client's ticket, leaves the Steam lobby and
    /// stops Netcode, so the UI returns to lobby search on both host and clients.
    /// </summary>
    private void Shutdown()
    {
        Debug.Log("Shutdown() called.");
        if (IsServer)
        {
            Debug.Log("[Server] Clearing server state before shutdown.");
            LobbyPlayers.Clear();
            // Ends every Steam auth session opened in ApprovalCheck; the host's own SteamId is
            // skipped because no session was begun for it.
            foreach (var entry in clientIdToSteamId)
            {
                if (entry.Value != SteamClient.SteamId)
                {
                    SteamUser.EndAuthSession(entry.Value);
                }
            }
            clientIdToSteamId.Clear();
        }

        if (authTicket != null)
        {
            authTicket.Cancel();
            authTicket = null;
        }

        // Resetting to default marks the lobby as left, so a second Shutdown call does not leave
        // it again.
        if (CurrentLobby.Id.IsValid)
        {
            CurrentLobby.Leave();
            CurrentLobby = default;
        }

        if (networkManager != null && networkManager.IsListening)
        {
            networkManager.Shutdown();
        }

        UIManager.Instance.ShowFindLobbyPanel();
        UIManager.Instance.ClearPlayerCards();
    }

    private void AddPlayerToList(ulong clientId)
    {
        // Clients with no approval mapping are ignored, and an id that is already listed is not
        // added again.
        if (clientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            foreach (var player in LobbyPlayers) { if (player.ClientId == clientId) return; }

            int redCount = 0, blueCount = 0;
            foreach (var player in LobbyPlayers)
            {
                if (player.Team == Team.Red) redCount++;
                else blueCount++;
            }
            // New players join the smaller team, and a tie goes to Red: with 2 red and 1 blue the
            // player goes to Blue, and with 1 and 1 to Red.
            Team assignedTeam = (blueCount < redCount) ? Team.Blue : Team.Red;

            LobbyPlayers.Add(new LobbyPlayerData
            {
                SteamId = steamId,
                ClientId = clientId,
                SteamName = new Friend(steamId).Name,
                Team = assignedTeam
            });
        }
    }

    private void RemovePlayerFromList(ulong clientId)
    {
        if (clientIdToSteamId.TryGetValue(clientId, out ulong steamId))
        {
            if (steamId != SteamClient.SteamId)
            {
                SteamUser.EndAuthSession(steamId);
            }
            clientIdToSteamId.Remove(clientId);
        }
        // Removes only the first entry whose client id matches.
        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == clientId)
            {
                LobbyPlayers.RemoveAt(i);
                return;
            }
        }
    }

    public void RequestTeamSwitch()
    {
        SwitchTeamServerRpc();
    }

    /// <summary>
    /// The player to switch is the RPC sender, so a client can move only itself.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SwitchTeamServerRpc(ServerRpcParams rpcParams = default)
    {
        if (NetworkManager == null || !NetworkManager.IsListening) return;

        ulong senderClientId = rpcParams.Receive.SenderClientId;

        for (int i = 0; i < LobbyPlayers.Count; i++)
        {
            if (LobbyPlayers[i].ClientId == senderClientId)
            {
                LobbyPlayerData playerData = LobbyPlayers[i];
                Team newTeam = (playerData.Team == Team.Red) ? Team.Blue : Team.Red;
                int playersInNewTeam = 0;
                foreach (var p in LobbyPlayers)
                {
                    if (p.Team == newTeam) playersInNewTeam++;
                }
                // The player being moved is on the other team, so the count covers only other
                // players: with 4 already on Blue, a Red player cannot switch.
                if (playersInNewTeam >= MAX_PLAYERS_PER_TEAM)
                {
                    Debug.Log($"Cannot switch to team {newTeam}. Team is full.");
                    return;
                }
                // The entry is a struct copy, so it has to be written back into the list for the
                // change to be stored and replicated.
                playerData.Team = newTeam;
                LobbyPlayers[i] = playerData;
                break;
            }
        }
    }

    public async void CreateLobby(string password)
    {
        try
        {
            Lobby? lobbyResult = await SteamMatchmaking.CreateLobbyAsync(MAX_LOBBY_SIZE);
            if (lobbyResult.HasValue) { HandleLobbyCreation(lobbyResult.Value, password); }
        }
        catch (Exception e) { Debug.LogError("Error creating lobby: " + e.Message); }
    }

    /// <summary>
    /// Stores the password only in this instance, while the host SteamId and the code become lobby
    /// data that joiners read.
    /// </summary>
    private void HandleLobbyCreation(Lobby lobby, string password)
    {
        CurrentLobby = lobby;
        var shortLobbyCode = GenerateLobbyCode();

        lobby.SetData(HostAddressKey, SteamClient.SteamId.ToString());
        lobby.SetData(LobbyCodeKey, shortLobbyCode);
        lobbyPassword = password;
        lobby.SetPublic();

        networkManager.StartHost();

        UIManager.Instance.ShowInLobbyPanel();
        UIManager.Instance.UpdateLobbyInfoText(shortLobbyCode, password);
    }

    private void OnLobbyEntered(Lobby lobby)
    {
        CurrentLobby = lobby;
        // When Netcode is already running, as on the host after creating the lobby, only the UI is
        // updated and no client is started.
        if (!networkManager.IsHost && !networkManager.IsClient)
        {
            authTicket?.Cancel();
            authTicket = SteamUser.GetAuthSessionTicket();
            byte[] ticketData = authTicket?.Data ?? Array.Empty<byte>();
            byte[] passwordData = Encoding.UTF8.GetBytes(lobbyPassword);
            // Builds the payload in the layout that ApprovalCheck reads: 8-byte SteamId, a length
            // byte, the password, then the ticket.
            byte[] connectionData = new byte[9 + passwordData.Length + ticketData.Length];
            Buffer.BlockCopy(BitConverter.GetBytes((ulong)SteamClient.SteamId), 0, connectionData, 0, 8);
            connectionData[8] = (byte)passwordData.Length;
            Buffer.BlockCopy(passwordData, 0, connectionData, 9, passwordData.Length);
            Buffer.BlockCopy(ticketData, 0, connectionData, 9 + passwordData.Length, ticketData.Length);
            networkManager.NetworkConfig.ConnectionData = connectionData;
            var transport = networkManager.GetComponent<FacepunchTransport>();
            // The transport connects to the SteamId that the host published as lobby data.
            transport.targetSteamId = ulong.Parse(lobby.GetData(HostAddressKey));
            networkManager.StartClient();
        }
        UIManager.Instance.ShowInLobbyPanel();
        // Shows the code read from the lobby data together with the password this player entered.
        UIManager.Instance.UpdateLobbyInfoText(lobby.GetData(LobbyCodeKey), lobbyPassword);
    }

    public async Task JoinLobby(Lobby lobby, string password = "")
    {
        try
        {
            // The password is stored before joining because OnLobbyEntered reads it when it builds
            // the payload.
            lobbyPassword = password;
            if (await lobby.Join() != RoomEnter.Success)
            { Debug.LogError("Failed to join lobby."); }
        }
        catch (Exception e) { Debug.LogError("Error joining lobby: " + e.Message); }
    }

    public async void JoinLobbyByCode(string lobbyCode, string password)
    {
        try
        {
            // Joins the first lobby whose code matches; if none matches, nothing happens.
            Lobby[] lobbies = await SteamMatchmaking.LobbyList.WithKeyValue(LobbyCodeKey, lobbyCode).RequestAsync();

            if (lobbies != null && lobbies.Length > 0)
            {
                Lobby lobbyToJoin = lobbies[0];
                await JoinLobby(lobbyToJoin, password);
            }
        }
        catch (Exception e) { Debug.LogError("An exception occurred: " + e.Message); }
    }

    /// <summary>
    /// Works synchronously and returns an already completed task that holds lobbies friends are in
    /// while playing this game.
    /// </summary>
    public Task<List<Lobby>> GetFriendLobbies()
    {
        List<Lobby> friendLobbies = new List<Lobby>();
        try
        {
            foreach (var friend in SteamFriends.GetFriends())
            {
                if (friend.IsPlayingThisGame && friend.GameInfo.HasValue && friend.GameInfo.Value.Lobby.HasValue)
                {
                    friendLobbies.Add(friend.GameInfo.Value.Lobby.Value);
                }
            }
        }
        catch (Exception e) { Debug.LogError("Error getting friend lobbies: " + e.Message); }
        return Task.FromResult(friendLobbies);
    }

    private void OnLobbyCreated(Result result, Lobby lobby) { }

    private async void OnGameLobbyJoinRequested(Lobby lobby, SteamId friendSteamId) { await JoinLobby(lobby); }

    /// <summary>
    /// Draws 6 letters from A to Z, which gives 26^6 possible codes.
    /// </summary>
    private string GenerateLobbyCode()
    {
        var rand = new System.Random();
        var sb = new StringBuilder();
        for (int i = 0; i < 6; i++)
        {
            sb.Append("ABCDEFGHIJKLMNOPQRSTUVWXYZ"[rand.Next("ABCDEFGHIJKLMNOPQRSTUVWXYZ".Length)]);
        }
        return sb.ToString();
    }
    public override void OnNetworkSpawn() { }
    public override void OnNetworkDespawn() { }
}
