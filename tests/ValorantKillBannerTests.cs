using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GTA;
using Xunit;

// The stand-in is one world, and every test here changes it and the current directory, so the
// tests of this class run one after another.
public class ValorantKillBannerTests
{
    private const int PlayerHandle = 1;

    private readonly StringWriter _output = new StringWriter();
    private readonly Ped          _player = new Ped(PlayerHandle) { Model = new Model(100) };
    private readonly string       _gameFolder;

    private int _lastHandle = PlayerHandle;

    // Each test plays in a game folder of its own, whose scripts/ValorantUI holds only the frames
    // that the test adds.
    public ValorantKillBannerTests()
    {
        _gameFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(Path.Combine(_gameFolder, "scripts", "ValorantUI", "KillAnim"));
        Environment.CurrentDirectory = _gameFolder;

        World.Peds.Clear();
        World.Peds.Add(_player);
        Game.Player = new Player { Character = _player };
        Console.SetOut(_output);
    }

    // ─── Jobs ────────────────────────────────────────────────────────────────

    [Fact]
    public void LoadNotifiesTicksEveryFrameAndCountsFramesUpToTheFirstGap()
    {
        AddFrames(1, 1, 2, 3, 5);
        var script = new ValorantKillBanner();

        Assert.Contains("loaded successfully", Run(script, 0));
        Assert.Equal(0, script.Interval);

        Kill(PlayerHandle);
        string shown = Run(script, 0.3);
        Assert.Contains("kill1_frame_003", shown);
        Assert.DoesNotContain("kill1_frame_004", shown);
    }

    [Fact]
    public void EachCorpseOfThePlayersVictimsCountsOnceUntilItsHandleIsPruned()
    {
        AddFrames(1, 1);
        AddFrames(2, 1);
        AddFrames(3, 1);
        var script = new ValorantKillBanner();

        Ped corpse = Kill(PlayerHandle);
        Assert.Contains("kill1_frame_001", Run(script, 0.5));

        Kill(Spawn().Handle);
        Assert.DoesNotContain("sprite", Run(script, 0.1));

        Kill(PlayerHandle);
        Assert.Contains("kill2_frame_001", Run(script, 0.1));

        // Gone from the world, the corpse's handle is pruned within five seconds and may be reused.
        World.Peds.Remove(corpse);
        Run(script, 5.1);
        World.Peds.Add(new Ped(corpse.Handle) { IsDead = true, Killer = PlayerHandle });
        Assert.Contains("kill3_frame_001", Run(script, 0.1));
    }

    [Fact]
    public void AnimatedBannerPlaysTheTiersFramesThenReleasesItsDictionary()
    {
        AddFrames(1, Enumerable.Range(1, 30).ToArray());
        AddFrames(5, 1, 2, 3);
        var script = new ValorantKillBanner();

        Kill(PlayerHandle);
        Stopwatch clock = Stopwatch.StartNew();
        string shown = "";
        while (!shown.Contains("released") && clock.Elapsed.TotalSeconds < 3)
            shown += Run(script, 0.01);

        // 30 frames at 60 a second.
        Assert.InRange(clock.Elapsed.TotalSeconds, 0.45, 1.0);
        Assert.Contains("sprite valorant_kill_ui kill1_frame_001 480x270 at (400, 432)", shown);
        Assert.Contains("kill1_frame_030", shown);
        Assert.DoesNotContain("kill1_frame_031", shown);
        Assert.EndsWith("released valorant_kill_ui", shown.Trim());

        // Tiers two to four have no frames, so their kills draw nothing.
        Kill(PlayerHandle);
        Kill(PlayerHandle);
        Kill(PlayerHandle);
        Assert.DoesNotContain("sprite", Run(script, 0.1));

        Kill(PlayerHandle);
        Assert.Contains("sprite valorant_ui_ace kill5_frame_001", Run(script, 0.02));
        Kill(PlayerHandle);
        Assert.Contains("sprite valorant_ui_ace kill5_frame_001", Run(script, 0.02));
    }

