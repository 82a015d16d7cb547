// Jobs 1-4 and 13: load and settings, the BoneMenu page, the HUD build, head-follow placement
// and the scene change.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BoneLib.BoneMenu;
using UnityEngine;
using Xunit;

namespace GTA6_HUD.Tests
{
    public class HudTests
    {
        /// <summary>
        /// These five canvases make up the whole HUD. Several tests check them together for render
        /// mode, visibility and rebuild.
        /// </summary>
        private static readonly string[] Canvases = { "GTA6_Bars", "GTA6_Money", "GTA6_Wanted", "GTA6_Weapon", "GTA6_Radar" };

        [Fact]
        public void LoadTakesSavedSettingsAndWarnsOfTheOldHud()
        {
            // This puts an assembly named GTA_SA_HUD into the running domain, and that is what
            // makes the old-HUD warning asserted below appear.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("GTA_SA_HUD"), AssemblyBuilderAccess.Run);
            var game = new Game("ShowMoney = false\nBarsTopUp = 0.3\n").Run("wait 0.1");

            Assert.True(game.Logged("[GTA6_HUD] GTA 6 HUD loaded."));
            Assert.True(game.Logged("[GTA6_HUD] [Warning] The old GTA_SA_HUD.dll is also installed"));
            // The saved ShowMoney = false leaves the money canvas built but inactive.
            Assert.False(Game.Find("GTA6_Money").activeSelf);
            // The bars' top edge at 0.3 m: centre 0.3 - 0.046 above the head at 1.7.
            Assert.Equal(1.7f + 0.254f, Game.Find("GTA6_Bars").transform.position.y, 3);
        }

        [Fact]
        public void MenuChangesApplyAtOnceAndAreSaved()
        {
            var game = new Game().Run("wait 0.1");
            // The mod adds exactly one page to the BoneMenu root. It holds 14 toggles and, in this
            // order, two buttons.
            var page = (Page)Page.Root.Elements.Single();
            Assert.Equal(14, page.Elements.OfType<BoolElement>().Count());
            Assert.Equal(new[] { "Fill Focus (test)", "Turn everything on" }, page.Elements.OfType<FunctionElement>().Select(e => e.ElementName));

            game.Run("menu Radar (minimap) = off", "menu Bars: size = 0.3", "menu Fill Focus (test)", "wait 0.1");
            Assert.False(Game.Find("GTA6_Radar").activeSelf);
            // A 0.3 m bar width over a 400-unit canvas gives a scale of 0.3 / 400 = 0.00075.
            Assert.Equal(0.3f / 400f, Game.Find("GTA6_Bars").transform.localScale.x, 6);
            Assert.Equal(258f, Game.Width("Focus_Fill"), 1);
            string cfg = File.ReadAllText("UserData/MelonPreferences.cfg");
            Assert.Contains("ShowRadar = false", cfg);
            // The "Bars: size" entry is saved under FocusBarsWidthMeters.
            Assert.Contains("FocusBarsWidthMeters = 0.3", cfg);

            game.Run("menu Turn everything on", "wait 0.1");
            Assert.True(Game.Find("GTA6_Radar").activeSelf);
            // "Turn everything on" sets every one of the 14 toggles and saves the result.
            Assert.True(page.Elements.OfType<BoolElement>().All(e => e.Value));
            Assert.Contains("ShowRadar = true", File.ReadAllText("UserData/MelonPreferences.cfg"));
        }

        [Fact]
        public void FirstFrameWithARigBuildsTheHud()
        {
            var game = new Game().Run("wait 0.1");
            foreach (string c in Canvases) Assert.Equal(RenderMode.WorldSpace, Game.Get<Canvas>(c).renderMode);
            Assert.True(game.Logged("[GTA6_HUD] HUD built."));
            Assert.True(game.Logged("[GTA6_HUD] Radar built (map camera)."));
        }

        [Fact]
        public void NoRigBuildsNothing()
        {
            var game = new Game();
            // The rig is cleared after the game is created but before any frame, so the first
            // frame finds no rig.
            BoneLib.Player.RigManager = null;
            game.Run("wait 0.1");
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<Canvas>(true));
            Assert.False(game.Logged("HUD built."));
        }

        [Fact]
        public void HeadLockedCanvasesTurnWithTheHead()
        {
            new Game().Run("look 90", "wait 0.1");
            // The bars sit 0.8 m ahead, 0.31 m left and 0.134 m up: with the head turned east that
            // is +x ahead and +z to the left.
            Transform bars = Game.Find("GTA6_Bars").transform;
            Assert.Equal(0.8f, bars.position.x, 3);
            // The head is at 1.7 m, so 1.7 + 0.134 = 1.834.
            Assert.Equal(1.834f, bars.position.y, 3);
            Assert.Equal(0.31f, bars.position.z, 3);
            Assert.Equal(90f, bars.eulerAngles.y, 1);
        }

        [Fact]
        public void LazyFollowCatchesUpWithTheYawAndSwitchesHide()
        {
            var game = new Game("HeadLocked = false\n").Run("wait 0.1", "look 90", "wait 0.1");
            float early = Game.Find("GTA6_Radar").transform.eulerAngles.y;
            // Without head lock the radar trails the head. After 0.1 s its yaw has turned only
            // part of the 90°.
            Assert.InRange(early, 5f, 60f);
            game.Run("wait 3");
            // After 3 s the canvas has fully caught up with the 90° yaw.
            Assert.Equal(90f, Game.Find("GTA6_Radar").transform.eulerAngles.y, 0);

            game.Run("menu Wanted stars = off", "wait 0.1");
            Assert.False(Game.Find("GTA6_Wanted").activeSelf);
            game.Run("menu HUD enabled = off", "wait 0.1");
            // Switching the HUD off hides all five canvases, not only the one just turned off.
            Assert.All(Canvases, c => Assert.False(Game.Find(c).activeSelf));
        }

        [Fact]
        public void AHudTheGameTearsDownIsRebuiltInFull()
        {
            var game = new Game().Run("bits 500", "npc A 5 5", "hold right M1911 gun 7", "wait 1");
            // The money, blip and weapon state are set up first, then every canvas is destroyed.
            // The rebuild must bring that state back.
            foreach (string c in Canvases) UnityEngine.Object.Destroy(Game.Find(c));
            game.Run("wait 1");

            // Two "HUD built." messages show the HUD was built a second time after the canvases
            // were destroyed.
            Assert.Equal(2, game.Count("HUD built."));
            Assert.True(Game.Get<UnityEngine.UI.RawImage>("RadarMap").enabled);
            Assert.True(Game.Find("Blip0").activeSelf);
            Assert.Equal("$500", game.Text("moneyLabel"));
            Assert.True(Game.Get<UnityEngine.UI.Image>("WeaponIcon").enabled);
        }

        [Fact]
        public void SceneChangeEndsFocusAndKeepsTheHud()
        {
            var game = new Game().Run("wait 0.1", "menu Fill Focus (test)", "slowmo", "wait 0.5");
            Assert.True(game.Logged("Focus ON (100%)."));
            Assert.Equal(0.5f, Time.timeScale);

            game.Run("scene Two", "wait 1");
            // The scene change ends Focus and puts time back to 1.
            Assert.Equal(1f, Time.timeScale);
            Assert.All(Canvases, c => Assert.True(Game.Find(c).activeSelf));
            // The HUD survives the scene change: all canvases stay active and it is not built
            // again.
            Assert.Equal(1, game.Count("HUD built."));
        }
    }
}
