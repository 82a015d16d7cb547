// Job 12: the radar's map, north badge and blips.
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GTA6_HUD.Tests
{
    public class RadarTests
    {
        /// <summary>
        /// This gives the UI position of an image on the radar, in radar pixels.
        /// </summary>
        private static Vector2 At(string image) => Game.Get<Image>(image).rectTransform.anchoredPosition;

        [Fact]
        public void TheMapRendersAtItsRateAndIsShiftedBetweenRenders()
        {
            var game = new Game("RadarRefreshHz = 1.0\n").Run("npc A 5 10", "wait 1.05");
            // With the player at the origin, the NPC at (5, 10) m shows at (25, 50): 5 px per
            // metre.
            Assert.Equal(new Vector2(25f, 50f), At("Blip0"));
            Assert.Equal(0.85f, Game.Get<Image>("Blip0").color.r);

            game.Run("walk 0 4", "wait 0.5", "walk 0 0", "wait 0.01");
            RectTransform map = Game.Get<RawImage>("RadarMap").rectTransform;
            // Walking north at 4 for 0.5 s moves the player 2 m, and the map shifts 2 × 5 = 10 px
            // down.
            Assert.Equal(-10f, map.anchoredPosition.y, 1);
            game.Run("look 30", "wait 0.01");
            // Looking 30° turns the map by 30° about z, since it rotates with the head by default.
            Assert.Equal(30f, map.localRotation.eulerAngles.z, 1);

            Camera cam = Game.Get<Camera>("GTA6_RadarCam");
            int renders = 0;
            for (int i = 0; i < 270; i++) { game.Host.Frame(); if (cam.enabled) renders++; }
            // The map camera is enabled only on frames where it renders. At 1 Hz it is on in 3 of
            // these 270 frames.
            Assert.Equal(3, renders);

            game.Run("look 90", "wait 0.5");
            // A (5, 10) seen from (0, 2) facing east: 8 m to the left, 5 m ahead.
            Assert.Equal(-40f, At("Blip0").x, 1);
            Assert.Equal(25f, At("Blip0").y, 1);
            // Facing east, north lies to the left, so the badge sits at −137 on the x axis.
            Assert.Equal(-137f, At("NorthBadge").x, 1);
            Assert.Equal(0f, At("NorthBadge").y, 1);
        }

        [Fact]
        public void NorthUpTurnsTheMarkerAndPinsFarBlipsToTheEdge()
        {
            var game = new Game().Run("menu Radar: rotates with head = off", "look 90", "player 3 0 30", "wait 1");
            // With north up, the marker turns instead of the map: a 90° yaw shows as 360 − 90 =
            // 270°.
            Assert.Equal(270f, Game.Get<Image>("PlayerMarker").rectTransform.localRotation.eulerAngles.z, 1);
            // With north up, the badge stays at the top, 97 px up.
            Assert.Equal(97f, At("NorthBadge").y, 1);

            Image blip = Game.Get<Image>("Blip0");
            Assert.Equal(0f, At("Blip0").x, 1);
            // The player 30 m north would sit at 150 px, past the edge, so the blip is pinned at
            // 91 px.
            Assert.Equal(91f, At("Blip0").y, 1);
            Assert.Equal(10f, blip.rectTransform.sizeDelta.x);
            // This blip is drawn at 10 px in a translucent purple.
            Assert.Equal(new Color(0.75f, 0.4f, 1f, 0.65f), blip.color);
        }

        [Fact]
        public void WithoutTheMapCameraADarkBackdropIsShown()
        {
            var game = new Game("RadarMapCamera = false\nRadarOutline = false\nRadarOverlayOpacity = 0.0\n").Run("wait 0.1");
            Assert.True(game.Logged("Radar built (blips only)."));
            // With the map camera off, a backdrop image fills the radar instead.
            Assert.True(Game.Get<Image>("RadarBackdrop").enabled);
            Assert.Empty(Object.FindObjectsOfType<Camera>(true));
            Assert.Null(Game.Find("GTA6_Radar").GetComponentInChildren<RawImage>());
            // With the outline setting off and the overlay opacity at 0, those two images are not
            // created at all.
            Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(true), t => t.name == "RadarOutline" || t.name == "RadarOverlay");
        }
    }
}
