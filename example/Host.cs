// The example host: MelonLoader's part (find the mod through its MelonInfo, create it, call its
// hooks each frame) and the game's (a rig, a head, hands, NPCs, guns, slow-mo, Fusion lobby),
// driven by one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Player = BoneLib.Player;

namespace GTA6_HUD.Example
{
    /// <summary>
    /// Drives the mod the way MelonLoader and the game would. Commands change the state the mod
    /// reads at once, but the mod's update hooks see those changes only when wait runs frames.
    /// </summary>
    public sealed class Host
    {
        public const float FrameSeconds = 1f / 90f;

        private readonly Dictionary<string, AIBrain> npcs = new Dictionary<string, AIBrain>(); // by name
        private readonly CartridgeData cartridge = new CartridgeData(); // the one cartridge type of every gun
        private Vector3 walk; // the head's horizontal velocity
        /// <summary>
        /// The build index passed to OnSceneWasInitialized: 0 for the Start scene made by the
        /// constructor, then one more for each scene command.
        /// </summary>
        private int sceneIndex;

        public Host()
        {
            // The mod assembly is loaded by name, and the type to create is read from its
            // assembly-level MelonInfo attribute.
            Assembly mod = Assembly.Load("GTA6_HUD");
            Mod = (MelonMod)Activator.CreateInstance(mod.GetCustomAttribute<MelonInfoAttribute>().SystemType);
            // OnInitializeMelon runs before the ammo inventory and any rig exist; the first scene
            // is made last, so that its OnSceneWasInitialized finds a rig.
            Mod.OnInitializeMelon();
            AmmoInventory.Instance = new AmmoInventory();
            NewScene("Start");
        }

        public MelonMod Mod { get; }

        /// <summary>
        /// The first word picks the command. Missing arguments, unknown NPC names, a side other
        /// than right or left, and menu misses all print "Can't do"; a number that won't parse
        /// prints "Bad number".
        /// </summary>
        public void Run(string line)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            try
            {
                switch (a[0])
                {
                    // Seconds are rounded to whole frames: "wait 1" gives 1 / (1/90) = 90 frames,
                    // and "wait 0.02" gives 1.8, rounded to 2. Zero or negative runs no frames.
                    case "wait": for (int n = (int)Math.Round(Num(a[1]) / FrameSeconds); n > 0; n--) Frame(); break;
                    // Sets a velocity in world units per second along x and z, not turned with the
                    // head: "walk 0 1.8" moves the head 0.02 along z each frame.
                    case "walk": walk = new Vector3(Num(a[1]), 0f, Num(a[2])); break;
                    case "look": Player.Head.rotation = Quaternion.Euler(0f, Num(a[1]), 0f); break;
                    // The max is optional: without a third word, -1 is passed and SetHealth leaves
                    // the max as it was.
                    case "health": SetHealth(Num(a[1]), a.Length > 2 ? Num(a[2]) : -1f); break;
                    case "npc": AddNpc(a[1], Num(a[2]), Num(a[3])); break;
                    case "kill": npcs[a[1]].isDead = npcs[a[1]].puppetMaster.isDead = true; break;
                    case "hunt": npcs[a[1]].MentalState = MentalState.Hunting; break;
                    case "calm": npcs[a[1]].MentalState = MentalState.Idle; break;
                    // Only "hold SIDE NAME gun COUNT" makes a gun; otherwise the object is plain.
                    // The previously held object is not destroyed, only replaced in the hand.
                    case "hold": HandOf(a[1]).attachedObject = MakeHeld(a[2], a.Length > 4 && a[3] == "gun" ? (int)Num(a[4]) : -1); break;
                    case "drop": HandOf(a[1]).attachedObject = null; break;
                    // Every gun made here shares the one cartridge, so this sets the reserve for
                    // all of them; a fractional count is truncated, so 7.9 gives 7.
                    case "reserve": AmmoInventory.Instance.SetCartridgeCount(cartridge, (int)Num(a[1])); break;
                    case "slowmo": TimeManager.TOGGLE_TIMESCALE(); break;
                    case "bits": Fusion.SetBits((int)Num(a[1])); break;
                    case "player": Fusion.SetPlayer((byte)Num(a[1]), Num(a[2]), Num(a[3])); break;
                    case "menu": Menu(line.Substring(4).Trim()); break;
                    case "scene": NewScene(a[1]); break;
                    case "hud": PrintHud(); break;
                    default: Console.WriteLine("Unknown command: " + line); break;
                }
            }
            catch (FormatException) { Console.WriteLine("Bad number in: " + line); }
            catch (Exception ex) when (ex is IndexOutOfRangeException || ex is KeyNotFoundException) { Console.WriteLine("Can't do: " + line); }
        }

