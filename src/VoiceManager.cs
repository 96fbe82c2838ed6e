using System.Collections.Generic;
using Steamworks;
using System.IO; // We need this for MemoryStream
using UnityEngine;
using Steamworks.Data;
using Unity.Collections;

/// <summary>
/// Plays incoming voice from lobby members, one AudioSource per sender, and skips locally muted
/// players. Survives scene loads.
/// </summary>
public class VoiceManager : MonoBehaviour
{
    public static VoiceManager Instance { get; private set; }

    // We'll keep a reference so we can manage audio sources for other players
    private Dictionary<ulong, AudioSource> audioSources = new Dictionary<ulong, AudioSource>();

    private HashSet<ulong> mutedPlayers = new HashSet<ulong>();

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); }
        else { Instance = this; DontDestroyOnLoad(gameObject); }
    }

    /// <summary>
    /// Drains every queued channel-0 packet each frame, so voice does not back up behind the frame
    /// rate.
    /// </summary>
    void Update()
    {
        // This loop checks for a packet on channel 0 and reads it.
        // It will continue until there are no more packets in the queue.
        while (SteamNetworking.IsP2PPacketAvailable(0))
        {
            Debug.Log("[RECEIVER] P2P packet available in queue.");
            // Null-check the packet before handling it
            var packet = SteamNetworking.ReadP2PPacket(0);
            if (packet.HasValue)
            {
                HandleVoicePacket(packet.Value);
            }
        }
    }

    /// <summary>
    /// Non-members are dropped before the mute check and before any AudioSource is created for
    /// them.
    /// </summary>
    private void HandleVoicePacket(P2Packet packet)
    {
        Debug.Log($"[RECEIVER] Handling packet from SteamID {packet.SteamId} with size {packet.Data.Length}.");
        // Only play voice from players who are in our lobby.
        if (!IsLobbyMember(packet.SteamId))
        {
            Debug.LogWarning($"[RECEIVER] Ignoring packet from {packet.SteamId}, who is not in the lobby.");
            return;
        }
        // Check if the sender's SteamID is in our muted set.
        if (mutedPlayers.Contains(packet.SteamId))
        {
            Debug.Log($"[RECEIVER] Ignoring packet from muted player {packet.SteamId}.");
            return; // If they are, we stop right here.
        }

        // Find or create an audio source for this specific player
        if (!audioSources.ContainsKey(packet.SteamId))
        {
            // Created on the first accepted packet and reused for every later one.
            Debug.Log($"[RECEIVER] First time receiving voice from {packet.SteamId}. Creating AudioSource.");
            CreateAudioSourceForPlayer(packet.SteamId);
        }

        // Use a MemoryStream for decompression
        using (MemoryStream stream = new MemoryStream())
        {
            int decompressedSize = SteamUser.DecompressVoice(packet.Data, stream);
            if (decompressedSize > 0)
            {
                Debug.Log($"[RECEIVER] Decompressed voice to {decompressedSize} bytes. Playing audio clip.");
                var source = audioSources[packet.SteamId];
                
                // The call to AudioClip.Create needs the number of *samples*, not bytes.
                // Since our audio format is 16-bit (2 bytes per sample), we divide by 2.
                byte[] audioData = stream.ToArray();
                // 16-bit mono, so 960 decompressed bytes give a clip of 480 samples. The clip rate
                // assumes the data was decompressed at OptimalSampleRate.
                AudioClip packetClip = AudioClip.Create(packet.SteamId.ToString(), decompressedSize / 2, 1, (int)SteamUser.OptimalSampleRate, false);
                
                packetClip.SetData(ToFloatArray(audioData), 0);
                // PlayOneShot lets back-to-back packets overlap instead of cutting off the
                // previous clip.
                source.PlayOneShot(packetClip);
                // Each packet gets its own clip, so it is released once it has played.
                Destroy(packetClip, packetClip.length);
            }
            else
            {
                 Debug.LogWarning($"[RECEIVER] Failed to decompress voice data from {packet.SteamId}.");
            }
        }
        
    }

    private bool IsLobbyMember(SteamId steamId)
    {
        if (LobbyManager.Instance == null) return false;
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            if (player.SteamId == steamId) return true;
        }
        return false;
    }

    private void CreateAudioSourceForPlayer(ulong steamId)
    {
        // Get the player's name via the Steam SDK
        var friend = new Friend(steamId);
        
        // The name may be empty if Steam has no cached info. It only labels the GameObject.
        GameObject playerVoiceObject = new GameObject($"Voice_{friend.Name} ({steamId})");
        
        // As a child of this manager, it will be destroyed when we leave the lobby.
        playerVoiceObject.transform.SetParent(this.transform);

        AudioSource source = playerVoiceObject.AddComponent<AudioSource>();
        source.spatialBlend = 0f; // 2D sound for now, easier for comms
        audioSources[steamId] = source;
    }

    public void SetPlayerMuted(ulong steamId, bool isMuted)
    {
        Debug.Log($"[MUTE] Setting local mute for player {steamId} to: {isMuted}");
        // Muting only affects local playback; the sender keeps transmitting.
        if (isMuted)
        {
            mutedPlayers.Add(steamId);
        }
        else
        {
            mutedPlayers.Remove(steamId);
        }
    }

    // Helper function to convert bytes to samples (16-bit audio)
    private float[] ToFloatArray(byte[] byteArray)
    {
        // Little-endian signed 16-bit: bytes 0x00,0x80 give -32768, i.e. -1.0f, and 0xFF,0x7F give
        // 32767, about 0.99997. An odd trailing byte is ignored.
        float[] floatArray = new float[byteArray.Length / 2];
        for (int i = 0; i < floatArray.Length; i++)
        {
            floatArray[i] = (short)((byteArray[i * 2 + 1] << 8) | byteArray[i * 2]) / 32768.0f;
        }
        return floatArray;
    }
}
