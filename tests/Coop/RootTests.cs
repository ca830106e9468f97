using System;
using System.IO;
using System.Linq;
using AILimitCoop;
using AILimitCoop.Game;
using AILimitCoop.UI;
using Logic;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Coop.Tests;

/// <summary>The co-op's root pieces: the monster index and the Chinese table.</summary>
public class RootTests
{
    [Fact]
    public void MonsterIndexFindsRebuildsAndCountsMisses()
    {
        // The level's husk (instance 8) as the level load places it.
        World.Level(10201);
        var first = Placed(8);
        var index = new MonsterIndex();
        Assert.Same(first, index.Find(8));
        Assert.Equal(1, index.RebuildCount);

        // A monster spawned after the build (a summon) is found by the early rebuild once the retry time has passed.
        World.Run("spawn 1001");
        var second = LevelLoadManager.Instance.CurLevelRoot.ActorList.Last();
        Assert.Null(index.Find(second.InstanceId));
        Assert.Equal(1, index.MissCount);
        Frames(0.6f);
        Assert.Same(second, index.Find(second.InstanceId));
        Assert.Equal(2, index.RebuildCount);

        // Misses within the retry time don't walk the level again.
        Assert.Null(index.Find(99));
        Assert.Null(index.Find(99));
        Assert.Equal(2, index.RebuildCount);
        Assert.Equal(3, index.MissCount);

        // The index is read again every RefreshSeconds, and at once for another level.
        Frames(2.1f);
        Assert.Same(first, index.Find(8));
        Assert.Equal(3, index.RebuildCount);
        World.Level(10101);
        Assert.Same(Placed(5), index.Find(5));
        Assert.Equal(4, index.RebuildCount);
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

    /// <summary>The current level's monster with this instance id, as its level placed it.</summary>
    static Monster Placed(int instanceId) => LevelLoadManager.Instance.CurLevelRoot.ActorList.First(m => m.InstanceId == instanceId);

    static void Frames(float seconds)
    {
        for (var t = 0f; t < seconds; t += EngineLoop.FrameSeconds) EngineLoop.Frame();
    }
}