        /// <summary>
        /// Uses the invariant culture, so a dot is the decimal point whatever the machine's
        /// culture.
        /// </summary>
        private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // One frame of 1/90 s: time advances, the head walks, then the mod's hooks run.
        public void Frame()
        {
            // The step is the same fixed amount every frame, whatever the slow-mo time scale, so
            // 90 frames add about one second to unscaledTime.
            Time.unscaledDeltaTime = FrameSeconds;
            Time.unscaledTime += FrameSeconds;
            // The walk ignores Time.timeScale, so the head keeps full speed during slow-mo.
            Player.Head.position += walk * FrameSeconds;
            Mod.OnUpdate();
            Mod.OnLateUpdate();
        }

        // A new scene: what isn't kept is destroyed, and a new rig stands at the origin.
        private void NewScene(string name)
        {
            // Destroys every root object not marked DontDestroyOnLoad, including the previous rig,
            // the NPCs and any Fusion heads.
            SceneManager.LoadScene(name);
            npcs.Clear();
            var rigGo = new GameObject("RigManager");
            RigManager rig = rigGo.AddComponent<RigManager>();
            // The rig and its health must exist before SetHealth, which reads
            // Player.RigManager.health.
            rig.health = rigGo.AddComponent<Player_Health>();
            rig.remapHeptaRig = rigGo.AddComponent<RemapRig>();
            rig.remapHeptaRig.maxVelocity = rig.remapHeptaRig.currentMaxVelocity = 3f;
            Player.RigManager = rig;
            SetHealth(100f, 100f);
            // The head stands at height 1.7 and both hands at (1, 1, 1); all of these are world
            // positions.
            Player.Head = Child(rigGo, "Head", new Vector3(0f, 1.7f, 0f));
            Player.RightHand = Child(rigGo, "RightHand", Vector3.one).gameObject.AddComponent<Hand>();
            Player.LeftHand = Child(rigGo, "LeftHand", Vector3.one).gameObject.AddComponent<Hand>();
            // Called last, once the rig, head and hands exist; the index is passed first and then
            // increased.
            Mod.OnSceneWasInitialized(sceneIndex++, name);
        }

        private static Transform Child(GameObject parent, string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.position = position;
            return go.transform;
        }

        /// <summary>
        /// A negative max leaves the max unchanged. Current health is not clamped, so "health 150"
        /// with a max of 100 stores 150.
        /// </summary>
        private static void SetHealth(float current, float max)
        {
            var h = (Player_Health)Player.RigManager.health;
            h.curr_Health = current;
            if (max >= 0f) h.max_Health = max;
        }

        // An NPC: a brain and a ragdoll whose first muscle is the body.
        private void AddNpc(string name, float x, float z)
        {
            var go = new GameObject(name);
            go.transform.position = new Vector3(x, 0f, z);
            AIBrain brain = go.AddComponent<AIBrain>();
            brain.puppetMaster = go.AddComponent<PuppetMaster>();
            // The body is the only muscle and sits one unit above the NPC's root, at (x, 1, z).
            brain.puppetMaster.muscles = new[] { new Muscle { transform = Child(go, name + "_Body", new Vector3(x, 1f, z)) } };
            // Reusing a name points it at the new NPC; the old object stays in the scene until the
            // next scene change.
            npcs[name] = brain;
        }

        /// <summary>
        /// Any other word throws KeyNotFoundException, which Run reports as "Can't do".
        /// </summary>
        private static Hand HandOf(string side) => side == "right" ? Player.RightHand : side == "left" ? Player.LeftHand : throw new KeyNotFoundException();

        // A new object; with loaded >= 0 it is a gun whose magazine holds that many rounds.
        private GameObject MakeHeld(string name, int loaded)
        {
            var go = new GameObject(name);
            if (loaded < 0) return go;
            Gun gun = go.AddComponent<Gun>();
            gun.defaultCartridge = cartridge;
            // A count of 0 still inserts an empty magazine, which differs from a plain object that
            // has no Gun at all.
            gun.MagazineState = new MagazineState { AmmoCount = loaded, cartridgeData = cartridge };
            return go;
        }

        // "" lists the pages; "NAME" presses a function; "NAME = on|off|NUMBER" sets a toggle or slider.
        private static void Menu(string arg)
        {
            if (arg.Length == 0) { List(Page.Root, ""); return; }
            int eq = arg.IndexOf('=');
            // Splits at the first '=': "Volume = 0.5" gives the name "Volume" and the value "0.5".
            // A name containing '=' can't be reached.
            string name = (eq < 0 ? arg : arg.Substring(0, eq)).Trim(), value = eq < 0 ? null : arg.Substring(eq + 1).Trim();
            Element e = Find(Page.Root, name) ?? throw new KeyNotFoundException();
            // A function fires only when no value is given, and a toggle takes only on or off. A
            // slider's number is clamped to its range, so 7 on a 0 to 5 slider stores 5, and the
            // callback receives the stored value. Anything else throws.
            if (e is FunctionElement f && value == null) f.Callback();
            else if (e is BoolElement b && (value == "on" || value == "off")) { b.Value = value == "on"; b.Callback(b.Value); }
            else if (e is FloatElement s && value != null) { s.Value = Math.Clamp(Num(value), s.MinValue, s.MaxValue); s.Callback(s.Value); }
            else throw new KeyNotFoundException();
        }

