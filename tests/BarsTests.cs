// Jobs 5-8: the health bar, stamina, Focus slow-mo and the kills that fill it.
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GTA6_HUD.Tests
{
    public class BarsTests
    {
        /// <summary>
        /// The stamina cap lowers this value to 1.5 and restores it to 3 in the tests below, so the
        /// checks read it straight from the rig.
        /// </summary>
        private static float MaxVelocity => BoneLib.Player.RigManager.remapHeptaRig.maxVelocity;

        [Fact]
        public void HealthBarShowsCurrentOverMax()
        {
            new Game().Run("health 60 120", "wait 0.2");
            // Health 60 of 120 is half, and half of the full 324 width is 162.
            Assert.Equal(162f, Game.Width("Health_Fill"), 1);
        }

        [Fact]
        public void HealthTrailHoldsThenFallsAndLowHealthPulsesRed()
        {
            // Two hits in a row: the trail holds at the level before the first.
            var game = new Game().Run("health 80", "wait 0.3", "health 50", "wait 0.3");
            var tick = Game.Get<Image>("HealthTick");
            Assert.True(tick.enabled);
            // Before the first hit the bar was full, so the tick sits at 73 + 1.0 × 324 − 2 = 395.
            Assert.Equal(73f + 324f - 2f, tick.rectTransform.anchoredPosition.x, 1);
            game.Run("wait 0.8");
            // After 0.8 s more the tick has begun to fall. It lies between the current 50%
            // position (235) and just under full (393.76).
            Assert.InRange(tick.rectTransform.anchoredPosition.x, 73f + 0.5f * 324f, 73f + 0.99f * 324f);
            game.Run("wait 2");
            // Two seconds later the trail has met the fill, so the tick image is switched off
            // rather than left on the fill's end.
            Assert.False(tick.enabled);

            game.Run("health 20");
            var greens = new List<float>();
            // The fill's green channel is sampled over 90 single frames. At 20 health the colour
            // pulses, so green must dip below 0.45 and rise above 0.55 within that window.
            for (int i = 0; i < 90; i++) { game.Host.Frame(); greens.Add(Game.Get<Image>("Health_Fill").color.g); }
            Assert.True(greens.Min() < 0.45f && greens.Max() > 0.55f);
        }

        [Fact]
        public void SprintingDrainsStaminaAndEmptyCapsSpeed()
        {
            // Three seconds of "walk 5 0" against a 2 s sprint budget run stamina dry.
            var game = new Game("StaminaSprintSeconds = 2.0\nStaminaRegenSeconds = 2.0\n").Run("walk 5 0", "wait 3");
            Assert.True(game.Logged("Stamina empty: slowed until it recovers."));
            // An empty bar disables its fill image instead of drawing it at zero width.
            Assert.False(Game.Get<Image>("Stamina_Fill").enabled);
            Assert.Equal(1.5f, MaxVelocity);
            // The cap is written to both maxVelocity and currentMaxVelocity.
            Assert.Equal(1.5f, BoneLib.Player.RigManager.remapHeptaRig.currentMaxVelocity);

            game.Run("walk 0 0", "wait 3");
            Assert.True(game.Logged("Stamina recovered."));
            Assert.Equal(3f, MaxVelocity);
            // Three seconds at rest against a 2 s regen give the full 324 px and the normal 3 cap.
            Assert.Equal(324f, Game.Width("Stamina_Fill"), 1);
        }

        [Fact]
        public void CapHoldsUntilTheRecoverFractionAndLiftsWhenStaminaIsOff()
        {
            var game = new Game("StaminaSprintSeconds = 2.0\nStaminaRegenSeconds = 4.0\n").Run("walk 5 0", "wait 3", "walk 0 0");
            bool cappedWhileRefilling = false;
            while (!game.Logged("Stamina recovered."))
            {
                game.Host.Frame();
                // With a 4 s regen, the loop steps single frames until the recovery message. It
                // records whether the cap was still 1.5 while the fill was already past 40 px,
                // which shows the cap outlives the first part of the refill.
                cappedWhileRefilling |= Game.Width("Stamina_Fill") > 40f && MaxVelocity == 1.5f;
            }
            Assert.True(cappedWhileRefilling);
            // The cap lifts when the fill is between 81 and 84.24 px, about a quarter of 324.
            Assert.InRange(Game.Width("Stamina_Fill"), 0.25f * 324f, 0.26f * 324f);
            Assert.Equal(3f, MaxVelocity);

            game.Run("walk 5 0", "wait 3");
            Assert.Equal(1.5f, MaxVelocity);
            // Turning the stamina setting off while capped restores 3 at once and shows the bar
            // full.
            game.Run("menu Stamina (sprint limit) = off", "wait 0.1");
            Assert.Equal(3f, MaxVelocity);
            Assert.Equal(324f, Game.Width("Stamina_Fill"), 1);
        }

        [Fact]
        public void FocusRunsOnTheGamesSlowMoUntilTheMeterIsDry()
        {
            var game = new Game("FocusSeconds = 1.0\n").Run("wait 0.1");
            // With Focus enabled, the game's own slow-mo switch is turned on by the first 0.1 s of
            // play.
            Assert.True(TimeManager.slowMoEnabled);
            game.Run("menu Fill Focus (test)", "slowmo", "wait 0.5");
            Assert.True(game.Logged("Focus ON (100%)."));
            Assert.Equal(0.5f, Time.timeScale);
            // Half of a 1 s meter after 0.5 s would be 129 of the full 258 px. The range allows
            // for frame timing.
            Assert.InRange(Game.Width("Focus_Fill"), 100f, 170f);

            // Together with the earlier 0.5 s, 0.7 s passes the 1 s FocusSeconds, so the meter is
            // dry and time runs at 1 again.
            game.Run("wait 0.7");
            Assert.True(game.Logged("Focus ran out."));
            Assert.Equal(1f, Time.timeScale);

            game.Run("menu Focus slow-mo ability = off", "wait 0.1");
            Assert.False(TimeManager.slowMoEnabled);
        }

        [Fact]
        public void FocusIsRefusedWithoutMeterAndInAFusionLobby()
        {
            var game = new Game("FocusInFusionLobbies = false\n").Run("wait 0.1", "slowmo", "wait 0.1");
            // An empty meter refuses Focus. The message shows that 40% is needed to start.
            Assert.True(game.Logged("Focus needs more kills: 0% of 40%."));
            Assert.Equal(1f, Time.timeScale);

            // After "player 7 3 3" the mod treats the game as a Fusion lobby. With
            // FocusInFusionLobbies off, even a full meter is refused.
            game.Run("player 7 3 3", "menu Fill Focus (test)", "wait 1.5", "slowmo", "wait 0.1");
            Assert.True(game.Logged("Focus blocked (Fusion lobby)."));
            Assert.Equal(1f, Time.timeScale);
            Assert.False(game.Logged("Focus ON"));
        }

        [Fact]
        public void ASlowMoPressedJustAfterARefusalIsPutBack()
        {
            // Two presses 0.1 s apart on an empty meter. The second, coming just after the
            // refusal, is also undone, so time is still at 1 two seconds later.
            var game = new Game().Run("wait 0.5", "slowmo", "wait 0.1", "slowmo", "wait 2");
            Assert.Equal(1f, Time.timeScale);
            Assert.False(game.Logged("Focus ON"));
        }

        [Fact]
        public void LockoutBlocksFocusUntilItEnds()
        {
            var game = new Game("FocusSeconds = 1.0\nFocusLockoutSeconds = 4.0\nFocusKillRefill = 1.0\n")
                .Run("npc A 3 3", "wait 0.1", "menu Fill Focus (test)", "slowmo", "wait 1.5", "kill A", "wait 1", "slowmo", "wait 0.1");
            Assert.True(game.Logged("Focus ran out."));
            Assert.True(game.Logged("Focus is locked out."));
            Assert.Equal(1f, Time.timeScale);

            game.Run("wait 3", "slowmo", "wait 0.1");
            Assert.True(game.Logged("Focus lockout over."));
            // The third press comes after the lockout, so Focus starts a second time.
            Assert.Equal(2, game.Count("Focus ON"));
        }

        [Fact]
        public void AGameThatStaysSlowedIsForcedBack()
        {
            var game = new Game().Run("wait 0.1", "slowmo");
            for (int i = 0; i < 180; i++)
            {
                game.Host.Frame();
                // Until the warning appears, every frame puts the game's slow-mo values (0.5 and
                // 0.01) back, as a game that never resets would. Once the warning is logged the
                // loop stops, so the final values are the mod's own.
                if (!game.Logged("did not reset")) { Time.timeScale = 0.5f; Time.fixedDeltaTime = 0.01f; }
            }
            Assert.True(game.Logged("[Warning] Game slow-mo did not reset; time scale set directly."));
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(0.02f, Time.fixedDeltaTime);
        }

        [Fact]
        public void AnNpcDeathFillsFocus()
        {
            var game = new Game().Run("npc A 5 5", "wait 1", "kill A", "wait 1");
            Assert.True(game.Logged("Focus: 1 kill(s) -> 0% to 20%"));
            // One kill adds 20%, and 0.2 × 258 = 51.6 px.
            Assert.Equal(0.2f * 258f, Game.Width("Focus_Fill"), 1);

            // A pooled NPC comes back with the same brain and counts when killed again.
            var brain = ((Dictionary<string, Il2CppSLZ.Marrow.AI.AIBrain>)game.Field(game.Host, "npcs"))["A"];
            // Clearing isDead on both the brain and its puppetMaster brings the same object back
            // to life, as a pooled NPC would be.
            brain.isDead = brain.puppetMaster.isDead = false;
            game.Run("wait 1", "kill A", "wait 1");
            Assert.True(game.Logged("Focus: 1 kill(s) -> 20% to 40%"));
        }

        [Fact]
        public void AKillCountsOnceAndNeverForAnNpcDeadWhenFirstSeen()
        {
            // B is killed before any frame runs, so the mod first sees it already dead and never
            // counts it. A is counted once, and the 3 s wait after its death adds no second count.
            var game = new Game().Run("npc B 0 8", "kill B", "wait 1", "npc A 5 5", "wait 1", "kill A", "wait 3");
            Assert.Equal(1, game.Count("kill(s)"));
            Assert.True(game.Logged("Focus: 1 kill(s) -> 0% to 20%"));
        }
    }
}
