// Jobs 9-11: the wanted stars, money and the weapon icon with its ammo.
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GTA6_HUD.Tests
{
    public class ShownTests
    {
        /// <summary>
        /// A star counts as lit only when its image is pure white.
        /// </summary>
        private static bool Lit(int star) => Game.Get<Image>("Star" + star).color.Equals(Color.white);

        [Fact]
        public void HuntingOmniProjectorsLightStars()
        {
            new Game().Run("npc OmniProjector_1 5 10", "npc OmniProjector_2 -5 10", "hunt OmniProjector_1", "hunt OmniProjector_2", "wait 1");
            // Two hunting Omni Projectors light exactly two stars, and the wanted canvas is fully
            // shown.
            Assert.True(Lit(0) && Lit(1));
            Assert.False(Lit(2));
            Assert.Equal(1f, Game.Alpha("GTA6_Wanted"));
        }

        [Fact]
        public void StarsClearAfterTheCooldownOutOfSight()
        {
            var game = new Game("WantedCooldownSeconds = 3.0\n").Run("npc Guard 3 3", "hunt Guard", "wait 1");
            // A hunting NPC not named as an Omni Projector lights no star.
            Assert.False(Lit(0));

            game.Run("npc OmniProjector 5 10", "hunt OmniProjector", "wait 1", "calm OmniProjector", "wait 2");
            // The projector was calmed 2 s ago, within the 3 s cooldown, so the star stays lit.
            Assert.True(Lit(0));
            game.Run("wait 1.5");
            Assert.False(Lit(0));
            // After 3.5 s without a hunter, the star clears and the wanted canvas fades out.
            Assert.Equal(0f, Game.Alpha("GTA6_Wanted"));

            game.Run("hunt OmniProjector", "menu Wanted level from Omni Projectors = off", "wait 1");
            Assert.False(Lit(0));
            // Turning the setting off clears the stars and hides the canvas, even while the
            // projector is hunting.
            Assert.False(Game.Find("GTA6_Wanted").activeSelf);
        }

        [Fact]
        public void ABitsChangeShowsTheBalanceAndTheChange()
        {
            // The first bits value sets the baseline, and the change to 1,250 shows as +250.
            var game = new Game().Run("bits 1000", "wait 0.5", "bits 1250", "wait 0.5");
            Assert.Equal("$1,250", game.Text("moneyLabel"));
            Assert.Equal("+$250", game.Text("deltaLabel"));
            Assert.Equal(1f, Game.Alpha("GTA6_Money"));
        }

        [Fact]
        public void MoneyKeepsItsBaselineSumsChangesAndFades()
        {
            var game = new Game("MoneyShowSeconds = 1.0\n").Run("bits 12500", "wait 0.5");
            Assert.Equal("$12,500", game.Text("moneyLabel"));
            // The first reading only sets the baseline: the balance is shown, but the canvas stays
            // faded.
            Assert.Equal(0f, Game.Alpha("GTA6_Money"));

            game.Run("bits 13000", "wait 0.3", "bits 12900", "wait 0.3");
            // A change of +500 and then −100 within the show time add up to +400.
            Assert.Equal("+$400", game.Text("deltaLabel"));
            game.Run("wait 2.5");
            // One second after the last change, the money canvas has faded out again.
            Assert.Equal(0f, Game.Alpha("GTA6_Money"));

            game.Run("bits 12000", "wait 0.5");
            // After the fade the baseline is 12,900, so 12,000 shows as −900, not −500 from
            // 12,500.
            Assert.Equal("-$900", game.Text("deltaLabel"));
            // The first delta glyph is drawn with full red for this loss.
            Assert.Equal(1f, Game.Get<Image>("Delta_0").color.r);
        }

        [Fact]
        public void AHeldGunShowsItsIconAndAmmo()
        {
            var game = new Game().Run("hold right M1911 gun 7", "reserve 48", "wait 0.5");
            Assert.True(game.Logged("Held gun 'm1911|' -> icon '1911'"));
            // The label shows the reserve of 48 first, then the 7 in the gun.
            Assert.Equal("48 7", game.Text("ammoLabel"));
            // The third ammo glyph is tinted to 0.78 red.
            Assert.Equal(0.78f, Game.Get<Image>("Ammo_2").color.r, 2);
            Assert.True(Game.Get<Image>("WeaponIcon").enabled);
            Assert.Equal(1f, Game.Alpha("GTA6_Weapon"));
            // The weapon map file is written with its header the first time it is used.
            Assert.StartsWith("# GTA 6 HUD", File.ReadAllText("UserData/GTA6_HUD/weapon_map.txt"));
        }

        [Fact]
        public void IconsComeFromTheUserMapThenTheBuiltInMaps()
        {
            var game = new Game(weaponMap: "# mine\n=Nothing\nM1911 (Custom) = MP5.png\n");
            // A user icon wins over the embedded one: a square 100 px icon fits the box at 135 px.
            File.WriteAllBytes("UserData/GTA6_HUD/Icons/AKM.png", new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 100, 0, 0, 0, 100 });

            game.Run("hold right M1911 gun 7", "wait 0.1");
            // The user map sends the held M1911 to the MP5 icon.
            Assert.True(game.Logged("-> icon 'MP5'"));
            game.Run("hold right Blaster gun 5", "wait 0.1");
            // The Blaster takes the AKM icon. The user's AKM.png, written above, is used instead
            // of the embedded one.
            Assert.True(game.Logged("Held gun 'blaster|' -> icon 'AKM'"));
            Assert.Equal(135f, Game.Width("WeaponIcon"), 1);
            // With a banana in the right hand and a gun in the left, the left gun's icon is shown.
            game.Run("hold right Banana", "hold left M870 gun 2", "wait 0.1");
            Assert.True(game.Logged("Held gun 'm870|' -> icon 'M870'"));
            game.Run("drop left", "wait 1");
            Assert.True(game.Logged("Held object 'banana|' -> no icon (hidden)"));
            // Once only the banana is held, it has no icon, so the weapon canvas fades to 0 within
            // 1 s.
            Assert.Equal(0f, Game.Alpha("GTA6_Weapon"));
            game.Run("drop right", "hold left Crowbar", "wait 0.1");
            // A held crowbar is not a gun, yet it still gets its own icon.
            Assert.True(game.Logged("Held object 'crowbar|' -> icon 'Crowbar'"));
        }
    }
}