        private static Element Find(Page page, string name)
        {
            foreach (Element e in page.Elements)
            {
                // Searches depth first in creation order, comparing trimmed names
                // case-sensitively, and returns the first match. A page can match by name, and
                // Menu then rejects it.
                Element hit = e.ElementName.Trim() == name ? e : e is Page p ? Find(p, name) : null;
                if (hit != null) return hit;
            }
            return null;
        }

        private static void List(Page page, string indent)
        {
            foreach (Element e in page.Elements)
            {
                // Toggles show on or off, sliders show their value through F, and pages show a
                // marker; each nested page is indented two more spaces.
                string value = e is BoolElement b ? (b.Value ? " = on" : " = off") : e is FloatElement f ? " = " + F(f.Value) : e is Page ? " (page)" : "";
                Console.WriteLine(indent + e.ElementName.Trim() + value);
                if (e is Page p) List(p, indent + "  ");
            }
        }

        // Stands in for looking at the screen.
        private static void PrintHud()
        {
            // Includes inactive canvases, printed as hidden. Alpha is 1 when there is no
            // CanvasGroup, and only the x scale is shown, to five decimals.
            foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>(true))
            {
                Transform t = c.transform;
                CanvasGroup g = c.gameObject.GetComponent<CanvasGroup>();
                Console.WriteLine(t.name + (c.gameObject.activeSelf ? " active" : " hidden") + " at " + V(t.position)
                    + " scale " + F(t.localScale.x, "0.00000") + " alpha " + F(g == null ? 1f : g.alpha));
                PrintImages(t);
            }
            RemapRig r = Player.RigManager.remapHeptaRig;
            Console.WriteLine("timeScale " + F(Time.timeScale) + ", slowMoEnabled " + TimeManager.slowMoEnabled
                + ", maxVelocity " + F(r.maxVelocity) + ", currentMaxVelocity " + F(r.currentMaxVelocity));
        }

        private static void PrintImages(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                Transform child = t.GetChild(i);
                // An inactive child is skipped together with all its descendants.
                if (!child.gameObject.activeInHierarchy) continue;
                Graphic g = child.gameObject.GetComponent<Graphic>();
                // A disabled Graphic is not printed, but its children still are; every printed
                // line has the same indent, whatever its depth.
                if (g != null && g.enabled)
                {
                    RectTransform r = g.rectTransform;
                    Console.WriteLine("  " + child.name + " at (" + F(r.anchoredPosition.x) + ", " + F(r.anchoredPosition.y) + ") size ("
                        + F(r.sizeDelta.x) + ", " + F(r.sizeDelta.y) + ") colour (" + F(g.color.r) + ", " + F(g.color.g) + ", " + F(g.color.b) + ", " + F(g.color.a) + ")");
                }
                PrintImages(child);
            }
        }

        private static string F(float v, string format = "0.##")
        {
            string s = v.ToString(format, CultureInfo.InvariantCulture);
            // A value that rounds to zero loses its sign: -0.001 formats as "-0", trims to
            // nothing, and "0" is returned. "10" trims to "1", which is not empty, so "10" is
            // kept.
            return s.TrimStart('-').Trim('0', '.').Length == 0 ? s.TrimStart('-') : s; // no "-0"
        }
        private static string V(Vector3 v) => "(" + F(v.x, "0.000") + ", " + F(v.y, "0.000") + ", " + F(v.z, "0.000") + ")";
    }

    // Kept apart so that LabFusion is loaded only when a Fusion command first runs.
    internal static class Fusion
    {
        /// <summary>
        /// NoInlining keeps each method's LabFusion references in its own body, so the JIT resolves
        /// them only when that method first runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetBits(int bits) => LabFusion.SDK.Points.PointItemManager.SetBitCount(bits);

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetPlayer(byte id, float x, float z)
        {
            var players = LabFusion.Entities.NetworkPlayer.Players;
            // Players are matched by SmallID. A new player gets a PlayerID whose IsMe is false, so
            // it counts as another player.
            var p = players.Find(n => n.PlayerID.SmallID == id);
            if (p == null) players.Add(p = new LabFusion.Entities.NetworkPlayer { PlayerID = new LabFusion.Player.PlayerID { SmallID = id }, RigRefs = new LabFusion.Entities.RigRefs() });
            // The head is a root object, so a scene change destroys it; it then compares equal to
            // null here, and a new head is made.
            if (p.RigRefs.Head == null) p.RigRefs.Head = new GameObject("FusionHead" + id).transform;
            p.RigRefs.Head.position = new Vector3(x, 1.7f, z);
        }
    }
}
