/*
 * These tests run several player processes against one shared Steam folder, so a host's actions
 * must reach the other processes' screens. Gather has the first player host and the rest join,
 * waiting until each joiner appears on the host's screen. Every later check polls a screen until
 * it matches, because updates reach each process at different times.
 */
using Xunit;

public class RpcTests : Session
{
    [Fact]
    public void AClientSwitchesTeamOnEveryScreen()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        Gather(alice, bob);
        bob.Do("click switchTeamButton");
        // Bob joined onto blue, so one switch puts him on red beside the host.
        alice.Screen(s => Teams(s) == "red: Alice* Bob | blue:");
        bob.Screen(s => Teams(s) == "red: Alice* Bob | blue:");
        bob.Do("click switchTeamButton");
        alice.Screen(s => Teams(s) == "red: Alice* | blue: Bob");
    }

    [Fact]
    public void AFullTeamRefusesTheSwitch()
    {
        Player alice = Start("Alice"), bob = Start("Bob"), carol = Start("Carol"), dave = Start("Dave"), eve = Start("Eve");
        // Joins alternate teams, so here red starts as Alice, Carol and Eve, and blue as Bob and
        // Dave.
        Gather(alice, bob, carol, dave, eve);
        dave.Do("click switchTeamButton");
        // Dave's switch fills red to four players.
        alice.Screen(s => Teams(s) == "red: Alice* Carol Dave Eve | blue: Bob");
        bob.Do("click switchTeamButton");
        // The host's process reports the refusal when Bob tries to join a red team of four.
        alice.WaitFor("Cannot switch to team Red. Team is full.");
        // Waiting for Dave on Bob's screen gives Bob's view time to update before the teams are
        // compared.
        Assert.Equal("red: Alice* Carol Dave Eve | blue: Bob", Teams(bob.Screen("Dave")));
    }

    [Fact]
    public void LobbyChatReachesEveryone()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        Gather(alice, bob);
        bob.Do("type chatInputField hello", "click sendChatButton");
        Assert.Contains("\"[Lobby] Bob: hello\" white", alice.Screen("[Lobby] Bob"));
        Assert.Contains("\"[Lobby] Bob: hello\" white", bob.Screen("[Lobby] Bob"));
    }

    [Fact]
    public void TeamChatReachesTheSendersTeamOnly()
    {
        Player alice = Start("Alice"), bob = Start("Bob"), carol = Start("Carol");
        Gather(alice, bob, carol);
        carol.Do("click chatModeButton", "type chatInputField reds", "click sendChatButton");
        // Team messages take the sender's team colour: red for Carol's team.
        Assert.Contains("\"[Team] Carol: reds\" red", alice.Screen("reds"));
        Assert.Contains("\"[Team] Carol: reds\" red", carol.Screen("reds"));
        // Bob sends "done" after toggling back to lobby mode, so it reaches every player and marks
        // that all earlier messages have been delivered.
        bob.Do("click chatModeButton", "type chatInputField blues", "click sendChatButton", "click chatModeButton", "type chatInputField done", "click sendChatButton");
        Assert.Contains("\"[Team] Bob: blues\" cyan", bob.Screen("Bob: done"));
        // Once "Bob: done" shows, a missing team message really was withheld and is not merely
        // still in transit.
        Assert.DoesNotContain("reds", bob.Screen("Bob: done"));
        Assert.DoesNotContain("blues", alice.Screen("Bob: done"));
        Assert.DoesNotContain("blues", carol.Screen("Bob: done"));
    }
}
