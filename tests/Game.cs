// A new game for each test: the example host started in its own UserData folder, with the
// shared statics (the world, Time, the game's slow-mo, BoneMenu) set back as at a game start.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoneLib.BoneMenu;
using GTA6_HUD.Example;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GTA6_HUD.Tests
{
    internal sealed class Game
    {
        public readonly StringWriter Log = new StringWriter();
        public readonly Host Host;

        public Game(string cfg = null, string weaponMap = null)
        {
            // Each game gets a fresh temp folder and makes it the current directory. The relative
            // paths below, and the host's own UserData files, then land there and do not leak
            // between tests.
            string dir = Path.Combine(Path.GetTempPath(), "gta6hud-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "UserData", "GTA6_HUD", "Icons"));
            Directory.SetCurrentDirectory(dir);
            // The given settings are written under a [GTA6_HUD] section header.
            if (cfg != null) File.WriteAllText("UserData/MelonPreferences.cfg", "[GTA6_HUD]\n" + cfg);
            if (weaponMap != null) File.WriteAllText("UserData/GTA6_HUD/weapon_map.txt", weaponMap);
            // Every object, including inactive ones, is destroyed, so Find and Get below see only
            // what this game builds.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true)) UnityEngine.Object.Destroy(t.gameObject);
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            TimeManager.slowMoEnabled = false;
            Page.Root.Elements.Clear();
            // The console is redirected before the host is created, so its load messages reach
            // Log.
            Console.SetOut(Log);
            Host = new Host();
        }

        public Game Run(params string[] lines)
        {
            foreach (string line in lines) Host.Run(line);
            return this;
        }

        public bool Logged(string text) => Log.ToString().Contains(text);

        /// <summary>
        /// Splitting on the text gives one more piece than there are non-overlapping matches. For
        /// example, two matches give three pieces.
        /// </summary>
        public int Count(string text) => Log.ToString().Split(text).Length - 1;

        public static GameObject Find(string name) =>
            UnityEngine.Object.FindObjectsOfType<Transform>(true).Single(t => t.name == name).gameObject;

        public static T Get<T>(string name) where T : class => Find(name).GetComponent<T>();

        public static float Alpha(string canvas) => Get<CanvasGroup>(canvas).alpha;

        public static float Width(string image) => Get<UnityEngine.UI.Image>(image).rectTransform.sizeDelta.x;

        // The text that a glyph label of the mod shows.
        public string Text(string label)
        {
            // The label object is a private field of the host's mod, and its shown text is that
            // object's private "last" field.
            object l = Field(Host.Mod, label);
            return (string)Field(l, "last");
        }

        public object Field(object o, string name) =>
            o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }
}
