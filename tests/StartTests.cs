/*
 * Checks the one start made by GameTest's constructor and what it left behind. The first test
 * reads the config file back, counts one default-value line per ModConfig entry, and requires
 * every HarmonyPatch class in the plugin assembly to own a patch under the plugin's id, then sees
 * the per-frame runner tick. The second test checks that the two values saved before the start
 * were loaded, and that changed entries reach ConfigCache and SkipMath.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using myfpsmodd;
using UnityEngine;
using Xunit;

public class StartTests : GameTest
{
    [Fact]
    public void StartWritesTheConfigPatchesEveryClassAndRunsTheRunner()
    {
        string cfg = File.ReadAllText(ConfigPath);
        // Counts ConfigEntry fields of any value type; each must write exactly one "# Default
        // value: " line, so an entry missing from the file or written twice breaks the equality.
        int settings = typeof(ModConfig).GetFields().Count(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(ConfigEntry<>));
        Assert.Equal(settings, cfg.Split('\n').Count(l => l.StartsWith("# Default value: ")));
        Assert.Contains("[Performance]", cfg);
        Assert.Contains("Foot ik throttle = true", cfg);
        // The comment line keeps the default 8 while the value line holds the saved 5, so starting
        // did not write the default over the saved value.
        Assert.Contains("# Default value: 8\nHit sound spam cap amount = " + SavedSoundCap, cfg);
        Assert.Contains("[Debug]", cfg);
        Assert.Contains("Stats key = " + SavedStatsKey, cfg);

        foreach (System.Type patch in typeof(Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), true)))
        {
            // Prefixes, postfixes and transpilers of every patched method are pooled; a patch
            // class passes only if one of them both carries the plugin's owner id and is declared
            // in that class.
            var owned = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Transpilers))
                .Where(p => p.owner == "lanretro.morefps" && p.PatchMethod.DeclaringType == patch);
            Assert.True(owned.Any(), patch.Name + " was not applied");
        }

        Host.Frame();
        Assert.Equal(Time.frameCount, SkipMath.currentFrame);
    }

    [Fact]
    public void SavedValuesAreUsedAndChangesReachTheCache()
    {
        Assert.Equal(SavedSoundCap, ModConfig.hitSoundSpamCapAmount.Value);
        Assert.Equal(SavedStatsKey, ModConfig.statsKey.Value);

        foreach (FieldInfo entryField in typeof(ModConfig).GetFields().Where(f => f.FieldType == typeof(ConfigEntry<bool>)))
        {
            FieldInfo cached = typeof(ConfigCache).GetField(entryField.Name);
            if (cached == null) continue;
            var entry = (ConfigEntry<bool>)entryField.GetValue(null);
            // No frame runs between Set and the read of the cache, so the cache must follow the
            // change itself; Set also puts the old value back at Dispose.
            Set(entry, !entry.Value);
            Assert.Equal(entry.Value, (bool)cached.GetValue(null));
        }
        Set(ModConfig.corpseFreezeDelay, 2);
        Assert.Equal(2, ConfigCache.corpseFreezeDelay);
        // With the minimum at 0 even this near-empty battle stops counting as tiny, read after a
        // frame.
        Set(ModConfig.throttleMinUnits, 0);
        Host.Frame();
        Assert.False(SkipMath.tinyBattle);
    }
}
