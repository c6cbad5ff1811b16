/*
 * Counts the player's kills in GTA V, keeps a kill streak for each character model, plays a sound
 * for each kill and draws a kill banner. OnTick runs each frame. It first swaps the streak when
 * the player model changes. It then either resets the streak on death, or scans peds for new kills
 * and applies the 20-second timeout. RegisterKill raises the streak and starts the banner by
 * setting _bannerActive and _bannerShownAt. DrawBanner reads those fields to pick animated or
 * static sprites, and it keeps at most one streamed texture dictionary tracked in
 * _activeTextureDict.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Media;
using GTA;
using GTA.Native;
using GTA.UI;

public class ValorantKillBanner : Script
{
    /// <summary>
    /// Caps the tier for sounds and static textures, so a streak of 9 uses tier 6.
    /// </summary>
    private const int    MaxBanner         = 6;
    /// <summary>
    /// A streak ends if more than this many seconds pass without a kill.
    /// </summary>
    private const float  StreakResetSeconds = 20f;
    private const bool   DebugMode         = false;

    private const string StaticTextureDict  = "valorant_kill_ui";
    private const float  StaticDisplaySeconds = 2.5f;

    /// <summary>
    /// Constant switch: true draws KillAnim frames, and false draws one static texture per tier.
    /// </summary>
    private const bool   UseAnimatedBanner = true;
    /// <summary>
    /// Frames are picked from elapsed time, not counted per tick; 0.5 s in gives frame 31.
    /// </summary>
    private const int    AnimFps           = 60;

    private const string AnimFrameFolderName = "KillAnim";
    /// <summary>
    /// In animated mode, streaks above 5 reuse the tier 5 frames.
    /// </summary>
    private const int    AnimatedTierCount  = 5;

    /// <summary>
    /// Indexed by tier minus one; tier 5 reads a different dictionary from tiers 1 to 4.
    /// </summary>
    private static readonly string[] AnimTextureDictByTier =
    {
        "valorant_kill_ui",
        "valorant_kill_ui",
        "valorant_kill_ui",
        "valorant_kill_ui",
        "valorant_ui_ace"
    };

    private readonly string _assetFolder;
    private readonly string _animFrameFolder;

    /// <summary>
    /// Zero means no model seen yet, so there is no outgoing streak to save.
    /// </summary>
    private int      _currentCharacterHash = 0;
    private int      _currentStreak        = 0;
    private bool     _bannerActive         = false;
    private string   _activeTextureDict;

    private readonly Dictionary<int, int> _streakByCharacter = new Dictionary<int, int>();
    /// <summary>
    /// Handles of dead peds already examined, so each corpse is checked only once.
    /// </summary>
    private readonly HashSet<int>         _countedPeds       = new HashSet<int>();

    /// <summary>
    /// Start time for both the animation frame clock and the static display window.
    /// </summary>
    private DateTime _bannerShownAt    = DateTime.MinValue;
    private DateTime _lastKillTime     = DateTime.MinValue;
    private DateTime _lastDebugLog     = DateTime.MinValue;
    private DateTime _lastPedPoolCleanup = DateTime.MinValue;

    // Number of .png frames found for each tier [1..5] (KillAnim mode only)
    private readonly int[] _animFrameCountByTier = new int[AnimatedTierCount];

    // One SoundPlayer per kill tier (index 0 = kill1 … index 5 = kill6)
    private readonly SoundPlayer[] _killSounds = new SoundPlayer[MaxBanner];

    // ──────────────────────────────────────────────────────────────────────────

    public ValorantKillBanner()
    {
        _assetFolder     = Path.Combine("scripts", "ValorantUI");
        _animFrameFolder = Path.Combine(_assetFolder, AnimFrameFolderName);

        LoadSounds();
        DetectAnimFrameCounts();

        Notification.Show("~g~Valorant Kill Banner~s~ loaded successfully!");

        // Interval 0 lets the tick run as often as possible, which the frame timing relies on.
        Tick    += OnTick;
        Interval = 0;
    }

    // --- Scan disk for available animation frame counts for each tier -------

    private void DetectAnimFrameCounts()
    {
        for (int i = 1; i <= AnimatedTierCount; i++)
        {
            string baseTexture = $"kill{i}_frame_";
            int count = 0;

            // Counting stops at the first missing file: with 001 to 040 present and 041 absent,
            // the count is 40 even if 042 exists.
            while (File.Exists(Path.Combine(_animFrameFolder, $"{baseTexture}{count + 1:D3}.png")))
                count++;

            _animFrameCountByTier[i - 1] = count;
        }
    }

    private void LoadSounds()
    {
        // Missing files leave null slots, which PlayKillSound skips through the null-conditional
        // call.
        for (int i = 1; i <= MaxBanner; i++)
        {
            string soundPath = Path.Combine(_assetFolder, $"kill{i}.wav");
            if (File.Exists(soundPath))
            {
                var player = new SoundPlayer(soundPath);
                // A failed preload is ignored, and the player is still stored.
                try { player.Load(); } catch { }
                _killSounds[i - 1] = player;
            }
        }
    }

    // ─────────────────────────────────────────────────────────────────────────

    private void OnTick(object sender, EventArgs e)
    {
        Player playerObj = Game.Player;
        if (playerObj == null || playerObj.Character == null || !playerObj.Character.Exists())
            return;

        Ped playerPed   = playerObj.Character;
        int characterHash = playerPed.Model.Hash;

        // ---- Switch per-character streak on model change ----
        if (characterHash != _currentCharacterHash)
        {
            // Saves the outgoing model's streak before loading the incoming one, which starts at 0
            // if never seen.
            if (_currentCharacterHash != 0)
                _streakByCharacter[_currentCharacterHash] = _currentStreak;

            _currentCharacterHash = characterHash;
            _currentStreak = _streakByCharacter.TryGetValue(characterHash, out int saved) ? saved : 0;
        }

        // ---- Player dead → reset streak ----
        if (playerPed.IsDead)
        {
            _currentStreak = 0;
            _streakByCharacter[characterHash] = 0;
            // Counted corpses stay counted across death: the respawned player keeps its handle,
            // so a corpse that it killed before would count again.
        }
        else
        {
            // Kills are only looked for while the player is alive.
            DetectKills(playerPed);

            // ---- Kill timeout ----
            if (_currentStreak > 0 && (DateTime.Now - _lastKillTime).TotalSeconds > StreakResetSeconds)
            {
                _currentStreak = 0;
                _streakByCharacter[characterHash] = 0;
            }
        }

        CleanupPedPool();
        DrawBanner();
    }

    private void CleanupPedPool()
    {
        // Throttles pruning to once every 5 seconds.
        if ((DateTime.Now - _lastPedPoolCleanup).TotalSeconds < 5.0)
            return;

        _lastPedPoolCleanup = DateTime.Now;

        if (_countedPeds.Count == 0)
            return;

        // Drops handles whose entity is gone, so the set shrinks as corpses despawn.
        _countedPeds.RemoveWhere(handle => !Function.Call<bool>(Hash.DOES_ENTITY_EXIST, handle));
    }

    private void DetectKills(Ped playerPed)
    {
        foreach (Ped ped in World.GetAllPeds())
        {
            if (ped == null || !ped.Exists() || !ped.IsDead)
                continue;

            if (_countedPeds.Contains(ped.Handle))
                continue;

            // The ped is marked before the killer test, so corpses killed by others are also never
            // rechecked.
            _countedPeds.Add(ped.Handle);

            int killerHandle = Function.Call<int>(Hash.GET_PED_SOURCE_OF_DEATH, ped.Handle);

            if (killerHandle == playerPed.Handle)
            {
                RegisterKill();
            }
        }
    }

    private void RegisterKill()
    {
        _currentStreak++;
        _streakByCharacter[_currentCharacterHash] = _currentStreak;
        _lastKillTime = DateTime.Now;

        // The seventh and later kills all play kill6.wav.
        int tier = Math.Min(_currentStreak, MaxBanner);
        PlayKillSound(tier);

        _bannerActive  = true;
        // Resetting the start time restarts the animation at frame 1, even while an earlier banner
        // is mid-play.
        _bannerShownAt = DateTime.Now;
    }

    private void PlayKillSound(int tier)
    {
        try { _killSounds[tier - 1]?.Play(); } catch { }
    }

    private void DrawBanner()
    {
        if (!_bannerActive)
        {
            // With no banner, the tracked dictionary is marked no longer needed.
            ReleaseActiveTextureDict();
            return;
        }

        if (UseAnimatedBanner)
            DrawAnimatedBanner();
        else
            DrawStaticBanner();
    }

    // ─── Animated frame-by-frame banner (KillAnim folder) ─────────────────

    private void DrawAnimatedBanner()
    {
        int tier      = Math.Min(_currentStreak, AnimatedTierCount);
        // A streak cleared by death or timeout while the banner is up ends the banner here.
        if (tier <= 0)
        {
            _bannerActive = false;
            return;
        }

        int frameCount = _animFrameCountByTier[tier - 1];

        // No frames found on disk for this tier means no banner.
        if (frameCount <= 0)
        {
            _bannerActive = false;
            return;
        }

        string dictName = AnimTextureDictByTier[tier - 1];
        EnsureTextureDictRequested(dictName);

        // Example: 0.1 s elapsed gives 6 + 1 = frame 7; with 40 frames the banner ends after about
        // 0.67 s.
        int currentFrame = (int)((DateTime.Now - _bannerShownAt).TotalSeconds * AnimFps) + 1;
        if (currentFrame > frameCount)
        {
            _bannerActive = false;
            return;
        }

        // While the dictionary is still loading, the clock keeps running, so early frames can be
        // skipped.
        if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, dictName))
            return;

        string textureName = $"kill{tier}_frame_{currentFrame:D3}";

        DrawSprite(dictName, textureName);
    }

    // ─── Single-texture banner ───────────────────────────────────────────────

    private void DrawStaticBanner()
    {
        EnsureTextureDictRequested(StaticTextureDict);

        double sinceShown = (DateTime.Now - _bannerShownAt).TotalSeconds;

        if (sinceShown > StaticDisplaySeconds)
        {
            _bannerActive = false;
            return;
        }

        if (!Function.Call<bool>(Hash.HAS_STREAMED_TEXTURE_DICT_LOADED, StaticTextureDict))
            return;

        int tier = Math.Min(_currentStreak, MaxBanner);
        // Tier 1 uses the singular name; for example, tier 3 gives default_3_kills.
        string textureName = tier == 1 ? "default_1_kill" : $"default_{tier}_kills";
        DrawSprite(StaticTextureDict, textureName);
    }

    private void EnsureTextureDictRequested(string dict)
    {
        if (_activeTextureDict != dict)
        {
            // Switching dictionaries releases the old one before the new one is tracked.
            ReleaseActiveTextureDict();
            _activeTextureDict = dict;
        }

        Function.Call(Hash.REQUEST_STREAMED_TEXTURE_DICT, dict, true);
    }

    private void ReleaseActiveTextureDict()
    {
        if (string.IsNullOrEmpty(_activeTextureDict))
            return;

        Function.Call(Hash.SET_STREAMED_TEXTURE_DICT_AS_NO_LONGER_NEEDED, _activeTextureDict);
        _activeTextureDict = null;
    }

    private void DrawSprite(string dict, string textureName)
    {
        float screenW = 1280f;
        float screenH = 720f;

        float bannerW = 480f;
        float bannerH = 270f;

        // In a 1280 by 720 layout this centres the 480-wide banner at x = 400, with its top at y =
        // 432.
        float x = (screenW - bannerW) / 2f;
        float y = screenH * 0.6f;

        new Sprite(dict, textureName, new SizeF(bannerW, bannerH), new PointF(x, y)).Draw();
    }
}
