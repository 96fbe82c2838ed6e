/*
 * Checks joining a hosted lobby from end to end: by code with a wrong and then the right password,
 * three players split into red and blue teams, forged connection data refused by the host, and
 * leaving or closing the window. Players act through typed commands, and the assertions read their
 * printed screens. The forged case instead builds its own client from a NetworkManager and
 * FacepunchTransport and ticks the player loop itself.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Netcode.Transports.Facepunch;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class JoinTests : Session
{
    [Fact]
    public void JoiningByCodeShowsBothPlayersOnBothScreens()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        string code = Host(alice);
        // The code is typed in lower case, and with the password 12345 the join button must stay
        // disabled.
        bob.Do($"type codeInputField {code.ToLower()}", "type passwordInputField_Join 12345");
        Assert.Contains("joinLobbyButton (disabled)", bob.Screen("[12345]"));
        bob.Do("type passwordInputField_Join 9999", "click joinLobbyButton");
        alice.WaitFor("refused: Wrong password.");
        bob.WaitFor("[Client] Disconnected from server.");
        Assert.Contains("findLobbyPanel", bob.Screen("[9999]"));

        JoinByCode(bob, code.ToLower());
        string bobScreen = bob.Screen(s => Teams(s) == "red: Alice* | blue: Bob");
        Assert.Contains($"CODE: {code} | PASS: 1234", bobScreen);
        Assert.Contains("startGameButton (enabled)", alice.Screen(s => Teams(s) == "red: Alice* | blue: Bob"));
    }

    [Fact]
    public void CardsFollowTheListAndAThirdPlayerGoesToTheSmallerTeam()
    {
        Player alice = Start("Alice"), bob = Start("Bob"), carol = Start("Carol");
        Gather(alice, bob, carol);
        foreach (var player in new[] { alice, bob, carol })
        {
            // With the teams at one player each, Carol joins third and lands on red beside Alice.
            // Every screen must also show a 64x64 avatar.
            Assert.Contains("avatarImage (image 64x64)", player.Screen(s => Teams(s) == "red: Alice* Carol | blue: Bob"));
        }
    }

    [Fact]
    public async Task ApprovalRefusesATicketNotIssuedToTheClaimedSteamId()
    {
        var alice = Start("Alice");
        string code = Host(alice);
        Environment.SetEnvironmentVariable("STEAM_DIR", SteamDir);
        Environment.SetEnvironmentVariable("STEAM_USER", "Mallory");
        SteamClient.Init(480, false);
        ulong aliceId = (await SteamMatchmaking.LobbyList.WithKeyValue("LobbyCode", code).RequestAsync())[0].Owner.Id;
        // The forged data is Alice's Steam id as 8 bytes, the byte 4, the password 1234 in UTF-8,
        // then an auth ticket Steam issued to Mallory; the second attempt sends four zero bytes.
        byte[] stolenIdentity = BitConverter.GetBytes(aliceId).Append((byte)4).Concat("1234"u8.ToArray()).Concat(SteamUser.GetAuthSessionTicket().Data).ToArray();
        foreach (byte[] connectionData in new[] { stolenIdentity, new byte[4] })
        {
            var go = new GameObject("Mallory");
            var transport = go.AddComponent<FacepunchTransport>();
            var client = go.AddComponent<NetworkManager>();
            transport.targetSteamId = aliceId;
            client.NetworkConfig.ConnectionData = connectionData;
            bool refused = false;
            client.OnClientDisconnectCallback += _ => refused = true;
            client.StartClient();
            // Each attempt ticks the loop until the client's disconnect callback fires, then
            // destroys Mallory's object and ticks once more so the deferred destruction takes
            // effect.
            Until(() => { PlayerLoop.Tick(); return refused; }, "Mallory's refusal", alice);
            UnityEngine.Object.Destroy(go);
            PlayerLoop.Tick();
        }
        SteamClient.Shutdown();
        // Alice must log the failed Steam check and keep her team unchanged after both attempts.
        alice.WaitFor("Steam authentication failed.");
        Assert.Equal("red: Alice* | blue:", Teams(alice.Screen("CODE:")));
    }

    [Fact]
    public void LeavingDropsTheCardAndTheHostLeavingDisconnectsTheClients()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        string code = Gather(alice, bob);
        bob.Do("click leaveLobbyButton");
        Assert.Contains("findLobbyPanel", bob.Screen("findLobbyPanel"));
        Assert.Contains("startGameButton (disabled)", alice.Screen(s => Teams(s) == "red: Alice* | blue:"));

        JoinByCode(bob, code);
        bob.Screen(s => Teams(s) == "red: Alice* | blue: Bob");
        alice.Do("click leaveLobbyButton");
        bob.WaitFor("[Client] Disconnected from server.");
        Assert.DoesNotContain("playerCard", bob.Screen("findLobbyPanel"));
    }

    [Fact]
    public void ClosingTheWindowLeavesTheLobby()
    {
        Player alice = Start("Alice"), bob = Start("Bob");
        Gather(alice, bob);
        Assert.Equal(0, bob.Quit());
        alice.Screen(s => Teams(s) == "red: Alice* | blue:");
        alice.WaitFor("[Server] Client 1 disconnected.");
    }
}
