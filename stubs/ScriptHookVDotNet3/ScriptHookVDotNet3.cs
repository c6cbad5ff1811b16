// Stand-in for the game's script host API (the GTA, GTA.Native and GTA.UI namespaces of
// ScriptHookVDotNet v3), holding only the members that ValorantKillBanner calls. The host side
// (stubs/Host, or a test) fills the one world and raises Tick; nothing is rendered, and what the
// player would see is written as one line on standard output.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace GTA
{
    public abstract class Script
    {
        public event EventHandler Tick;

        public int Interval { get; set; }

        // The game raises this once a frame.
        public void RaiseTick()
        {
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    public struct Model
    {
        public Model(int hash)
        {
            Hash = hash;
        }

        public int Hash { get; }
    }

    public class Ped
    {
        public Ped(int handle)
        {
            Handle = handle;
        }

        public int   Handle { get; }
        public Model Model  { get; set; }
        public bool  IsDead { get; set; }

        // Handle of the ped that killed this one, 0 for none.
        public int   Killer { get; set; }

        public bool Exists()
        {
            return Native.Function.Call<bool>(Native.Hash.DOES_ENTITY_EXIST, Handle);
        }
    }

    public class Player
    {
        public Ped Character { get; set; }
    }

    public static class Game
    {
        public static Player Player { get; set; }
    }

    public static class World
    {
        // Every ped in the world, the player's character among them.
        public static readonly List<Ped> Peds = new List<Ped>();

        public static Ped[] GetAllPeds()
        {
            return Peds.ToArray();
        }
    }
}

namespace GTA.Native
{
    public enum Hash
    {
        DOES_ENTITY_EXIST,
        GET_PED_SOURCE_OF_DEATH,
        REQUEST_STREAMED_TEXTURE_DICT,
        HAS_STREAMED_TEXTURE_DICT_LOADED,
        SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED
    }

    public static class Function
    {
        private static readonly HashSet<string> LoadedTextureDicts = new HashSet<string>();

        public static T Call<T>(Hash hash, params object[] arguments)
        {
            return (T)Run(hash, arguments);
        }

        public static void Call(Hash hash, params object[] arguments)
        {
            Run(hash, arguments);
        }

        private static object Run(Hash hash, object[] arguments)
        {
            switch (hash)
            {
                case Hash.DOES_ENTITY_EXIST:
                    return World.Peds.Exists(ped => ped.Handle == (int)arguments[0]);
                case Hash.GET_PED_SOURCE_OF_DEATH:
                    return World.Peds.Find(ped => ped.Handle == (int)arguments[0])?.Killer ?? 0;
                case Hash.REQUEST_STREAMED_TEXTURE_DICT:
                    if (LoadedTextureDicts.Add((string)arguments[0]))
                        Console.WriteLine($"loaded {arguments[0]}");
                    return null;
                case Hash.HAS_STREAMED_TEXTURE_DICT_LOADED:
                    return LoadedTextureDicts.Contains((string)arguments[0]);
                default:
                    if (LoadedTextureDicts.Remove((string)arguments[0]))
                        Console.WriteLine($"released {arguments[0]}");
                    return null;
            }
        }
    }
}

namespace GTA.UI
{
    public static class Notification
    {
        public static void Show(string message)
        {
            Console.WriteLine($"notification {message}");
        }
    }

    public class Sprite
    {
        private readonly string _dict;
        private readonly string _texture;
        private readonly SizeF  _size;
        private readonly PointF _position;

        public Sprite(string dict, string texture, SizeF size, PointF position)
        {
            _dict     = dict;
            _texture  = texture;
            _size     = size;
            _position = position;
        }

        public void Draw()
        {
            Console.WriteLine($"sprite {_dict} {_texture} {_size.Width}x{_size.Height} at ({_position.X}, {_position.Y})");
        }
    }
}
