// Stand-in for the game and its script host: puts the player in the stand-in world, creates the
// script as the host does and raises its Tick 60 times a second, while standard input says what
// happens in the world, one event a line:
//   kill      a ped dies by the player's hand
//   other     a ped dies by another ped's hand
//   die       the player dies for one frame, then is alive again
//   model N   the player's character model becomes N
//   clear     the corpses leave the world
//   wait S    S seconds of frames
// It ends at the end of the input. Run it in the game's folder, which holds scripts/ValorantUI.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using GTA;

public static class Program
{
    private const int FramesPerSecond = 60;

    private static readonly Stopwatch _clock = new Stopwatch();

    private static Script _script;
    private static long   _frames;
    private static int    _lastHandle;

    public static void Main()
    {
        Ped player = Spawn(0);
        player.Model = new Model(1);
        Game.Player = new Player { Character = player };

        _script = new ValorantKillBanner();
        _clock.Start();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                continue;

            switch (words[0])
            {
                case "kill":  Spawn(player.Handle).IsDead = true; break;
                case "other": Spawn(Spawn(0).Handle).IsDead = true; break;
                case "model": player.Model = new Model(int.Parse(words[1])); break;
                case "clear": World.Peds.RemoveAll(ped => ped.IsDead && ped != player); break;
                case "die":
                    player.IsDead = true;
                    Frame();
                    player.IsDead = false;
                    break;
                case "wait":
                    double seconds = double.Parse(words[1], CultureInfo.InvariantCulture);
                    for (int i = 1; i < seconds * FramesPerSecond; i++)
                        Frame();
                    break;
                default:
                    Console.Error.WriteLine($"unknown event: {line}");
                    continue;
            }

            Frame();
        }
    }

    // Adds a ped to the world; a dead one lies there killed by the ped with the given handle.
    private static Ped Spawn(int killer)
    {
        var ped = new Ped(++_lastHandle) { Killer = killer };
        World.Peds.Add(ped);
        return ped;
    }

    // Raises one Tick, then sleeps until the next frame is due.
    private static void Frame()
    {
        _script.RaiseTick();
        _frames++;
        long wait = _frames * 1000 / FramesPerSecond - _clock.ElapsedMilliseconds;
        if (wait > 0)
            Thread.Sleep((int)wait);
    }
}
