/*
 * Each test starts one player process in a fresh Steam folder, drives its menus with typed
 * commands, then checks the printed screen and the JSON files that the run leaves in that folder.
 * Hosting, chatting, switching team, leaving and quitting are each covered for a lone player.
 * Waits go through Screen and WaitFor, which poll the process's output for up to 20 seconds
 * instead of sleeping for a fixed time.
 */
using System.IO;
using System.Linq;
using Xunit;

public class OnePlayerTests : Session
{
    [Fact]
    public void StartShowsTheFindLobbyPanel()
    {
        var alice = Start("Alice");
        string screen = alice.Screen("findLobbyPanel");
        Assert.Contains("joinLobbyButton (disabled)", screen);
        Assert.DoesNotContain("inLobbyPanel", screen);
        Host(alice);
        screen = alice.Screen("inLobbyPanel");
        Assert.Contains("sendChatButton (disabled)", screen);
        Assert.Contains("chatModeText \"All\"", screen);
    }

    [Fact]
    public void CreatingALobbyNeedsAFourCharacterPassword()
    {
        var alice = Start("Alice");
        // "123" has only three digits, so creation is refused and no lobby file may appear.
        alice.Do("type passwordInputField_Create 123", "click createLobbyButton");
        alice.WaitFor("Password must be 4 digits long!");
        Assert.Empty(SteamFiles("lobbies"));

        // Host then retries with the four-digit password 1234 and reads back the six-letter code.
        string code = Host(alice);
        string screen = alice.Screen("CODE: ");
        Assert.Contains($"lobbyInfoText \"CODE: {code} | PASS: 1234\"", screen);
        // A lone host sits on red and carries the host star; the blue panel stays empty.
        Assert.Equal("red: Alice* | blue:", Teams(screen));
        Assert.Contains("startGameButton (disabled)", screen);
        string lobby = File.ReadAllText(SteamFiles("lobbies").Single());
        // The users folder holds one file per signed-in player, named by the player's id, which
        // the lobby must record as its host address.
        string aliceId = Path.GetFileName(SteamFiles("users").Single());
        // Doubled braces in the interpolated string are literal JSON braces.
        Assert.Contains($"\"Data\":{{\"HostAddress\":\"{aliceId}\",\"LobbyCode\":\"{code}\"}}", lobby);
    }

    [Fact]
    public void ChatAloneShowsOnTheChannelsColour()
    {
        var alice = Start("Alice");
        Host(alice);
        alice.Do("type chatInputField hi", "click sendChatButton");
        string screen = alice.Screen("[Lobby] Alice: hi");
        Assert.Contains("\"[Lobby] Alice: hi\" white", screen);
        Assert.Contains("chatInputField []", screen);
        Assert.Contains("sendChatButton (disabled)", screen);

        // The message of only spaces sends nothing, so exactly two message rows ("hi" and "us")
        // remain on screen.
        alice.Do("click chatModeButton", "type chatInputField    ", "click sendChatButton", "type chatInputField us", "click sendChatButton");
        screen = alice.Screen("[Team] Alice: us");
        Assert.Contains("chatModeText \"Team\"", screen);
        Assert.Contains("\"[Team] Alice: us\" red", screen);
        Assert.Equal(2, screen.Split('\n').Count(l => l.StartsWith("messagePrefab")));
    }

    [Fact]
    public void SwitchingTeamAloneMovesTheCard()
    {
        var alice = Start("Alice");
        Host(alice);
        alice.Do("click switchTeamButton");
        Assert.Equal("red: | blue: Alice*", Teams(alice.Screen(s => Teams(s).Contains("blue: Alice"))));
    }

    [Fact]
    public void LeavingEndsTheLobby()
    {
        var alice = Start("Alice");
        Host(alice);
        alice.Do("click leaveLobbyButton");
        string screen = alice.Screen("findLobbyPanel");
        Assert.DoesNotContain("playerCard", screen);
        // With its only member gone, the lobby's file is removed from the folder.
        Assert.Empty(SteamFiles("lobbies"));
    }

    [Fact]
    public void QuitSignsOutAndExits()
    {
        var alice = Start("Alice");
        alice.Screen("findLobbyPanel");
        // Quitting through the button must exit with code 0 and leave the user's file marked
        // offline.
        Assert.Equal(0, alice.Quit("click quitGameButton"));
        Assert.Contains("\"Online\":false", File.ReadAllText(SteamFiles("users").Single()));
    }
}
