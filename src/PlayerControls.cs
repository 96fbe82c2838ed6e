using UnityEngine.InputSystem;

/// <summary>
/// The class that the Input System generates from the game's input actions: action map InLobby with
/// the push-to-talk button LobbyVoice on the V key.
/// </summary>
public class PlayerControls
{
    public InLobbyActions InLobby { get; } = new InLobbyActions();

    public void Enable() { InLobby.LobbyVoice.Enable(); }
    public void Disable() { InLobby.LobbyVoice.Disable(); }

    public class InLobbyActions
    {
        public InputAction LobbyVoice { get; } = new InputAction("LobbyVoice", binding: "<Keyboard>/v");
    }
}