    [Fact]
    public void PlayersDeathAndTwentySecondsWithoutAKillResetTheStreak()
    {
        AddFrames(1, 1);
        AddFrames(2, 1);
        var script = new ValorantKillBanner();

        Kill(PlayerHandle);
        Run(script, 0.1);
        Kill(PlayerHandle);
        Assert.Contains("kill2_frame_001", Run(script, 0.1));

        _player.IsDead = true;
        Run(script, 0.1);
        _player.IsDead = false;

        // The corpses left from before the death do not count again.
        Kill(PlayerHandle);
        Assert.Contains("kill1_frame_001", Run(script, 0.1));

        Run(script, 20.2);
        Kill(PlayerHandle);
        Assert.Contains("kill1_frame_001", Run(script, 0.1));
    }

    [Fact]
    public void EachCharacterModelKeepsItsOwnStreak()
    {
        AddFrames(1, 1);
        AddFrames(3, 1);
        var script = new ValorantKillBanner();

        Kill(PlayerHandle);
        Kill(PlayerHandle);
        Run(script, 0.1);

        _player.Model = new Model(200);
        Kill(PlayerHandle);
        Assert.Contains("kill1_frame_001", Run(script, 0.1));

        _player.Model = new Model(100);
        Kill(PlayerHandle);
        Assert.Contains("kill3_frame_001", Run(script, 0.1));
    }

    [Fact]
    public void TheSecondKillPlaysTheSecondSound()
    {
        // Each sound is whole 62.5 ms periods of its own byte at 8000 Hz, the unit in which the
        // ALSA file plugin writes what is played.
        for (int i = 1; i <= 6; i++)
            WriteWav(Path.Combine("scripts", "ValorantUI", $"kill{i}.wav"), Enumerable.Repeat((byte)i, 1000 * i).ToArray());

        string played = Path.Combine(_gameFolder, "played.raw");
        File.WriteAllText("asound.conf", $"pcm.!default {{ type file slave.pcm {{ type null }} file \"{played}\" format raw }}");

        string hostFolder = Path.GetDirectoryName(new Uri(typeof(Program).Assembly.CodeBase).LocalPath);
        var start = new ProcessStartInfo("mono", Path.Combine(hostFolder, "Host.exe"))
        {
            WorkingDirectory       = _gameFolder,
            UseShellExecute        = false,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true
        };
        start.EnvironmentVariables["ALSA_CONFIG_PATH"] = Path.Combine(_gameFolder, "asound.conf");

        using (Process host = Process.Start(start))
        {
            host.StandardInput.Write("kill\nkill\nwait 0.1\n");
            host.StandardInput.Close();
            host.StandardOutput.ReadToEnd();
            host.WaitForExit();
        }

        // Each sound's device writes at the file's start when the process ends, in no set order,
        // so the first sound's length may hold either; past it lies the second sound alone.
        Assert.Equal(Enumerable.Repeat((byte)2, 1000), File.ReadAllBytes(played).Skip(1000));
    }

    // ─── Helpers ─────────────────────────────────────────────────────────────

    private void AddFrames(int tier, params int[] frames)
    {
        foreach (int frame in frames)
            File.WriteAllBytes(Path.Combine("scripts", "ValorantUI", "KillAnim", $"kill{tier}_frame_{frame:D3}.png"), new byte[0]);
    }

    private Ped Spawn()
    {
        var ped = new Ped(++_lastHandle);
        World.Peds.Add(ped);
        return ped;
    }

    private Ped Kill(int killer)
    {
        Ped ped = Spawn();
        ped.IsDead = true;
        ped.Killer = killer;
        return ped;
    }

    // Ticks the script as the host does, at least once, for the given seconds, and returns what
    // it printed since the last call.
    private string Run(Script script, double seconds)
    {
        Stopwatch clock = Stopwatch.StartNew();
        do
        {
            script.RaiseTick();
            Thread.Sleep(16);
        }
        while (clock.Elapsed.TotalSeconds < seconds);

        string printed = _output.ToString();
        _output.GetStringBuilder().Clear();
        return printed;
    }

    private static void WriteWav(string path, byte[] samples)
    {
        using (var writer = new BinaryWriter(File.Create(path)))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + samples.Length);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);     // PCM
            writer.Write((short)1);     // mono
            writer.Write(8000);
            writer.Write(16000);        // bytes a second
            writer.Write((short)2);     // bytes a frame
            writer.Write((short)16);    // bits a sample
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples.Length);
            writer.Write(samples);
        }
    }
}
