/*
 * Relays chat text over Netcode so that the server, not the sender, decides who receives it. A
 * client calls SendChatMessage, which runs SendMessageServerRpc on the server. The server takes
 * the sender's name and team from LobbyManager's replicated player list and builds a fixed-size
 * message struct. It then calls ReceiveMessageClientRpc on every client or only on one team's
 * clients, and each receiver passes the struct to UIManager for display.
 */
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

public enum ChatChannel { Lobby, Team }

/// <summary>
/// Uses fixed-capacity strings so the struct has a fixed size and can be serialized field by field
/// in the order shown.
/// </summary>
public struct ChatMessageData : INetworkSerializable
{
    public FixedString128Bytes MessageContent;
    public FixedString64Bytes SenderName;
    public ChatChannel Channel;
    public Team SenderTeam;
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref MessageContent);
        serializer.SerializeValue(ref SenderName);
        serializer.SerializeValue(ref Channel);
        serializer.SerializeValue(ref SenderTeam);
    }
}

public partial class ChatManager : NetworkBehaviour
{
    public static ChatManager Instance { get; private set; }

    /// <summary>
    /// Keeps the first instance as the singleton and destroys the GameObject of any later
    /// duplicate.
    /// </summary>
    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); }
        else { Instance = this; }
    }

    public void SendChatMessage(string message, ChatChannel channel)
    {
        SendMessageServerRpc(message, channel);
    }

    /// <summary>
    /// Any client may call this because ownership is not required; the real sender is read from the
    /// RPC receive parameters, not trusted from the arguments.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    private void SendMessageServerRpc(string message, ChatChannel channel, ServerRpcParams rpcParams = default)
    {
        LobbyPlayerData? sender = GetPlayerData(rpcParams.Receive.SenderClientId);
        // Messages from a client that is not in the lobby player list are dropped silently.
        if (!sender.HasValue) return;

        var messageData = new ChatMessageData
        {
            MessageContent = message,
            SenderName = sender.Value.SteamName,
            Channel = channel,
            SenderTeam = sender.Value.Team
        };
        // Lobby messages go to every connected client, with no target list.
        if (channel == ChatChannel.Lobby)
        {
            ReceiveMessageClientRpc(messageData);
            return;
        }
        // Team messages target every listed player on the sender's team, and that includes the
        // sender, so the sender also sees their own message.
        var teamClientIds = new List<ulong>();
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            if (player.Team == sender.Value.Team) teamClientIds.Add(player.ClientId);
        }
        ReceiveMessageClientRpc(messageData, new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = teamClientIds } });
    }

    [ClientRpc]
    private void ReceiveMessageClientRpc(ChatMessageData messageData, ClientRpcParams rpcParams = default)
    {
        UIManager.Instance.DisplayChatMessage(messageData);
    }

    /// <summary>
    /// Searches linearly by Netcode client id and returns null when no entry matches.
    /// </summary>
    private LobbyPlayerData? GetPlayerData(ulong clientId)
    {
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            if (player.ClientId == clientId) return player;
        }
        return null;
    }
}
