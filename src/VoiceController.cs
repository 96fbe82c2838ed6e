using UnityEngine;
using Steamworks;
using Unity.Netcode; // We need this to access the lobby player list
using UnityEngine.InputSystem;

/// <summary>
/// Push-to-talk sender. Steam records only while the voice key is held and self-mute is off. Each
/// chunk goes to every other lobby member, and the object survives scene loads.
/// </summary>
public class VoiceController : MonoBehaviour
{
    public static VoiceController Instance { get; private set; }
    private PlayerControls playerControls; // Reference to our generated input class

    private bool wantsToTalk = false; // Is the key currently held down?
    private bool isRecording = false; // Are we actually sending data to Steam?

    // A flag that we can set to true to completely disable microphone input
    private bool isSelfMuted = false;
    public bool IsSelfMuted => isSelfMuted;

    private void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(gameObject); }
        else { Instance = this; DontDestroyOnLoad(gameObject); }
    }

    // OnEnable is called when the managing object becomes enabled and active.
    private void OnEnable()
    {
        // Controls and handlers are created once, so re-enabling does not subscribe the handlers
        // twice.
        if (playerControls == null)
        {
            playerControls = new PlayerControls();
            // Subscribe the 'wantsToTalk' flags to our Input Action.
            // For Start: When our 'LobbyVoice' action is triggered, set our flag to true.
            playerControls.InLobby.LobbyVoice.performed += OnLobbyVoicePerformed;
            // For End: When our 'LobbyVoice' action is released, set our flag to false.
            playerControls.InLobby.LobbyVoice.canceled += OnLobbyVoiceCanceled;     
        }
        playerControls.Enable();
    }

    private void OnDisable()
    {
        playerControls.Disable();
    }

    private void Update()
    {
        // Mic state is updated before reading, so a release stops recording in the same frame and
        // no further data is read.
        UpdateMicrophoneState();

        if (isRecording && SteamUser.HasVoiceData)
        {
            SendVoiceData();
        }
    }

    private void SendVoiceData()
    {
        byte[] compressedData = SteamUser.ReadVoiceDataBytes();
        
        // Nothing to send if the read failed or returned no data.
        if (compressedData == null || compressedData.Length == 0) return;
        
        // Loop through all players in the lobby list
        foreach (var player in LobbyManager.Instance.LobbyPlayers)
        {
            // Don't send a voice packet to ourselves
            if (player.SteamId == SteamClient.SteamId) continue;

            // It's that simple! Just send the raw packet to the target player's SteamID.
            Debug.Log($"[SENDER] Sending {compressedData.Length} bytes of voice data to {player.SteamName} ({player.SteamId})");
            // Channel 0 must match the channel VoiceManager polls. Each chunk is sent separately
            // to every other member.
            SteamNetworking.SendP2PPacket(player.SteamId, compressedData, nChannel: 0, sendType: P2PSend.Reliable);
        }
    }
    
    // Called when our key is pressed thanks to the event subscription.
    private void OnLobbyVoicePerformed(InputAction.CallbackContext context)
    {
        Debug.Log("[INPUT] Push-to-talk key PRESSED.");
        wantsToTalk = true;
    }

    // Called when our key is released thanks to the event subscription.
    private void OnLobbyVoiceCanceled(InputAction.CallbackContext context)
    {
        Debug.Log("[INPUT] Push-to-talk key RELEASED.");
        wantsToTalk = false;
    }

    // A function that other scripts (like the UI Manager) can call to toggle self-mute.
    public void ToggleSelfMute()
    {
        isSelfMuted = !isSelfMuted;
        Debug.Log($"[MUTE] Self-mute toggled to: {isSelfMuted}");
    }

    // This is the central authority for deciding if the mic should be on or off
    private void UpdateMicrophoneState()
    {
        // The mic is ON only if the player wants to talk AND they are not self-muted.
        bool shouldRecord = wantsToTalk && !isSelfMuted;

        // Only interact with the Steam API if the state needs to change
        if (shouldRecord != isRecording)
        {
            Debug.Log($"[MIC] State change required. wantsToTalk={wantsToTalk}, isSelfMuted={isSelfMuted}. Setting recording to {shouldRecord}");
            // Steam's VoiceRecord is written only on a transition, not every frame.
            isRecording = shouldRecord;
            SteamUser.VoiceRecord = isRecording;
        }
    }
}
