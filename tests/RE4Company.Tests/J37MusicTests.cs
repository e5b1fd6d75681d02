/*
 * These tests check that the plug-in swaps the main menu's music for a looping title clip and
 * plays a two-part save theme while the player is aboard the ship. The ship theme lives on one
 * object as two AudioSources: a one-shot intro, then a looping region cut from it. Leaving the
 * ship fades both out and stops them. The tests also cover the config switches that leave the
 * game's own music, and a loop region in ship_music.json that runs past the theme's end.
 */
using System.IO;
using System.Linq;
using RE4Company.Example;
using UnityEngine;
using Xunit;

namespace RE4Company.Tests;

/// <summary>J37: the title theme on the main menu and the save theme aboard the ship.</summary>
public class J37MusicTests
{
    /// <summary>The game's main menu as its scene loads it: MenuAudio is set before Awake runs.</summary>
    static MenuManager Menu(bool initScene = false)
    {
        // The object starts inactive so MenuManager's Awake waits until MenuAudio and isInitScene
        // are set, then runs when it is activated.
        var scene = new GameObject("MenuManager");
        scene.SetActive(false);
        var menu = scene.AddComponent<MenuManager>();
        menu.MenuAudio = scene.AddComponent<AudioSource>(); menu.isInitScene = initScene;
        scene.SetActive(true);
        return menu;
    }

    /// <summary>
    /// Component order is read as intro first and loop second. When the object is absent, an empty
    /// array is returned.
    /// </summary>
    static AudioSource[] Theme => GameObject.Find("RE4 ship save theme")?.GetComponents<AudioSource>() ?? new AudioSource[0];

    [Fact]
    public void J37_TitleThemeOnTheMenuAndSaveThemeInOrbit()
    {
        var host = new GameHost();
        host.LoadPlugin();
        try
        {
            var menu = Menu();
            // The plug-in has replaced the menu clip by the time Awake returns.
            Assert.Equal("title_001", menu.menuMusic.name);
            Assert.True(menu.MenuAudio.loop);

            host.BuildScene();
            host.Frames(12);
            var (intro, repeat) = (Theme[0], Theme[1]);
            Assert.Equal("bio4bgm_000", intro.clip.name);
            Assert.False(intro.loop);
            // The loop is the region ship_music.json marks (loop_length 1), cut from the intro.
            Assert.Equal(1, repeat.clip.samples);
            Assert.True(repeat.loop);
            Assert.True(intro.isPlaying && repeat.isPlaying);
            // Both parts play at 0.05.
            Assert.Equal(.05f, intro.volume, 3);
            Assert.Equal(.05f, repeat.volume, 3);

            // Stepping out of the ship fades the theme out, then stops it.
            host.Player.isInHangarShipRoom = false;
            host.Frame();
            // One frame after leaving the ship, the volume has started to drop below 0.05 but is
            // not yet silent.
            Assert.InRange(intro.volume, .01f, .049f);
            // Eleven more frames bring the volume to zero, and both parts are stopped.
            host.Frames(11);
            Assert.Equal(0, intro.volume);
            Assert.False(intro.isPlaying || repeat.isPlaying);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void J37_MusicStaysNativeWhenTurnedOffOrOnTheInitScene()
    {
        var host = new GameHost();
        host.LoadPlugin();
        try
        {
            // On the init scene the plug-in leaves the menu music null, as it does with
            // EnableMenuMusic off.
            Assert.Null(Menu(initScene: true).menuMusic);
            Plugin.EnableMenuMusic.Value = false;
            Assert.Null(Menu().menuMusic);

            Plugin.OrbitMusic.Value = false;
            host.BuildScene();
            host.Frames(5);
            Assert.Empty(Theme);
        }
        finally { host.Quit(); }
    }

    [Fact]
    public void J37_LoopRegionPastTheEndOfTheThemeIsRefused()
    {
        var host = new GameHost();
        var assets = J33Scene.CopyAssets(host);
        // The written region starts at 700 and runs 200 on. The test expects it to be refused with
        // the logged error and no theme.
        File.WriteAllText(Path.Combine(assets, "audio", "ship_music.json"), "{\"index\":0,\"loop_start\":700,\"loop_length\":200}");
        host.LoadPlugin(Path.Combine(host.Root, "plugin", "RE4Company.dll")); host.BuildScene();
        try
        {
            host.Frames(3);
            Assert.Contains(host.Log, l => l.Contains("ship music: System.InvalidOperationException: Invalid save-theme loop region"));
            Assert.Empty(Theme);
        }
        finally { host.Quit(); }
    }
}
