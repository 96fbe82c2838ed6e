/*
 * Drives the friend-lobby list from a joining player's screen. One player hosts, and another
 * refreshes the list, clicks a lobby or uses the join command. Each test then checks the printed
 * screen text, including the refusal when no password is typed.
 */
using System.Linq;
using Xunit;

public class FriendLobbyTests : Session
{
    [Fact]
    public void RefreshListsFriendsLobbiesOnce()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        alice.Screen("findLobbyPanel");
        bob.Do("click refreshButton");
        bob.WaitFor("No friend lobbies found.");
        Host(alice);
        bob.Do("click refreshButton", "click refreshButton");
        string screen = bob.Screen("Alice's Lobby");
        // Two refreshes in a row must still give exactly one lobby button line, so the second
        // refresh does not list the lobby again.
        Assert.Single(screen.Split('\n'), l => l.StartsWith("lobbyButtonPrefab"));
    }

    [Fact]
    public void JoiningFromTheList()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        Host(alice);
        bob.Do("click refreshButton", "click Alice's Lobby");
        alice.WaitFor("refused: Wrong password.");
        bob.WaitFor("[Client] Disconnected from server.");
        bob.Do("type passwordInputField_Join 1234", "click Alice's Lobby");
        bob.Screen(s => Teams(s) == "red: Alice* | blue: Bob");
        alice.Screen(s => Teams(s) == "red: Alice* | blue: Bob");
    }

    [Fact]
    public void SteamsJoinGameNeedsThePassword()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        Host(alice);
        bob.Do("join Alice");
        alice.WaitFor("refused: Wrong password.");
        bob.WaitFor("[Client] Disconnected from server.");
        Assert.Equal("red: Alice* | blue:", Teams(alice.Screen("CODE:")));
    }
}
