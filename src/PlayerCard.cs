/*
 * Shows one lobby player's name, Steam avatar and host mark, and toggles mute for that player.
 * Muting your own card goes through VoiceController's self-mute, while muting any other card keeps
 * a local flag and passes it to VoiceManager by SteamId.
 */
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCard : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI nameText;
    [SerializeField]
    private RawImage avatarImage;
    [SerializeField]
    private GameObject hostStarIcon;
    [SerializeField]
    private Button muteButton;

    private LobbyPlayerData currentPlayerData;
    private bool isLocallyMuted = false;

    /// <summary>
    /// Removing all listeners before adding one keeps repeated updates from stacking click
    /// handlers.
    /// </summary>
    public void UpdateDisplay(LobbyPlayerData data, bool isHost)
    {
        currentPlayerData = data;
        nameText.text = data.SteamName.ToString();
        GetSteamAvatar(data.SteamId);
        hostStarIcon.SetActive(isHost);

        muteButton.onClick.RemoveAllListeners();
        muteButton.onClick.AddListener(OnMuteClicked);
    }

    private void OnMuteClicked()
    {
        if (currentPlayerData.ClientId == NetworkManager.Singleton.LocalClientId)
        {

            Debug.Log("[UI] Clicked Mute button on OWN player card.");
            VoiceController.Instance.ToggleSelfMute();
            // For your own card the button colour follows VoiceController's actual state instead
            // of being flipped locally.
            isLocallyMuted = VoiceController.Instance.IsSelfMuted;
        }
        else
        {

            // For other players the flag is only local, so it starts unmuted on each new card.
            isLocallyMuted = !isLocallyMuted;
            Debug.Log($"[UI] Clicked Mute button on OTHER player card ({currentPlayerData.SteamName}). Setting local mute to {isLocallyMuted}.");
            VoiceManager.Instance.SetPlayerMuted(currentPlayerData.SteamId, isLocallyMuted);
        }
        muteButton.GetComponent<Image>().color = isLocallyMuted ? Color.red : Color.white;
    }

    private async void GetSteamAvatar(ulong steamId)
    {
        try
        {
            // Builds an RGBA32 texture from the raw avatar bytes, using the avatar's own width and
            // height.
            var steamAvatar = await SteamFriends.GetLargeAvatarAsync(steamId);
            if (steamAvatar.HasValue)
            {
                Texture2D avatarTexture = new Texture2D((int)steamAvatar.Value.Width, (int)steamAvatar.Value.Height, TextureFormat.RGBA32, false);
                avatarTexture.LoadRawTextureData(steamAvatar.Value.Data);
                avatarTexture.Apply();
                avatarImage.texture = avatarTexture;
                // A negative height in the UV rect flips the image vertically, so it does not
                // appear upside down.
                avatarImage.uvRect = new Rect(0, 1, 1, -1);
            }
            else { Debug.LogWarning($"Could not get avatar for SteamID: {steamId}"); }
        }
        catch (System.Exception e) { Debug.LogError("Error getting Steam avatar: " + e.Message); }
    }
}
