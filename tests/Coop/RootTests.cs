using System;
using System.IO;
using AILimitCoop;
using AILimitCoop.Dev;
using AILimitCoop.Game;
using AILimitCoop.UI;
using BepInEx;
using Logic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;
using KeyCode = BepInEx.Unity.IL2CPP.UnityEngine.KeyCode;

namespace Coop.Tests;

/// <summary>The co-op's root pieces: the key reader, the monster index, the dev console, the Chinese table.</summary>
public class RootTests
{
    [Fact]
    public void KeyPressIsTakenOnceByTheFirstPollThatSeesIt()
    {
        var keys = new KeyEdge();
        var f3 = Keyboard.current[Key.F3];
        f3.Set(1);
        EngineLoop.Frame();
        // BeforeInputUpdate and Update both poll the menu key in one frame: only the first gets it.
        Assert.True(keys.Pressed(KeyCode.F3));
        Assert.False(keys.Pressed(KeyCode.F3));
        EngineLoop.Frame();
        Assert.False(keys.Pressed(KeyCode.F3));
        Assert.True(keys.Held(KeyCode.F3));
        f3.Set(0);
        EngineLoop.Frame();
        Assert.False(keys.Pressed(KeyCode.F3));
        Assert.False(keys.Held(KeyCode.F3));
        f3.Set(1);
        EngineLoop.Frame();
        Assert.True(keys.Pressed(KeyCode.F3));
        f3.Set(0);
        EngineLoop.Frame();
        // A cleared binding (None) and keys without a virtual key are never read.
        Assert.False(keys.Pressed(KeyCode.None));
        Assert.Equal(0, KeyEdge.ToVirtualKey(KeyCode.None));
        Assert.Equal(0, KeyEdge.ToVirtualKey(KeyCode.Mouse0));
        Assert.Equal(0x72, KeyEdge.ToVirtualKey(KeyCode.F3));
        Assert.Equal(0x05, KeyEdge.ToVirtualKey(KeyCode.Mouse3));
    }

    [Fact]
    public void MonsterIndexFindsRebuildsAndCountsMisses()
    {
        var level = new GameObject("RootTests_Level").AddComponent<LevelRoot>();
        level.LevelModel = new LevelModel { ID = 4242 };
        var before = LevelLoadManager.Instance?.CurLevelRoot;
        LevelLoadManager.Instance ??= new GameObject("RootTests_Managers").AddComponent<LevelLoadManager>();
        LevelLoadManager.Instance.CurLevelRoot = level;
        try
        {
            var first = Spawn(level, 7);
            var index = new MonsterIndex();
            Assert.Same(first, index.Find(7));
            Assert.Equal(1, index.RebuildCount);

            // A monster spawned after the build is found by the early rebuild once the retry time has passed.
            var second = Spawn(level, 8);
            Assert.Null(index.Find(8));
            Assert.Equal(1, index.MissCount);
            Frames(0.6f);
            Assert.Same(second, index.Find(8));
            Assert.Equal(2, index.RebuildCount);

            // Misses within the retry time don't walk the level again.
            Assert.Null(index.Find(99));
            Assert.Null(index.Find(99));
            Assert.Equal(2, index.RebuildCount);
            Assert.Equal(3, index.MissCount);

            // The index is read again every RefreshSeconds, and at once for another level.
            Frames(2.1f);
            Assert.Same(first, index.Find(7));
            Assert.Equal(3, index.RebuildCount);
            level.LevelModel = new LevelModel { ID = 4243 };
            EngineLoop.Frame();
            Assert.Same(first, index.Find(7));
            Assert.Equal(4, index.RebuildCount);
        }
        finally
        {
            LevelLoadManager.Instance.CurLevelRoot = before;
            UnityEngine.Object.Destroy(level.gameObject);
        }
    }

    [Fact]
    public void CommandFileIsRunLineByLineIntoTheAnswerFile()
    {
        _ = World.Runtime;
        var was = CoopConfig.DevCommands.Value;
        CoopConfig.DevCommands.Value = true;
        var cmd = Path.Combine(Paths.BepInExRootPath, "coop_cmd" + InstanceProfile.FileSuffix + ".txt");
        var answers = Path.Combine(Paths.BepInExRootPath, "coop_out" + InstanceProfile.FileSuffix + ".txt");
        File.Delete(answers);
        File.WriteAllLines(cmd, new[] { "# a comment", "", "nosuchword", "monsters x", "ITEMCLONE 5", "show build", "fakeghost", "fakeghost" });
        try
        {
            // The runtime's Update polls the file twice a second, deletes it and answers each line.
            Assert.True(World.Until(() => !File.Exists(cmd) && File.Exists(answers)));
            var text = File.ReadAllText(answers);
            Assert.Contains("unknown command 'nosuchword'", text);
            // A throwing command is answered with its error and the lines after it still run; the
            // word is matched in any case and the rest of the line goes to its handler.
            Assert.Contains("!! 'monsters x' failed: FormatException", text);
            Assert.Contains("usage: itemclone src newId", text);
            Assert.Contains(Plugin.Name + " " + Plugin.DisplayVersion, text);
            Assert.Contains("fake ghost on", text);
            Assert.Contains("fake ghost off", text);
            Assert.DoesNotContain("comment", text);
        }
        finally
        {
            CoopConfig.DevCommands.Value = was;
        }
    }

    [Fact]
    public void ShippedChineseTableTranslatesTheMenu()
    {
        using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("AILimitCoop.Lang.zh-CN.tsv"))
        using (var reader = new StreamReader(stream!))
            Assert.Empty(Loc.Load(reader.ReadToEnd()));
        _ = World.Host;
        var language = LocalizationManager.Instance.CurLanguage;
        // The game's language is read at most once a second.
        World.Run("language ChineseSimplified");
        Frames(1.1f);
        GameLanguage.Tick(Time.realtimeSinceStartup);
        try
        {
            Assert.True(Loc.Chinese);
            Assert.Equal("设置", Loc.T("SETTINGS"));
            // Slots carry numbers and names through, translated themselves where the table has them.
            Assert.Equal("距离 12 米", Loc.T("12 m away"));
            Assert.Equal("主持联机的按键：F6", Loc.T("Key for HOST SESSION: F6"));
            // A joined line is translated part by part.
            Assert.Equal("主持中  /  STEAM", Loc.T("HOSTING  /  STEAM"));
            // A button's label comes from the button lines first.
            Assert.Equal("主持", Loc.Button("HOST"));
            Assert.Equal("房主", Loc.T("HOST"));
            Assert.Equal("Nothing like this", Loc.T("Nothing like this"));
            Loc.Verbatim++;
            Assert.Equal("SETTINGS", Loc.T("SETTINGS"));
            Loc.Verbatim--;
        }
        finally
        {
            World.Run("language " + language);
            Frames(1.1f);
            GameLanguage.Tick(Time.realtimeSinceStartup);
        }
        Assert.Equal("SETTINGS", Loc.T("SETTINGS"));
    }

    static Monster Spawn(LevelRoot level, int instanceId)
    {
        var monster = new GameObject("RootTests_Monster" + instanceId).AddComponent<Monster>();
        monster.transform.SetParent(level.transform, false);
        monster.InstanceId = instanceId;
        level.ActorList.Add(monster);
        return monster;
    }

    static void Frames(float seconds)
    {
        for (var t = 0f; t < seconds; t += EngineLoop.FrameSeconds) EngineLoop.Frame();
    }
}
