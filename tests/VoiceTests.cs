/*
 * Each test gets a lobby where Alice hosts and Bob joins with a microphone file. Talk holds Bob's
 * push-to-talk key for half a second, and Played adds up the sample counts that Alice's log
 * reports playing for Bob's voice. The tests compare that total with the recorded samples under
 * normal talk, self-mute, local mute and after Bob leaves.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class VoiceTests : Session
{
    private const int Samples = 12000;
    private readonly Player alice, bob;

    public VoiceTests()
    {
        // Half a second of a tone whose peak is a quarter of full scale.
        string mic = Path.Combine(Directory.CreateDirectory(SteamDir).FullName, "mic.raw");
        // Each sample is a 16-bit value. Because -i % 8 keeps the dividend's sign, the other
        // samples lie between 0 and -7, so 8192 is the peak, and 8192 / 32768 gives 0.2500.
        File.WriteAllBytes(mic, Enumerable.Range(0, Samples).SelectMany(i => BitConverter.GetBytes((short)(i % 8 == 2 ? 8192 : -i % 8))).ToArray());
        alice = Start("Alice");
        bob = Start("Bob", mic);
        Gather(alice, bob);
    }

    private void Talk()
    {
        bob.Do("hold v", "wait 0.5", "release v");
        bob.WaitFor("Push-to-talk key RELEASED.");
    }

    /// <summary>
    /// Sums over every matching line, so playback split across several lines still totals the full
    /// count.
    /// </summary>
    private int Played() { return alice.Lines.Select(l => Regex.Match(l, @"Voice_Bob \(\d+\) plays (\d+) samples")).Where(m => m.Success).Sum(m => int.Parse(m.Groups[1].Value)); }

    [Fact]
    public void TalkingPlaysBobsSamplesOnAlicesSide()
    {
        Talk();
        Assert.Contains("[SENDER] Sending", bob.Log);
        // At 24000 Hz, 12000 samples are the half second held in Talk.
        Until(() => Played() == Samples, "all of Bob's samples", alice);
        Assert.Contains("at 24000 Hz, peak 0.2500", alice.Log);
        // After the key is released, the count of sender lines must stay the same.
        int sent = bob.Lines.Count(l => l.StartsWith("[SENDER]"));
        bob.Do("wait 0.3");
        Assert.Equal(sent, bob.Lines.Count(l => l.StartsWith("[SENDER]")));
    }

    [Fact]
    public void SelfMuteStopsRecording()
    {
        // Muting oneself toggles: the first call stops recording and the second starts it again.
        bob.Do("mute Bob");
        Talk();
        Assert.DoesNotContain("[SENDER]", bob.Log);
        bob.Do("mute Bob");
        Talk();
        Until(() => Played() == Samples, "Bob's samples after unmuting", alice);
    }

    [Fact]
    public void LocalMuteIgnoresThePlayer()
    {
        alice.Do("mute Bob");
        // The screen must show Bob's mute button turned red, with its "Mute" label on the next
        // line.
        Assert.Contains("muteButton (enabled) red", alice.Screen("red\nText \"Mute\""));
        Talk();
        alice.WaitFor("Ignoring packet from muted player");
        Assert.Equal(0, Played());
        alice.Do("mute Bob");
        Talk();
        Until(() => Played() == Samples, "Bob's samples after unmuting", alice);
    }

    [Fact]
    public void VoiceFromAPlayerWhoLeftIsIgnored()
    {
        bob.Do("click leaveLobbyButton");
        alice.Screen(s => Teams(s) == "red: Alice* | blue:");
        Talk();
        // Bob still records and sends after leaving, but Alice drops the packets because he is no
        // longer a member.
        Assert.Contains("[SENDER] Sending", bob.Log);
        alice.WaitFor("who is not in the lobby");
        Assert.Equal(0, Played());
    }
}
