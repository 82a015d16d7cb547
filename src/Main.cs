/*
 * Draws a head-following world-space HUD and runs two gameplay timers from one per-frame loop.
 * OnUpdate builds every canvas once a rig exists, then polls health and money on timers, tracks
 * the held item, drains stamina and caps the rig's speed when it is empty, and turns the game's
 * own slow-mo into a meter-limited ability. NPC scanning is shared: RefreshBlips fills the radar
 * blip lists, turns alive-to-dead transitions into pendingKills for the Focus meter and counts
 * hunting spotters. OnLateUpdate then places each canvas in front of the head. Most preferences
 * are read every frame, but the radar's look is fixed when it is built.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(GTA6_HUD.Main), "GTA6_HUD", "1.0.0", "")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace GTA6_HUD
{
    public partial class Main : MelonMod
    {
        // ---- settings ----------------------------------------------------------
        // Everything below is saved to UserData/MelonPreferences.cfg; the common ones
        // can also be changed with BoneMenu in game. Sizes are in metres.

        private const float RadarW = 280f, RadarH = 200f;
        /// <summary>
        /// Canvas sizes are in UI pixels. Each canvas is scaled so that its pixel width equals the
        /// matching width preference in metres. For example, the bars canvas at 0.20 m over 400 px
        /// gives 0.0005 m per pixel.
        /// </summary>
        private const float BarsW = 400f, BarsH = 184f;
        private const float MoneyW = 300f, MoneyH = 110f;
        private const float WantedW = 300f, WantedH = 56f;
        /// <summary>
        /// Adds 4% to both the radar map image and the map camera's view, so the rotated square
        /// still covers the corners of the 280x200 display.
        /// </summary>
        private const float Overscan = 1.04f;
        /// <summary>
        /// Equals the 330 px health bar minus a 3 px border on each side. AnimateHealth uses it to
        /// place the trail marker along the fill.
        /// </summary>
        private const float BarInnerW = 324f; // inner width of the health / stamina bars

        /// <summary>
        /// Holds every entry below. The identifiers given to CreateEntry are the keys written to
        /// the config file.
        /// </summary>
        private MelonPreferences_Category cat;

        // HUD / shared
        private MelonPreferences_Entry<bool>  pEnabled, pHeadLocked, pAlwaysOnTop, pBlockNative;
        /// <summary>
        /// pFollowSpeed is the rate of the exponential yaw smoothing used when HeadLocked is off.
        /// pFwd is the distance every canvas sits in front of the head.
        /// </summary>
        private MelonPreferences_Entry<float> pFollowSpeed, pFwd;

        // Radar
        private MelonPreferences_Entry<bool>  pShowRadar, pRadarRot, pRadarBlips, pRadarNorth, pRadarCam, pRadarOutline, pRadarLogo;
        /// <summary>
        /// pMapHz and pBlipHz are floored at 1 Hz where they are used, and pRange is floored at 5 m
        /// by UpdateRadar. pOverlay and pDim take effect only when the radar is built.
        /// </summary>
        private MelonPreferences_Entry<float> pRadarX, pRadarY, pRadarWidth, pOverlay, pRange, pMapHz, pBlipHz, pCamH, pDim, pGloss;
        /// <summary>
        /// Side length of the map camera's texture, clamped to 64-512 px when the camera is made.
        /// </summary>
        private MelonPreferences_Entry<int>   pMapRes;

        // Health + Focus bars (always shown, one above the other)
        private MelonPreferences_Entry<bool>  pShowHealth, pShowFocus;
        /// <summary>
        /// pBarsX is the sideways offset and pBarsY the top edge of the bars canvas, both in metres
        /// from straight ahead.
        /// </summary>
        private MelonPreferences_Entry<float> pBarsX, pBarsY, pBarsWidth;

        // Stamina bar (drains while sprinting, makes you slow when it is empty)
        private MelonPreferences_Entry<bool>  pShowStamina, pStamina;
        /// <summary>
        /// Where they are used, pStamSeconds and pStamRegen are floored at 1 s, pStamSpeed at 0.5
        /// m/s, pStamSlow is clamped to 0.1-1 and pStamRecover to 0-1.
        /// </summary>
        private MelonPreferences_Entry<float> pStamSeconds, pStamRegen, pStamSpeed, pStamSlow, pStamRecover;

        // Blue Focus bar (slow-mo ability: needs kills to fill)
        private MelonPreferences_Entry<bool>  pFocus, pFocusMulti;
        /// <summary>
        /// UpdateFocus clamps pFocusMin to 0.02-1 and floors pFocusSeconds at 1 s. A pFocusPassive
        /// of 0 turns passive refill off, and pFocusKillRefill is added once per counted kill.
        /// </summary>
        private MelonPreferences_Entry<float> pFocusMin, pFocusPassive, pFocusKillRefill,
                                              pFocusSeconds, pFocusRecharge, pFocusKill, pFocusScale, pFocusCooldown;

        // Money (top right; only visible while it is changing or just changed)
        private MelonPreferences_Entry<bool>  pShowMoney;
        /// <summary>
        /// pMoneySeconds is floored at 0.5 s when a change starts the display timer.
        /// </summary>
        private MelonPreferences_Entry<float> pMoneyX, pMoneyY, pMoneyWidth, pMoneySeconds;

        // Weapon icon + ammo (top right).
        private MelonPreferences_Entry<bool>  pShowWeapon;
        private MelonPreferences_Entry<float> pWeaponX, pWeaponY, pWeaponWidth;

        // GTA-style wanted stars from nearby Omni Projectors
        private GameObject wantedRoot;
        private CanvasGroup wantedGroup;
        /// <summary>
        /// Five star images, built left to right by BuildWanted.
        /// </summary>
        private readonly Image[] stars = new Image[5];
        /// <summary>
        /// spotters is rewritten by every RefreshBlips with the number of live omniprojector NPCs
        /// in mental state 3 or 4.
        /// </summary>
        private int spotters, wantedLevel;
        private bool spottedNow;
        private float searchTimer, wantedAlpha;
        private float normalT, nativeIgnoreUntil; // debounced Focus->normal detection
        private float resetCheckT;                // checks the game slow-mo reset worked
        private int resetStage;                   // 0 none, 1 restoring native, 2 forcing it
        private MelonPreferences_Entry<bool>  pShowWanted, pWantedOn;
        /// <summary>
        /// pWantedTop is a top edge, like the other canvases that are placed from their top.
        /// </summary>
        private MelonPreferences_Entry<float> pWantedCooldown, pWantedX, pWantedTop, pWantedWidth;
        private MelonPreferences_Entry<bool>  pLogHeld;
        private MelonPreferences_Entry<string> pFocusInput;
        private const float WeaponW = 300f, WeaponH = 215f;
        /// <summary>
        /// Icon fit box in weapon-canvas pixels. Icons are scaled to fit 292x135 and start 72 px
        /// below the top, under the ammo row.
        /// </summary>
        private const float IconMaxW = 292f, IconMaxH = 135f, IconTop = 72f; // icon area under the ammo row
        private GameObject weaponRoot;
        private CanvasGroup weaponGroup;
        private GlyphLabel ammoLabel;
        private Image weaponIcon;
        /// <summary>
        /// weaponAlpha fades toward 1 while weaponShow is true and toward 0 otherwise.
        /// </summary>
        private float weaponAlpha;
        /// <summary>
        /// reserveTimer counts up to 0.25 s between reserve reads. A lastReserve of -1 means
        /// unknown, so no reserve figure is drawn.
        /// </summary>
        private float reserveTimer;
        private int lastReserve = -1;
        private bool weaponShow;
        /// <summary>
        /// Signature of the last held item: "G:" or "O:" followed by the name blob. A change
        /// triggers a new icon lookup and a log line, and setting it to null forces that lookup on
        /// the next frame.
        /// </summary>
        private string lastSig;
        /// <summary>
        /// ResetGameSlowMo clears this flag. UpdateFocus then ignores the game's slow-mo until the
        /// flag is set again, which needs both real speed and the end of the one-second ignore
        /// window.
        /// </summary>
        private bool nativeArmed = true;
        // Icon name -> sprite (null = not found). Sources, in order: UserData/GTA6_HUD/Icons
        // (your own files win), then the icons embedded in the DLL (Resources/Weapons/).
        private readonly Dictionary<string, Sprite> icons = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each embedded resource name to itself under a case-insensitive key, so
        /// "Weapons/akm.png" finds "Weapons/AKM.png". It is filled in BuildWeapon.
        /// </summary>
        private readonly Dictionary<string, string> embeddedNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Always-on-top: HUD drawn with a material that ignores the depth buffer, so nothing
        // in the world can be drawn on top of it. Uses the built-in UI shader. If the shader
        // can't be loaded, falls back to the normal depth-tested draw.
        private Material uiMat;

        // icon mapping in user data
        private string userDir;
        /// <summary>
        /// The first keyword contained in the name blob wins, and these entries are checked before
        /// the built-in maps.
        /// </summary>
        private readonly List<(string kw, string icon)> userMap = new List<(string, string)>(); // icon mapping (user file)

        /// <summary>
        /// Accumulators in unscaled time: fastTimer paces the 10 Hz health poll and slowTimer the 4
        /// Hz money poll.
        /// </summary>
        private float fastTimer, slowTimer;
        /// <summary>
        /// built and buildFailed gate OnUpdate, and buildFailed stops all later building. visible
        /// gates placement in OnLateUpdate.
        /// </summary>
        private bool built, buildFailed, visible;

        // head-locked mode (default)
        private GameObject barsRoot, radarRoot;
        private GameObject moneyRoot;
        private bool yawInit;
        /// <summary>
        /// Smoothed head yaw in degrees for lazy follow. When yawInit is false, the next frame
        /// snaps to the current yaw instead of sweeping over from an old value.
        /// </summary>
        private float smoothYaw;

        // ---- health ------------------------------------------------------------
        private Bar healthBar;
        private Image healthTick; // thin trail marker where the bar was right before a hit
        private float trailHold;  // seconds to hold the trail still after a hit
        private GameObject healthGroup, staminaGroup, focusGroup;
        /// <summary>
        /// healthFrac is current over max health (0-1) from the last poll. lastHealth is the
        /// previous frame's value and is used to detect drops.
        /// </summary>
        private float healthFrac = 1f;
        private float healthTrail = 1f; // where the bar was right before a hit, falls
        private float lastHealth = 1f;

        // ---- money ---------------------------------------------------------------
        private GlyphLabel moneyLabel, deltaLabel;
        private CanvasGroup moneyGroup;
        /// <summary>
        /// Cached LabFusion method found by reflection. Null means it has not been found yet;
        /// nextBitsSearch limits the search to once every ten seconds.
        /// </summary>
        private MethodInfo bitsMethod;
        private float nextBitsSearch;
        private float moneyTimer, moneyAlpha;
        /// <summary>
        /// lastBits is the last balance read. moneyDelta is the sum of changes shown while the
        /// display timer runs. shownBits is the value the label was last drawn with, and -1 forces
        /// a redraw.
        /// </summary>
        private int lastBits, moneyDelta;
        /// <summary>
        /// Stays false until the first read, which only sets the baseline so that the starting
        /// balance is not shown as a change.
        /// </summary>
        private bool haveBits;
        private int shownBits = -1;

        // ---- radar -------------------------------------------------------------
        private RawImage radarMap;
        private Image radarMarker, northBadge;
        private Camera radarCam;
        private RenderTexture radarRT;
        /// <summary>
        /// Once radarFailed is set, by a build or a runtime error, radar updates stop for good.
        /// </summary>
        private bool radarBuilt, radarFailed;
        private bool radarArmed; // camera enabled for one frame to render the map
        /// <summary>
        /// Set after the first map render of a build. Until then the map image stays hidden and no
        /// shifting is done.
        /// </summary>
        private bool haveRender;
        private float radarTimer, scanTimer, blipTimer;
        /// <summary>
        /// renderPos, renderYaw and renderRange record the head pose and range of the last render.
        /// Later frames use them to shift, turn and scale that image instead of rendering again.
        /// </summary>
        private Vector3 renderPos;
        private float renderYaw, renderRange;
        /// <summary>
        /// Fixed pool of 40 blip images, created in BuildRadar and reused on every refresh.
        /// </summary>
        private readonly List<Image> blipPool = new List<Image>();
        private readonly List<Blip> enemyBlips = new List<Blip>();
        private readonly List<Blip> playerBlips = new List<Blip>();
        /// <summary>
        /// ScanBlips rebuilds npcCache and playerCache at 2 Hz. RefreshBlips rebuilds enemyBlips
        /// and playerBlips as position snapshots taken from those caches.
        /// </summary>
        private readonly List<Npc> npcCache = new List<Npc>();
        private readonly List<FusionPlayer> playerCache = new List<FusionPlayer>();
        /// <summary>
        /// Previous counts, kept so the tracking message is logged only when a count changes.
        /// </summary>
        private int lastNpcCount = -1, lastPlayerCount = -1;
        /// <summary>
        /// Kill count written by RefreshBlips and consumed, then zeroed, by UpdateFocus.
        /// </summary>
        private int pendingKills;

        // ---- focus (slow-mo ability) -------------------------------------------
        // Slow-mo ability for Fusion and singleplayer.
        private Bar focusBar;
        private float charge;                  // 0..1 meter
        private bool cooling;                  // locked out until the lockout elapses
        /// <summary>
        /// coolT counts up while cooling, until it reaches the lockout seconds.
        /// </summary>
        private float coolT;
        private float focusFlash;               // seconds of the red "blocked" flash
        private bool flashBlocked;              // true = ordinary Fusion lobby block, false = too few kills
        /// <summary>
        /// -1 makes UpdateFocus place the marker on its first run after a build. After that the
        /// marker moves only when the threshold changes.
        /// </summary>
        private float tickShownAt = -1f;        // where the Focus needed-marker currently is
        /// <summary>
        /// nativeSetting is the game's slow-mo setting saved before Focus forces it on. nativeSaved
        /// says the saved value is still waiting to be restored.
        /// </summary>
        private bool nativeSaved;       // restored on scene change / mod off
        private bool nativeSetting;
        private Image focusTick;        // thin marker at pFocusMin on the meter
        /// <summary>
        /// slowActive is true while a Focus session runs and the meter drains.
        /// </summary>
        private bool slowActive, slowVerified;
        private bool heldPrev, prevSlowEnabled;
        /// <summary>
        /// Makes the Fusion-lobby block message log only once.
        /// </summary>
        private bool warnedMulti;

        private enum SlowMode { None, Game, Manual }
        private SlowMode slowMode = SlowMode.None;
        /// <summary>
        /// Unscaled time at which the current session started. The return-to-normal check cannot
        /// end a session during its first 0.6 s.
        /// </summary>
        private float slowStart;
        private float baseFixed; // fixedDeltaTime restored when the game's slow-mo has to be forced off

        // ---- stamina (sprint timer: empty = you are slow until it refills) -----
        private Bar staminaBar;
        /// <summary>
        /// stamina runs from 0 to 1. stamSpeed is the filtered horizontal head speed in m/s.
        /// </summary>
        private float stamina = 1f, stamSpeed;
        /// <summary>
        /// Rig velocity limits saved when the exhaustion cap is first applied and written back when
        /// it is lifted.
        /// </summary>
        private float baseMaxVel, baseCurMaxVel;
        /// <summary>
        /// exhausted keeps the cap on until the bar recovers. stamHavePos says stamLastPos holds a
        /// usable previous head position. capApplied says the saved limits are current and the rig
        /// is capped.
        /// </summary>
        private bool exhausted, stamHavePos, capApplied;
        private Vector3 stamLastPos;

        // ---- lifecycle ---------------------------------------------------------

        public override void OnInitializeMelon()
        {
            // Creates the category and registers every entry before BuildMenu reads them. Each
            // entry takes its saved value from MelonPreferences.cfg if one exists, and otherwise
            // the default given here.
            cat = MelonPreferences.CreateCategory("GTA6_HUD");
            pEnabled             = cat.CreateEntry("Enabled", true, "Enabled", "Master switch. Off = the whole HUD (and Focus slow-mo) is off.");
            pShowRadar            = cat.CreateEntry("ShowRadar", true, "Show the radar (minimap)", "Off also switches off the map camera, so it costs nothing.");
            pShowHealth           = cat.CreateEntry("ShowHealthBar", true, "Show the health bar");
            pShowFocus            = cat.CreateEntry("ShowFocusBar", true, "Show the Focus bar", "Hides only the bar; FocusEnabled controls the slow-mo ability itself.");
            pShowStamina          = cat.CreateEntry("ShowStaminaBar", true, "Show the stamina bar");
            pShowMoney            = cat.CreateEntry("ShowMoney", true, "Show money");
            pShowWanted           = cat.CreateEntry("ShowWantedStars", true, "Show the wanted stars");
            pWantedOn             = cat.CreateEntry("WantedEnabled", true, "Wanted level from Omni Projectors");
            pWantedCooldown       = cat.CreateEntry("WantedCooldownSeconds", 15f, "Seconds out of sight before the wanted level clears");
            pWantedX              = cat.CreateEntry("WantedRight", 0.30f, "Wanted stars: offset right (m)");
            pWantedTop            = cat.CreateEntry("WantedTopUp", 0.008f, "Wanted stars: height of their top edge (m)");
            pWantedWidth          = cat.CreateEntry("WantedWidthMeters", 0.15f, "Wanted stars: width (m)");
            pOverlay              = cat.CreateEntry("RadarOverlayOpacity", 0.50f, "Radar: dark overlay opacity over the map (0-1)", "0 = none, 0.5 = 50%.");
            pRadarOutline         = cat.CreateEntry("RadarOutline", true, "Radar: thin white outline");
            pRadarLogo            = cat.CreateEntry("RadarLogo", true, "Radar: show the logo in the top-left corner");
            pGloss                = cat.CreateEntry("RadarGlassEdge", 1.0f, "Radar: glass edge strength", "A glass bevel around the rim of the radar. 0 = off, 1 = default.");
            pShowWeapon           = cat.CreateEntry("ShowWeaponAndAmmo", true, "Show weapon icon + ammo");
            pHeadLocked           = cat.CreateEntry("HeadLocked", true, "Head locked", "true = HUD follows your full head orientation. false = it lazily follows left/right turns only.");
            pFollowSpeed          = cat.CreateEntry("FollowSpeed", 4.0f, "Smooth-follow speed");
            pFwd                 = cat.CreateEntry("DistanceForward", 0.8f, "Distance in front of your head (m)");
            pAlwaysOnTop          = cat.CreateEntry("AlwaysOnTop", true, "Draw over world geometry");

            pRadarX               = cat.CreateEntry("RadarRight", -0.30f, "Radar: offset right (m)");
            pRadarY               = cat.CreateEntry("RadarHeight", -0.32f, "Radar: height of its centre (m, negative = below straight ahead)");
            pRadarWidth           = cat.CreateEntry("RadarWidthMeters", 0.17f, "Radar: width (m)");

            pBarsX                = cat.CreateEntry("FocusBarsRight", -0.31f, "Health + Focus bars: offset right (m)");
            pBarsY                = cat.CreateEntry("BarsTopUp", 0.18f, "Health / Stamina / Focus bars: height of their top edge (m)");
            pBarsWidth            = cat.CreateEntry("FocusBarsWidthMeters", 0.20f, "Health + Focus bars: width (m)");

            pMoneyX               = cat.CreateEntry("MoneyRight", 0.30f, "Money: offset right (m)");
            pMoneyY               = cat.CreateEntry("MoneyTopUp", 0.068f, "Money: height of its top edge (m)");
            pMoneyWidth           = cat.CreateEntry("MoneyWidthMeters", 0.15f, "Money: width (m)");
            pMoneySeconds         = cat.CreateEntry("MoneyShowSeconds", 4.0f, "Money: seconds shown after it changes");

            pWeaponX              = cat.CreateEntry("WeaponRight", 0.30f, "Weapon icon + ammo: offset right (m)");
            pWeaponY              = cat.CreateEntry("WeaponTopUp", 0.18f, "Weapon icon + ammo: height of its top edge (m)", "0.18 = level with the top of the health bar, so the ammo row sits on the same line as the health bar.");
            pWeaponWidth          = cat.CreateEntry("WeaponWidthMeters", 0.15f, "Weapon icon + ammo: width (m)");
            pLogHeld              = cat.CreateEntry("LogHeldObjects", true, "Log held object names", "Logs what you hold and which icon was picked. Use it to fix icon mappings, then turn it off.");

            pRadarCam             = cat.CreateEntry("RadarMapCamera", true, "Radar: render the map", "true = top-down map from a small low-rate camera. false = dark backdrop with blips only (cheapest).");
            pRadarRot             = cat.CreateEntry("RadarRotates", true, "Radar rotates with your head (false = north-up)");
            pRadarBlips           = cat.CreateEntry("RadarBlips", true, "Radar: show enemy / player blips");
            pRadarNorth           = cat.CreateEntry("RadarNorthBadge", true, "Radar: show the N badge on the edge");
            pRange                = cat.CreateEntry("RadarRangeMeters", 20f, "Radar: metres from the centre to the top/bottom edge");
            pMapHz                = cat.CreateEntry("RadarRefreshHz", 8f, "Map refresh rate (Hz)", "Lower = cheaper on Quest.");
            pBlipHz               = cat.CreateEntry("RadarBlipRefreshHz", 15f, "Blip position refresh rate (Hz)");
            pMapRes               = cat.CreateEntry("RadarResolution", 224, "Map texture size (px)");
            pCamH                 = cat.CreateEntry("RadarCameraHeight", 1.5f, "Map camera height above head (m)", "Keep below ceilings.");
            pDim                  = cat.CreateEntry("RadarDim", 0.85f, "Radar: map brightness (1 = unchanged)");

            pFocus                = cat.CreateEntry("FocusEnabled", true, "Focus (slow-mo) enabled");
            pStamina              = cat.CreateEntry("StaminaEnabled", true, "Stamina: sprinting drains it, and when it is empty you are slowed", "Off = the bar stays full and nothing slows you down.");
            pStamSeconds          = cat.CreateEntry("StaminaSprintSeconds", 14f, "Seconds of sprinting from a full bar");
            pStamRegen            = cat.CreateEntry("StaminaRegenSeconds", 8f, "Seconds to refill from empty while not sprinting");
            pStamSpeed            = cat.CreateEntry("StaminaSprintSpeed", 3.0f, "Horizontal speed (m/s) that counts as sprinting", "Measured from your head. Lower it if jogging doesn't drain the bar, raise it if walking does.");
            pStamSlow             = cat.CreateEntry("StaminaExhaustedSpeedFactor", 0.5f, "Your top speed while exhausted (x normal)");
            pStamRecover          = cat.CreateEntry("StaminaRecoverFraction", 0.25f, "Bar level you must recover before the slowdown ends (0-1)");
            pFocusMin             = cat.CreateEntry("FocusMinToActivate", 0.4f, "Focus meter needed to activate it (0-1)");
            pFocusPassive         = cat.CreateEntry("FocusPassiveRechargeSeconds", 0.0f, "Seconds for Focus to refill by itself (0 = only kills fill it)");
            pFocusKillRefill      = cat.CreateEntry("FocusKillRefill", 0.2f, "Focus meter gained per NPC death (0-1)");
            pFocusCooldown        = cat.CreateEntry("FocusLockoutSeconds", 0.0f, "Extra lockout after Focus runs dry (s, 0 = none)", "0 = after it runs dry you simply need the meter back at FocusMinToActivate before you can use it again.");
            pFocusSeconds         = cat.CreateEntry("FocusSeconds", 15.0f, "Seconds of Focus from a full meter");
            pFocusMulti           = cat.CreateEntry("FocusInFusionLobbies", true, "Allow Focus while other Fusion players are present");

            // User folder for weapon_map.txt and custom icons. LoadUserMap creates it later,
            // during the build.
            userDir = Path.Combine(MelonEnvironment.UserDataDirectory, "GTA6_HUD");
            LoggerInstance.Msg("GTA 6 HUD loaded.");

            // A leftover GTA_SA_HUD renders its own HUD on top of this one - a common reason
            // the new bars "don't show" when in fact two HUDs are drawn over each other.
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "GTA_SA_HUD")
                {
                    LoggerInstance.Warning("The old GTA_SA_HUD.dll is also installed and will draw its own HUD on top of this one. Delete it from your Mods folder.");
                }
            }
            // The menu is built last because its elements take the entry values created above as
            // their starting state.
            BuildMenu();
        }

        // A new scene brings a new rig: restart the head smoothing and stamina tracking,
        // and end Focus.
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            yawInit = false; // VR calibrates late; restart the smoothing
            capApplied = false;      // maxVelocity belongs to the new scene's rig
            stamHavePos = false;
            // Ending Focus resets the game's time scale through ResetGameSlowMo, so a slowed
            // session cannot carry over into the new scene.
            if (slowActive) EndFocus();
        }

        public override void OnUpdate()
        {
            // When the master switch is off or the build failed, every frame hides everything,
            // ends Focus, lifts the speed cap and hands slow-mo back to the game. Each of these
            // steps returns early when there is nothing to undo.
            if (buildFailed || !pEnabled.Value)
            {
                ApplyVisibility(false);
                if (slowActive) EndFocus();   // without this a rebuild-tick leaves it running
                ApplyCap(false);
                RestoreNativeSlowMo();
                return;
            }

            try
            {
                Transform head = GetHead();
                // rigOk needs both a head transform and a RigManager. A head alone is not enough,
                // because GetHead can fall back to Camera.main.
                bool rigOk = head != null && BoneLib.Player.RigManager != null;

                // Rebuild if the game tore our canvases down (scene transition).
                if (built && barsRoot == null) { built = false; visible = false; radarBuilt = false; }

                // Building waits for a rig and is retried every frame until one exists.
                if (!built)
                {
                    if (!rigOk) return;
                    BuildAll();
                    if (!built) return; // build failed - buildFailed set inside
                }

                // Runs every frame so that preference toggles show or hide parts at once.
                ApplyVisibility(rigOk);
                // Without a rig the cap flag is dropped rather than restored, because the rig that
                // held the capped values is gone.
                if (!rigOk) { if (slowActive) EndFocus(); capApplied = false; return; }

                // Unscaled time keeps polling, fades and meters at real-time speed while Focus
                // slows the game.
                float dt = Time.unscaledDeltaTime;
                fastTimer += dt;
                slowTimer += dt;

                // Health is polled at 10 Hz but animated every frame, so the bar and trail move
                // smoothly between reads.
                if (pShowHealth.Value)
                {
                    if (fastTimer >= 0.1f) { fastTimer = 0f; ReadHealth(); }
                    AnimateHealth(dt);
                }
                else
                {
                    fastTimer = 0.1f; // don't do a burst of poll work when re-enabled
                }

                // Money is polled at 4 Hz. ReadBits itself searches for LabFusion only once every
                // ten seconds.
                if (pShowMoney.Value)
                {
                    if (slowTimer >= 0.25f) { slowTimer = 0f; UpdateMoney(); }
                    AnimateMoney(dt);
                }
                else
                {
                    // Forget where the counter was, so toggling it back on doesn't
                    // fake a change and flash a "0".
                    haveBits = false; shownBits = -1; moneyTimer = 0f; moneyDelta = 0; moneyAlpha = 0f;
                    if (moneyGroup != null) moneyGroup.alpha = 0f;
                }

                // The held item is tracked every frame while it is shown. When hidden, the
                // signature is cleared so the icon is looked up again once the display is turned
                // back on.
                if (pShowWeapon.Value) UpdateWeapon(dt);
                else
                {
                    lastSig = null; weaponAlpha = 0f; weaponShow = false;
                    if (weaponGroup != null) weaponGroup.alpha = 0f;
                }

                // Stamina bar + sprint slowdown
                try { UpdateStamina(dt, head); } catch (Exception ex) { LogOnce("stamina", ex); }

                // Stamina, Focus and wanted each have their own try block, so a failure in one
                // still lets the others and the radar run. LogOnce keeps a repeating error from
                // flooding the log.
                try { UpdateFocus(dt); } catch (Exception ex) { LogOnce("focus-stage", ex); }

                try { UpdateWanted(dt); } catch (Exception ex) { LogOnce("wanted", ex); }

                bool radOn = radarBuilt && !radarFailed && pShowRadar.Value;
                // NPCs are tracked even without the radar, because RefreshBlips is where kills for
                // the Focus meter and spotters for the wanted stars are counted. UpdateFocus has
                // already run this frame, so kills found here are credited on the next frame.
                bool needNpcs = (radOn && pRadarBlips.Value) || pFocus.Value || pWantedOn.Value;
                if (needNpcs)
                {
                    TrackNpcs(dt);
                }
                if (radOn)
                {
                    // Any radar exception switches the radar off for good: it is hidden and its
                    // camera stopped, and radarFailed is never cleared.
                    try { UpdateRadar(head, dt); }
                    catch (Exception ex)
                    {
                        radarFailed = true; // never retry every frame
                        if (radarCam != null) radarCam.enabled = false;
                        if (radarRoot != null) radarRoot.SetActive(false);
                        LoggerInstance.Error("Radar disabled after error: " + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogOnce("update", ex);
            }
        }

        public override void OnLateUpdate()
        {
            // Placement runs in LateUpdate, after all Update work of the frame. It is skipped
            // until the HUD is built and while it is hidden.
            if (!built || !visible) return;
            try { FollowHead(); }
            catch (Exception ex) { LogOnce("follow", ex); }
        }

        // ---- BoneMenu ----------------------------------------------------------
        // The common settings, changeable in game. Values are applied right away and
        // written to MelonPreferences.cfg, so they survive restarts.

        private void SetPref(MelonPreferences_Entry<bool> e, bool v)
        {
            // Applies the value at once, then saves the whole preferences file. A failed save is
            // ignored, so the setting still holds for this session.
            e.Value = v;
            try { MelonPreferences.Save(); } catch { }
        }

        /// <summary>
        /// Float version of the same apply-then-save step.
        /// </summary>
        private void SetPref(MelonPreferences_Entry<float> e, float v)
        {
            e.Value = v;
            try { MelonPreferences.Save(); } catch { }
        }

        private void BuildMenu()
        {
            try
            {
                // The returned bool elements are kept so that "Turn everything on" can update
                // their displayed state as well. SetPref changes only the preference, not the menu
                // element.
                Page root = Page.Root.CreatePage("GTA 6 HUD", Pink, 0, true);

                // HUD master toggle + quick toggles, on the landing page
                var master  = root.CreateBool("HUD enabled", Color.white, pEnabled.Value, v => SetPref(pEnabled, v));
                var radar   = root.CreateBool("Radar (minimap)", Color.white, pShowRadar.Value, v => SetPref(pShowRadar, v));
                var blips   = root.CreateBool("  Radar: enemy/player blips", Color.white, pRadarBlips.Value, v => SetPref(pRadarBlips, v));
                var north   = root.CreateBool("  Radar: N badge", Color.white, pRadarNorth.Value, v => SetPref(pRadarNorth, v));
                var rot     = root.CreateBool("  Radar: rotates with head", Color.white, pRadarRot.Value, v => SetPref(pRadarRot, v));
                var health  = root.CreateBool("Health bar", Color.white, pShowHealth.Value, v => SetPref(pShowHealth, v));
                var stamBar = root.CreateBool("Stamina bar", Color.white, pShowStamina.Value, v => SetPref(pShowStamina, v));
                var stamAbility = root.CreateBool("Stamina (sprint limit)", Color.white, pStamina.Value, v => SetPref(pStamina, v));
                var focusBarEl = root.CreateBool("Focus bar", Color.white, pShowFocus.Value, v => SetPref(pShowFocus, v));
                var ability = root.CreateBool("Focus slow-mo ability", Color.white, pFocus.Value, v => SetPref(pFocus, v));
                var money = root.CreateBool("Money", Color.white, pShowMoney.Value, v => SetPref(pShowMoney, v));
                var weapon = root.CreateBool("Weapon icon + ammo", Color.white, pShowWeapon.Value, v => SetPref(pShowWeapon, v));
                var wantedStars = root.CreateBool("Wanted stars", Color.white, pShowWanted.Value, v => SetPref(pShowWanted, v));
                var wantedLogic = root.CreateBool("Wanted level from Omni Projectors", Color.white, pWantedOn.Value, v => SetPref(pWantedOn, v));

                // Test action that fills the meter and ends any lockout, without starting or
                // ending a session.
                root.CreateFunction("Fill Focus (test)", Purple, () =>
                {
                    charge = 1f; cooling = false;
                    LoggerInstance.Msg("Focus filled for testing.");
                });

                // Each line sets the preference and then the matching element's Value, so the menu
                // shows the new state.
                root.CreateFunction("Turn everything on", Color.green, () =>
                {
                    SetPref(pEnabled, true);       master.Value = true;
                    SetPref(pShowRadar, true);     radar.Value = true;
                    SetPref(pRadarBlips, true);    blips.Value = true;
                    SetPref(pRadarNorth, true);    north.Value = true;
                    SetPref(pRadarRot, true);      rot.Value = true;
                    SetPref(pShowHealth, true);    health.Value = true;
                    SetPref(pShowStamina, true);   stamBar.Value = true;
                    SetPref(pStamina, true);       stamAbility.Value = true;
                    SetPref(pShowFocus, true);     focusBarEl.Value = true;
                    SetPref(pFocus, true);         ability.Value = true;
                    SetPref(pShowMoney, true);     money.Value = true;
                    SetPref(pShowWeapon, true);    weapon.Value = true;
                    SetPref(pShowWanted, true);    wantedStars.Value = true;
                    SetPref(pWantedOn, true);      wantedLogic.Value = true;
                });

                // Position / size sliders (metres) + the rest
                Page pos = root.CreatePage("Adjust HUD", Color.white, 0, true);
                // Each slider takes a start value, step, minimum and maximum; for example, radar
                // range moves from 8 to 60 m in 1 m steps. Callbacks apply at once, and FollowHead
                // reads the new offsets on the next frame.
                pos.CreateFloat("Radar: left / right", Color.white, pRadarX.Value, 0.01f, -0.70f, 0.2f, v => SetPref(pRadarX, v));
                pos.CreateFloat("Radar: down / up", Color.white, pRadarY.Value, 0.01f, -0.60f, 0.3f, v => SetPref(pRadarY, v));
                pos.CreateFloat("Radar: size", Color.white, pRadarWidth.Value, 0.01f, 0.10f, 0.40f, v => SetPref(pRadarWidth, v));
                pos.CreateFloat("Radar: overlay opacity", Color.white, pOverlay.Value, 0.05f, 0f, 1f, v => SetPref(pOverlay, v));
                pos.CreateFloat("Bars: left / right", Color.white, pBarsX.Value, 0.01f, -0.70f, 0.2f, v => SetPref(pBarsX, v));
                pos.CreateFloat("Bars: down / up", Color.white, pBarsY.Value, 0.01f, -0.20f, 0.50f, v => SetPref(pBarsY, v));
                pos.CreateFloat("Bars: size", Color.white, pBarsWidth.Value, 0.01f, 0.08f, 0.40f, v => SetPref(pBarsWidth, v));
                pos.CreateFloat("Money: left / right", Color.white, pMoneyX.Value, 0.01f, -0.20f, 0.70f, v => SetPref(pMoneyX, v));
                pos.CreateFloat("Money: down / up", Color.white, pMoneyY.Value, 0.01f, -0.30f, 0.50f, v => SetPref(pMoneyY, v));
                pos.CreateFloat("Money: size", Color.white, pMoneyWidth.Value, 0.01f, 0.08f, 0.30f, v => SetPref(pMoneyWidth, v));
                pos.CreateFloat("Weapon + ammo: left / right", Color.white, pWeaponX.Value, 0.01f, -0.20f, 0.70f, v => SetPref(pWeaponX, v));
                pos.CreateFloat("Weapon + ammo: down / up", Color.white, pWeaponY.Value, 0.01f, -0.30f, 0.50f, v => SetPref(pWeaponY, v));
                pos.CreateFloat("Weapon + ammo: size", Color.white, pWeaponWidth.Value, 0.01f, 0.08f, 0.30f, v => SetPref(pWeaponWidth, v));
                pos.CreateFloat("Wanted stars: left / right", Color.white, pWantedX.Value, 0.01f, -0.20f, 0.70f, v => SetPref(pWantedX, v));
                pos.CreateFloat("Wanted stars: down / up", Color.white, pWantedTop.Value, 0.01f, -0.30f, 0.50f, v => SetPref(pWantedTop, v));
                pos.CreateFloat("Wanted stars: size", Color.white, pWantedWidth.Value, 0.01f, 0.08f, 0.30f, v => SetPref(pWantedWidth, v));
                pos.CreateFloat("Distance from face", Color.white, pFwd.Value, 0.05f, 0.3f, 1.5f, v => SetPref(pFwd, v));
                pos.CreateFloat("Radar range (m)", Color.white, pRange.Value, 1f, 8f, 60f, v => SetPref(pRange, v));
                pos.CreateFloat("Focus needed to use (0-1)", Purple, pFocusMin.Value, 0.05f, 0.05f, 1f, v => SetPref(pFocusMin, v));
                pos.CreateFloat("Focus per kill (0-1)", Purple, pFocusKillRefill.Value, 0.05f, 0.05f, 1f, v => SetPref(pFocusKillRefill, v));
                pos.CreateFloat("Wanted clears after (s)", Color.white, pWantedCooldown.Value, 1f, 3f, 60f, v => SetPref(pWantedCooldown, v));

            }
            catch (Exception ex)
            {
                // Only the menu is lost on failure. The preferences already exist, so the config
                // file still works.
                LoggerInstance.Warning("BoneMenu page not created (the settings still work from the config file): " + ex.Message);
            }
        }

        // ---- building ----------------------------------------------------------

        private GameObject MakeCanvasRoot(string name, float w, float h)
        {
            // World-space canvas whose size is set in pixels; Place scales it to metres.
            // DontDestroyOnLoad keeps it across scene loads, so OnUpdate rebuilds only when the
            // root object itself is gone.
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            var rect = go.GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(w, h);
            rect.pivot = new Vector2(0.5f, 0.5f);
            return go;
        }

        private void BuildAll()
        {
            // Build order matters. Glyph sprites come first because BuildMoney draws "$0" while
            // building. The always-on-top material comes next because MakeImage assigns it only
            // when an image is created.
            try
            {
                // always-on-top material first, so every image below can be created with it
                LoadGlyphs();
                if (pAlwaysOnTop.Value)
                {
                    try
                    {
                        Shader sh = Shader.Find("UI/Default");
                        // A unity_GUIZTestMode of 8 is the Always depth compare, so UI drawn with
                        // this material passes the depth test everywhere. If Shader.Find returns
                        // null, uiMat stays null and images use their default material.
                        if (sh != null) { uiMat = new Material(sh); uiMat.SetInt("unity_GUIZTestMode", 8); uiMat.hideFlags = HideFlags.DontUnloadUnusedAsset; }
                    }
                    catch (Exception ex) { LoggerInstance.Warning("Always-on-top material failed: " + ex.Message); }
                }

                BuildBars();
                BuildMoney();
                BuildWanted();
                // Saved here as the physics step that CheckReset restores when the game's slow-mo
                // has to be forced off.
                baseFixed = Time.fixedDeltaTime; // restored to this when slow-mo is forced off
                BuildWeapon();
                BuildRadar();

                // Any exception in the calls above reaches the catch and sets buildFailed. Radar
                // errors are the exception, because BuildRadar catches its own.
                built = true; visible = true;
                LoggerInstance.Msg("HUD built.");
            }
            catch (Exception ex)
            {
                // buildFailed is never cleared, so from now on OnUpdate keeps the HUD hidden.
                buildFailed = true;
                LoggerInstance.Error("HUD build failed, disabling mod: " + ex);
            }
        }

        private void BuildBars()
        {
            // One canvas holds three overlapping full-size groups, so ApplyVisibility can hide
            // each bar row on its own.
            barsRoot = MakeCanvasRoot("GTA6_Bars", BarsW, BarsH);

            healthGroup = MakeGroup(barsRoot.transform, "HealthGroup", BarsW, BarsH);
            staminaGroup = MakeGroup(barsRoot.transform, "StaminaGroup", BarsW, BarsH);
            focusGroup = MakeGroup(barsRoot.transform, "FocusGroup", BarsW, BarsH);

            // Rows 64 px apart: icon on the left, bar beside it.
            Sprite heartS   = SpriteFromBytes(ReadResource("Bars/heart.png"), mips: true);
            Sprite staminaS = SpriteFromBytes(ReadResource("Bars/stamina.png"), mips: true);
            Sprite eyeS     = SpriteFromBytes(ReadResource("Bars/eye.png"), mips: true);

            MakeImage("HeartIcon",   healthGroup.transform,   0f,               0f, WantedH, WantedH, Color.white, heartS);
            // Rows start 64 px apart. Each bar sits 70 px right of the icon column and 14 px below
            // the row top, so a 28 px bar is centred on the 56 px icon; the icon size reuses
            // WantedH.
            healthBar = new Bar(this, healthGroup.transform,   "Health",  70f,  14f, 330f, 28f, 3f, Pink, BarDark);
            // The tick is 4 px wide and 22 px tall and sits 3 px inside the bar's frame (17 = 14 +
            // 3). AnimateHealth moves it along x.
            healthTick = MakeImage("HealthTick", healthGroup.transform, 70f, 17f, 4f, 22f, Color.white, null);
            healthTick.enabled = false;

            MakeImage("StaminaIcon", staminaGroup.transform, 0f,              64f, WantedH, WantedH, Color.white, staminaS);
            staminaBar = new Bar(this, staminaGroup.transform, "Stamina", 70f,  78f, 330f, 28f, 3f, BabyGreen, BarDark);

            MakeImage("EyeIcon",     focusGroup.transform,    0f,             128f, WantedH, WantedH, Color.white, eyeS);
            // The Focus bar is shorter: 264 px wide with a 258 px inner width, which is the factor
            // UpdateFocus uses to place the threshold marker.
            focusBar = new Bar(this, focusGroup.transform,     "Focus",   70f, 142f, 264f, 28f, 3f, Purple, BarDark);
            focusTick = MakeImage("FocusThreshold", focusGroup.transform, 70f, 145f, 3f, 22f, new Color(1f, 1f, 1f, 0.85f), null);
            tickShownAt = -1f; // UpdateFocus places the new marker

            // Starting fills: full health, plus the current stamina and Focus values. Those are
            // fields, so they survive a rebuild.
            healthBar.Set(1f);
            staminaBar.Set(stamina);
            focusBar.Set(charge);
}

        private void BuildMoney()
        {
            moneyRoot = MakeCanvasRoot("GTA6_Money", MoneyW, MoneyH);
            // The CanvasGroup fades the whole money block. It starts invisible, and AnimateMoney
            // raises it only after a change.
            moneyGroup = moneyRoot.AddComponent<CanvasGroup>();
            moneyGroup.interactable = false;
            moneyGroup.blocksRaycasts = false;
            moneyGroup.alpha = 0f;

            // Built once; only the strings below ever change.
            moneyLabel = new GlyphLabel(this, moneyRoot.transform, "Money", 66f, GlyphLabel.Align.Right, 296f, 0f, Color.white);
            // Both labels are right-aligned at x 296. The 66 px balance row is on top, and the 38
            // px change row starts 70 px down, inside the 110 px canvas.
            deltaLabel = new GlyphLabel(this, moneyRoot.transform, "Delta", 38f, GlyphLabel.Align.Right, 296f, 70f, MoneyGreen);
            moneyLabel.SetText("$0");
            shownBits = -1; // a rebuild redraws the balance on the next read
        }

        private void BuildRadar()
        {
            try
            {
                // Embedded art (Resources/Radar/*.png); the mask clips the map to the radar shape.

                Sprite maskSprite    = SpriteFromBytes(ReadResource("Radar/mask.png"), mips: true);
                // A missing resource makes ReadResource throw. The catch at the end of this method
                // then disables only the radar.
                Sprite logoSprite    = SpriteFromBytes(ReadResource("Radar/logo.png"), mips: true);
                Sprite outlineSprite = SpriteFromBytes(ReadResource("Radar/outline.png"), mips: true);
                Sprite markerSprite  = SpriteFromBytes(ReadResource("Radar/marker.png"), mips: true);
                Sprite northSprite   = SpriteFromBytes(ReadResource("Radar/north.png"), mips: true);
                Sprite blipSprite    = SpriteFromBytes(ReadResource("Radar/blip.png"), mips: true);

                radarRoot = MakeCanvasRoot("GTA6_Radar", RadarW, RadarH);
                // Children of this mask (map, backdrop, overlay, blips) are clipped to the shape
                // of the mask sprite. showMaskGraphic false keeps the mask image itself from being
                // drawn.
                var radarMask = MakeImage("RadarMask", radarRoot.transform, 0, 0, RadarW, RadarH, Color.white, maskSprite);
                radarMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;

                // The map is square (bigger than the 280x200 display) and gets rotated
                // to match head yaw; blips are plain UI images on top of it.
                if (pRadarCam.Value)
                {
                    BuildMapCamera();
                    // 200*sqrt(2.96) = diagonal of the 280x200 display rect; 1.04 overscan hides the
                    // square's corners while rotating (so it never shows a hard edge).
                    float dim = RadarH * Mathf.Sqrt(2.96f) * Overscan;
                    var mapGo = new GameObject("RadarMap");
                    mapGo.transform.SetParent(radarMask.transform, false);
                    var mapRt = mapGo.AddComponent<RectTransform>();
                    mapRt.anchorMin = mapRt.anchorMax = mapRt.pivot = new Vector2(0.5f, 0.5f);
                    mapRt.anchoredPosition = Vector2.zero;
                    mapRt.sizeDelta = new Vector2(dim, dim);
                    radarMap = mapGo.AddComponent<RawImage>();
                    radarMap.texture = radarRT;
                    radarMap.raycastTarget = false;

                    // Dim via tint.
                    float dimV = Mathf.Clamp01(pDim.Value);
                    // The tint scales the map's colours, with blue raised by 3% and capped at 1.
                    // For example, 0.85 gives (0.85, 0.85, 0.8755).
                    radarMap.color = new Color(dimV, dimV, Mathf.Min(1f, dimV * 1.03f), 1f);
                    if (uiMat != null) radarMap.material = uiMat;
                    // Hidden until UpdateRadar records the first render, so an empty texture is
                    // never shown.
                    radarMap.enabled = false; // shown once the first render lands
                    haveRender = false;
                }
                else
                {
                    // Without the map camera, a flat dark rectangle fills the mask instead, and no
                    // RenderTexture or camera is created.
                    MakeCenterImage("RadarBackdrop", radarMask.transform, RadarW, RadarH, new Color(0.16f, 0.18f, 0.20f, 1f), null);
                }

                // Dark overlay over the map: dims via alpha
                float overA = Mathf.Clamp01(pOverlay.Value);
                // Below 1% no overlay image is made at all. The opacity is read only here, so a
                // change needs a rebuild.
                if (overA > 0.01f)
                {
                    MakeCenterImage("RadarOverlay", radarMask.transform, RadarW, RadarH, new Color(0.10f, 0.10f, 0.12f, overA), null);
                }

                // Blip pool; each used blip per frame is positioned + coloured, the rest hidden.
                // A rebuild starts a new pool, as the old images went with the old radar.
                blipPool.Clear();
                for (int i = 0; i < 40; i++)
                {
                    // Created hidden. PlaceBlips activates as many images as there are blips and
                    // stops drawing when the pool runs out.
                    Image b = MakeCenterImage("Blip" + i, radarMask.transform, 14f, 14f, Color.white, blipSprite);
                    b.gameObject.SetActive(false);
                    blipPool.Add(b);
                }

                // Thin white outline around the display.
                if (pRadarOutline.Value)
                    MakeCenterImage("RadarOutline", radarRoot.transform, RadarW, RadarH, new Color(1f, 1f, 1f, 0.92f), outlineSprite);
                // The logo keeps its sprite's aspect at 30 px wide, and (-115, 76) from the centre
                // puts it near the top-left of the 280x200 display. Like the outline, badge and
                // marker, it hangs off radarRoot, outside the mask, so it is not clipped.
                if (pRadarLogo.Value)
                {
                    float logoW = 30f, logoH = logoW * logoSprite.rect.height / logoSprite.rect.width;
                    var logo = MakeCenterImage("RadarLogo", radarRoot.transform, logoW, logoH, new Color(1f, 1f, 1f, 0.95f), logoSprite);
                    logo.rectTransform.anchoredPosition = new Vector2(-115f, 76f);
                }

                // North badge sits on the edge in the direction of north; repositioned every frame.
                northBadge = MakeCenterImage("NorthBadge", radarRoot.transform, 15f, 15f, Color.white, northSprite);
                // Only the starting state. UpdateRadar shows or hides the badge every frame from
                // the same preference.
                northBadge.gameObject.SetActive(pRadarNorth.Value);

                // Player marker - fixed at the centre, baked artwork (always white at runtime).
                radarMarker = MakeCenterImage("PlayerMarker", radarRoot.transform, 26f, 26f, Color.white, markerSprite);

                // Set only when every step succeeded. OnUpdate skips all radar work until it is
                // true.
                radarBuilt = true;
                LoggerInstance.Msg("Radar built (" + (pRadarCam.Value ? "map camera" : "blips only") + ").");
            }
            catch (Exception ex)
            {
                radarFailed = true;
                LoggerInstance.Error("Radar build failed, radar disabled (rest of the HUD unaffected): " + ex);
            }
        }

        // Low-rate top-down camera rendering into the map texture. Orthographic, no HDR/MSAA,
        // a few layers masked off.
        private void BuildMapCamera()
        {
            // The texture is square, matching the square map image, and has a 16-bit depth buffer.
            int res = Mathf.Clamp(pMapRes.Value, 64, 512);
            // A rebuild replaces the camera and texture of the last build, which scene loads keep.
            if (radarCam != null) UnityEngine.Object.Destroy(radarCam.gameObject);
            if (radarRT != null) UnityEngine.Object.Destroy(radarRT);
            radarRT = new RenderTexture(res, res, 16, RenderTextureFormat.ARGB32);
            radarRT.antiAliasing = 1;
            radarRT.filterMode = FilterMode.Bilinear;
            radarRT.hideFlags = HideFlags.DontUnloadUnusedAsset;
            radarRT.Create();

            var camGo = new GameObject("GTA6_RadarCam");
            UnityEngine.Object.DontDestroyOnLoad(camGo);
            radarCam = camGo.AddComponent<Camera>();
            radarCam.orthographic = true;
            // Orthographic top-down view that clips from 0.3 to 60 m in front of the camera, which
            // sits pCamH above the head.
            radarCam.nearClipPlane = 0.3f;
            radarCam.farClipPlane = 60f;
            radarCam.clearFlags = CameraClearFlags.SolidColor;
            radarCam.backgroundColor = new Color(0.10f, 0.12f, 0.14f, 1f);
            radarCam.allowHDR = false;
            radarCam.allowMSAA = false;
            radarCam.useOcclusionCulling = false;
            radarCam.stereoTargetEye = StereoTargetEyeMask.None; // mono camera, no stereo rendering
            // A negative depth orders this camera before cameras with a higher depth.
            radarCam.depth = -20f;
            int hidden = (1 << 1) | (1 << 5) | (1 << 8); // TransparentFX, UI, layer 8
            radarCam.cullingMask = ~hidden;
            radarCam.targetTexture = radarRT;
            radarCam.enabled = false; // enabled only for a frame when we re-render

            TrimUrpCamera(radarCam);
        }

        // Turn off URP's shadow/post/depth/colour-texture passes for the radar camera when
        // they are reachable. Best effort only - the camera works without it, just with a
        // higher per-frame cost.
        private void TrimUrpCamera(Camera cam)
        {
            // Reflection keeps this mod free of a compile-time URP reference. If the assembly or
            // the extension method is absent, nothing is changed.
            try
            {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != "Unity.RenderPipelines.Universal.Runtime") continue;
                    Type t = a.GetType("UnityEngine.Rendering.Universal.CameraExtensions");
                    MethodInfo gd = t?.GetMethod("GetUniversalAdditionalCameraData", BindingFlags.Public | BindingFlags.Static);
                    object data = gd?.Invoke(null, new object[] { cam });
                    // Only the first URP assembly found is tried.
                    if (data == null) break;
                    string[] props = { "renderShadows", "renderPostProcessing", "requiresDepthTexture", "requiresColorTexture" };
                    foreach (string p in props)
                    {
                        // Each property is set on its own, so one missing or read-only property
                        // does not stop the rest.
                        try { data.GetType().GetProperty(p)?.SetValue(data, false); } catch { }
                    }
                    LoggerInstance.Msg("Radar camera: URP shadows/post/depth disabled.");
                    break;
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("Radar camera trim failed: " + ex.Message); }
        }

        /// <summary>
        /// Checks activeSelf first, so objects whose state is unchanged are not toggled every
        /// frame.
        /// </summary>
        private static void SetActiveIf(GameObject go, bool on) { if (go != null && go.activeSelf != on) go.SetActive(on); }

        private void ApplyVisibility(bool rigOk)
        {
            if (barsRoot == null) return;
            // master combines the rig, the master switch and the build state. visible also gates
            // placement in OnLateUpdate.
            bool master = rigOk && pEnabled.Value && !buildFailed;
            visible = master;

            bool anyBar = pShowHealth.Value || pShowStamina.Value || pShowFocus.Value;
            // The bars canvas is on when any of its three rows is on, and each row group then
            // follows its own switch.
            SetActiveIf(barsRoot, master && anyBar);
            SetActiveIf(staminaGroup, master && pShowStamina.Value);
            SetActiveIf(healthGroup, master && pShowHealth.Value);
            SetActiveIf(focusGroup, master && pShowFocus.Value);
            SetActiveIf(moneyRoot, master && pShowMoney.Value);
            // The stars need both the display switch and the wanted-logic switch.
            SetActiveIf(wantedRoot, master && pShowWanted.Value && pWantedOn.Value);
            SetActiveIf(weaponRoot, master && pShowWeapon.Value);

            bool radActive = master && pShowRadar.Value && radarBuilt && !radarFailed;
            SetActiveIf(radarRoot, radActive);
            // Turning the radar off also stops a camera that was enabled for its one-frame render,
            // so it does not keep rendering while hidden.
            if (!radActive && radarCam != null && (radarCam.enabled || radarArmed))
            {
                radarCam.enabled = false;
                radarArmed = false;
            }
        }

        private GameObject MakeGroup(Transform parent, string name, float w, float h)
        {
            // The group rect is anchored and pivoted at the parent's top-left, so children placed
            // with MakeImage coordinates line up with the canvas.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<RectTransform>();
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = Vector2.zero;
            r.sizeDelta = new Vector2(w, h);
            return go;
        }

        // Drawable rect, top-left pivot; position in pixels from the canvas top-left.
        internal Image MakeImage(string name, Transform parent, float x, float y, float w, float h, Color c, Sprite s)
        {
            // x grows to the right and y grows downward from the parent's top-left corner;
            // anchoredPosition gets -y because UI y grows upward. For example, x 70 and y 14 put
            // the image's top-left 70 px right of and 14 px below the parent's top-left.
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var r = go.AddComponent<RectTransform>();
            r.anchorMin = r.anchorMax = new Vector2(0f, 1f);
            r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, -y);
            r.sizeDelta = new Vector2(w, h);
            var img = go.AddComponent<Image>();
            img.sprite = s;
            img.color = c;
            // raycastTarget off keeps these images out of UI pointer hits.
            img.raycastTarget = false;
            if (uiMat != null) img.material = uiMat;   // always-on-top (depth-test off)
            return img;
        }

        // Image centred on its parent, so it can be rotated in place (radar map,
        // player marker, north badge) - pivot 0.5 rotates around the middle.
        private Image MakeCenterImage(string name, Transform parent, float w, float h, Color c, Sprite sp)
        {
            // Starts as a top-left image, then re-anchors and re-pivots at the centre while
            // keeping its size.
            var img = MakeImage(name, parent, 0f, 0f, w, h, c, sp);
            var r = img.rectTransform;
            r.pivot = new Vector2(0.5f, 0.5f);
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.anchoredPosition = Vector2.zero;
            return img;
        }

        // ---- Head follow -------------------------------

        private void FollowHead()
        {
            // When there is no head, the canvases stay where they were.
            Transform head = GetHead();
            if (head == null) return;
            bool lazy = !pHeadLocked.Value;

            Quaternion yaw = Quaternion.identity;
            if (lazy)
            {
                // The factor 1 - exp(-speed x dt) makes the catch-up rate independent of frame
                // rate; at speed 4 and 90 fps, each frame covers about 4.4% of the remaining
                // angle. Speed is floored at 0.1, and LerpAngle takes the shorter way round 360
                // degrees.
                float target = head.eulerAngles.y;
                if (!yawInit) { smoothYaw = target; yawInit = true; }
                smoothYaw = Mathf.LerpAngle(smoothYaw, target,
                    1f - Mathf.Exp(-Mathf.Max(0.1f, pFollowSpeed.Value) * Time.unscaledDeltaTime));
                yaw = Quaternion.Euler(0f, smoothYaw, 0f);
            }

            // Canvases are centred on their pivot, so each top-edge preference is turned into a
            // centre height by subtracting half the scaled height. For the bars, 0.20 m / 400 =
            // 0.0005 m per px; 184 x 0.0005 x 0.5 = 0.046, so a 0.18 m top edge gives a centre at
            // 0.134 m.
            float distance = pFwd.Value;
            float barsScale = pBarsWidth.Value / BarsW;
            Place(barsRoot, head, lazy, yaw, new Vector3(pBarsX.Value, pBarsY.Value - BarsH * barsScale * 0.5f, distance), barsScale);

            float moneyScale = pMoneyWidth.Value / MoneyW;
            Place(moneyRoot, head, lazy, yaw, new Vector3(pMoneyX.Value, pMoneyY.Value - MoneyH * moneyScale * 0.5f, distance), moneyScale);

            float weaponScale = pWeaponWidth.Value / WeaponW;
            Place(weaponRoot, head, lazy, yaw, new Vector3(pWeaponX.Value, pWeaponY.Value - WeaponH * weaponScale * 0.5f, distance), weaponScale);

            float wantedScale = pWantedWidth.Value / WantedW;
            Place(wantedRoot, head, lazy, yaw, new Vector3(pWantedX.Value, pWantedTop.Value - WantedH * wantedScale * 0.5f, distance), wantedScale);

            // The radar preference is already a centre height, so no half height is subtracted.
            // The radar is placed only after BuildRadar succeeded.
            if (radarBuilt)
                Place(radarRoot, head, lazy, yaw, new Vector3(pRadarX.Value, pRadarY.Value, distance), pRadarWidth.Value / RadarW);
        }

        private static void Place(GameObject go, Transform head, bool lazy, Quaternion yaw, Vector3 off, float scale)
        {
            if (go == null) return;
            Transform t = go.transform;
            if (lazy)
            {
                // In lazy mode the offset is turned by yaw only, so the HUD stays level and
                // ignores head pitch and roll. In locked mode TransformPoint applies the head's
                // full rotation and scale, and the canvas faces the same way as the head.
                t.position = head.position + yaw * off;
                t.rotation = yaw;
            }
            else
            {
                t.position = head.TransformPoint(off);
                t.rotation = head.rotation;
            }
            // The floor keeps a zero width from collapsing the canvas to zero scale.
            t.localScale = Vector3.one * Mathf.Max(0.0001f, scale);
        }


        private static Transform GetHead()
        {
            Transform t = null;
            // BoneLib's head is tried first. Any exception from it is swallowed, and Camera.main
            // is used instead.
            try { t = BoneLib.Player.Head; } catch { }
            if (t == null && Camera.main != null) t = Camera.main.transform;
            return t;
        }

        // ---- health ------------------------------------------------------------
        // curr/max from the rig's Player_Health.

        private void ReadHealth()
        {
            Health h = BoneLib.Player.RigManager?.health;
            if (h == null) return;

            // TryCast returns null when the rig's health is not a Player_Health, and healthFrac
            // then keeps its last value.
            var ph = h.TryCast<Player_Health>();
            if (ph == null) return;
            float max = ph.max_Health;
            if (max <= 0f) max = 100f; // unset; Player_Health.Start() should have set 100
            // Clamped to 0-1; for example, 75 of 100 gives 0.75, and health above max shows a full
            // bar.
            healthFrac = Mathf.Clamp01(ph.curr_Health / max);
        }

        private void AnimateHealth(float dt)
        {
            // Keep a thin marker at the level before the drop, and let it settle down.
            if (healthFrac < lastHealth - 0.002f)
            {
                // A drop of more than 0.002 raises the trail to the level before the hit and
                // restarts the 0.7 s hold. During a series of hits the trail is never lowered
                // here.
                healthTrail = Mathf.Max(healthTrail, lastHealth);
                trailHold = 0.7f;
            }
            lastHealth = healthFrac;
            // After the hold, the trail falls by 0.25 per second but never below current health.
            // For example, after a drop from 0.8 to 0.5 the marker holds at 0.8 for 0.7 s, reaches
            // 0.5 about 1.2 s later and then hides. Healing to or above the trail makes the trail
            // follow health.
            if (healthTrail > healthFrac)
            {
                if (trailHold > 0f) trailHold -= dt;
                else healthTrail = Mathf.Max(healthFrac, healthTrail - dt * 0.25f);
            }
            else healthTrail = healthFrac;

            healthBar.Set(healthFrac);
            // The marker shows only while the gap exceeds 1%. Its x is 73 + trail x 324 - 2, which
            // centres its 4 px width on the trail point inside the border; for example, a trail of
            // 0.8 gives 330.2.
            bool showTick = healthTrail > healthFrac + 0.01f;
            healthTick.enabled = showTick;
            if (showTick)
                healthTick.rectTransform.anchoredPosition = new Vector2(73f + healthTrail * BarInnerW - 2f, -17f);

            // Red pulse when low, otherwise the normal colour.
            if (healthFrac < 0.25f) {
                // Below a quarter of health the fill swings between pink and red on sin at 8
                // rad/s, about 1.3 pulses per second. It runs on unscaled time, so Focus does not
                // slow the pulse.
                healthBar.SetFillColor(Color.Lerp(Pink, new Color(1f, 0.25f, 0.3f, 1f), 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 8f)));
                return;
            }
            healthBar.SetFillColor(Pink);
        }

        // ---- money -------------------------------------------------------------
        // Money = LabFusion's bits, read by reflection so the mod also runs without Fusion.
        // While the point system isn't found the search is retried every ten seconds.
        private void UpdateMoney()
        {
            // While LabFusion's method is unknown, ReadBits returns the previous value, so no
            // change is detected during that time.
            int bits = ReadBits();
            if (!haveBits)
            {
                // The first read only sets the baseline.
                haveBits = true;
                lastBits = bits;
            }
            else if (bits != lastBits)
            {
                // Changes add up while the timer runs. For example, going from 1000 to 1250 shows
                // "+$250", and a drop to 1200 before it fades shows "+$200". Each change restarts
                // the timer, which is floored at 0.5 s.
                moneyDelta += bits - lastBits;
                lastBits = bits;
                moneyTimer = Mathf.Max(0.5f, pMoneySeconds.Value);
            }

            if (bits != shownBits)
            {
                shownBits = bits;
                // A negative balance displays as $0. N0 with the invariant culture gives comma
                // grouping, such as "$12,500", which the ',' glyph can draw.
                moneyLabel.SetText("$" + Math.Max(0, bits).ToString("N0", CultureInfo.InvariantCulture));
            }

            if (moneyDelta != 0)
            {
                // The sign chooses both the prefix and the tint: green for gains, red for losses.
                // Setting Tint redraws the glyphs even when the text is unchanged.
                string t = (moneyDelta > 0 ? "+$" : "-$") + Math.Abs(moneyDelta).ToString("N0", CultureInfo.InvariantCulture);
                deltaLabel.Tint = moneyDelta > 0 ? MoneyGreen : MoneyRed;
                deltaLabel.SetText(t);
            }
            else
            {
                deltaLabel.SetText("");
            }
        }

        private void AnimateMoney(float dt)
        {
            // The change amount is cleared only after the timer has run out and the block has
            // faded to near zero, so the amount stays readable during the fade.
            if (moneyTimer > 0f) moneyTimer -= dt;
            else if (moneyDelta != 0 && moneyAlpha <= 0.01f) moneyDelta = 0;

            float target = moneyTimer > 0f ? 1f : 0f;
            // Fades in at 6 per second (about 0.17 s) and out at 1.2 per second (about 0.83 s).
            moneyAlpha = Mathf.MoveTowards(moneyAlpha, target, dt * (target > moneyAlpha ? 6f : 1.2f));
            moneyGroup.alpha = moneyAlpha;
}

        private int ReadBits()
        {
            if (bitsMethod == null)
            {
                // Between searches the last value is returned, so when LabFusion is missing the
                // cost is one assembly scan every ten seconds.
                if (Time.unscaledTime < nextBitsSearch) return lastBits; // don't search every 0.25s
                nextBitsSearch = Time.unscaledTime + 10f;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (a.GetName().Name != "LabFusion") continue;

                    // Found by name through reflection so that this mod loads without LabFusion.
                    // The static GetBitCount method is called with no arguments.
                    Type t = a.GetType("LabFusion.SDK.Points.PointItemManager");
                    MethodInfo m = t?.GetMethod("GetBitCount", BindingFlags.Public | BindingFlags.Static);

                    if (m != null) { bitsMethod = m; LoggerInstance.Msg("Money: using LabFusion bits."); break; }
                }
                if (bitsMethod == null)
                {
                    return lastBits;
                }
            }
            try
            {
                // If the call throws, the method is dropped and searched for again on a later
                // call, and the last value stays on screen.
                return Convert.ToInt32(bitsMethod.Invoke(null, null));
            }
            catch (Exception ex) { LogOnce("bits", ex); bitsMethod = null; }
            return lastBits;
        }

        // ---- stamina (sprint timer) --------------------------------------------
        // The bar drains while you sprint and refills while you don't. Empty = slowed to
        // pStamSlow of your normal speed until it is back at pStamRecover.

        private void UpdateStamina(float dt, Transform head)
        {
            // When stamina is disabled, the bar is full, there is no exhaustion and the cap is
            // lifted. stamHavePos is cleared so that, on re-enable, the distance moved in the
            // meantime is not counted as a single step.
            if (!pStamina.Value)
            {
                stamina = 1f; exhausted = false; stamHavePos = false;
                ApplyCap(false);
                staminaBar.Set(1f); staminaBar.SetFillColor(BabyGreen);
                return;
            }

            // Speed from head movement (XZ only - jumping or falling isn't sprinting).
            Vector3 pos = head.position;
            float sp = 0f;
            // The first frame after a reset only records the position. After that, speed is
            // horizontal distance over unscaled dt, capped at 15 m/s.
            if (stamHavePos && dt > 0.0001f)
            {
                Vector3 d = pos - stamLastPos; d.y = 0f;
                sp = Mathf.Min(15f, d.magnitude / dt); // cap: a hitch / teleport shouldn't count as sprint
            }
            stamLastPos = pos; stamHavePos = true;
            // An exponential filter with a time constant of 1/6 s, so a single fast frame does not
            // count as sprinting.
            stamSpeed += (sp - stamSpeed) * (1f - Mathf.Exp(-6f * dt)); // ~170 ms filter

            float sprintSpeed = Mathf.Max(0.5f, pStamSpeed.Value);
            if (stamSpeed >= sprintSpeed)
            {
                // At or above sprint speed the bar drains over pStamSeconds, 14 s from full by
                // default. Once exhausted, it neither drains nor refills for as long as sprint
                // speed is kept up.
                if (!exhausted) stamina -= dt / Mathf.Max(1f, pStamSeconds.Value);
            }
            else
            {
                // Below sprint speed the bar refills over pStamRegen, 8 s from empty by default,
                // or about 5.3 s while the filtered speed is under 0.5 m/s.
                float stopped = stamSpeed < 0.5f ? 1.5f : 1f; // a full stop refills ~50% faster
                stamina += (dt / Mathf.Max(1f, pStamRegen.Value)) * stopped;
            }
            stamina = Mathf.Clamp01(stamina);

            // Hysteresis: exhaustion starts at exactly empty and ends only at the recover level,
            // 0.25 by default, so the cap does not flicker on and off near zero.
            if (!exhausted && stamina <= 0f) { exhausted = true; LoggerInstance.Msg("Stamina empty: slowed until it recovers."); }
            else if (exhausted && stamina >= Mathf.Clamp01(pStamRecover.Value)) { exhausted = false; LoggerInstance.Msg("Stamina recovered."); }

            // Called every frame. ApplyCap returns at once when the cap is off and was never
            // applied.
            ApplyCap(exhausted);
            staminaBar.Set(stamina);
            staminaBar.SetFillColor(exhausted
                ? Color.Lerp(new Color(0.36f, 0.52f, 0.38f, 1f), BabyGreen, 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6f))
                : BabyGreen);
        }

        // if exhausted, cap top speed.
        private void ApplyCap(bool on)
        {
            // Nothing to do when asked to lift a cap that is not applied.
            if (!on && !capApplied) return;
            try
            {
                RigManager rm = BoneLib.Player.RigManager;
                RemapRig r = rm == null ? null : rm.remapHeptaRig;
                // Without a rig the flag is cleared, so the next cap saves fresh base values from
                // whichever rig appears.
                if (r == null) { capApplied = false; return; }

                float f = Mathf.Clamp(pStamSlow.Value, 0.1f, 1f);
                if (on)
                {
                    if (!capApplied)
                    {
                        // Base limits are saved only on the first capped frame. Every capped frame
                        // then writes base times factor, so the cap never compounds; for example,
                        // a base maxVelocity of 2.0 with factor 0.5 gives 1.0.
                        baseMaxVel = r.maxVelocity; baseCurMaxVel = r.currentMaxVelocity; capApplied = true;
                        LoggerInstance.Msg("Stamina: capping top speed (maxVelocity " + baseMaxVel.ToString("0.00") + " -> " + (baseMaxVel * f).ToString("0.00") + ").");
                    }
                    r.maxVelocity = baseMaxVel * f;
                    r.currentMaxVelocity = baseCurMaxVel * f;
                }
                else
                {
                    // Lifting the cap writes the saved limits back and clears the flag.
                    r.maxVelocity = baseMaxVel;
                    r.currentMaxVelocity = baseCurMaxVel;
                    capApplied = false;
                }
            }
            catch (Exception ex) { LogOnce("stamina-cap", ex); capApplied = false; }
        }

        // ---- radar -------------------------------------------------------------

        private void UpdateRadar(Transform head, float dt)
        {
            // Yaw only: looking up or down must not move the minimap.
            bool rotate = pRadarRot.Value;
            // Head yaw in degrees around the world up axis; eulerAngles gives a value from 0 to
            // 360.
            float yaw = head.eulerAngles.y;
            float cameraYaw = rotate ? yaw : 0f; // 0 = always render north-up
            Vector3 posNow = head.position;
            float range = Mathf.Max(5f, pRange.Value);
            // Worked example: a 20 m range gives 5 px per metre, so an NPC 20 m straight ahead
            // sits 100 px up, at the top edge of the 200 px display. With the 5 m floor this
            // becomes 20 px per metre.
            float pxPerM = 100f / range; // top/bottom edge = range -> 100 px

            float ang = cameraYaw * Mathf.Deg2Rad;
            // Shared by the map shift and PlaceBlips. World x and z offsets are rotated by the
            // render yaw into radar x (right) and radar up; for example, at yaw 90 a point on +x
            // lands straight up.
            float c = Mathf.Cos(ang), sn = Mathf.Sin(ang);

            // Rotating radar: the map turns and the marker points up. North-up: the marker turns.
            radarMarker.rectTransform.localRotation = Quaternion.Euler(0f, 0f, rotate ? 0f : -yaw);

            // North badge: on the rect edge along the direction toward north.
            if (pRadarNorth.Value)
            {
                northBadge.gameObject.SetActive(true);
                // North's direction on the radar is (-sin yaw, cos yaw), and the badge is pushed
                // out until it reaches 137 px sideways or 97 px vertically, the display's half
                // size less 3 px. At yaw 90 that gives (-137, 0) on the left edge; in north-up
                // mode the yaw here is 0, so the badge stays at (0, 97).
                float fx = -sn, fz = c; // direction of north on the radar
                // 137 / 97: how far the badge centre may go from the middle horizontally / vertically
                float rx = Mathf.Abs(fx) > 0.0001f ? 137f / Mathf.Abs(fx) : float.MaxValue;
                float rz = Mathf.Abs(fz) > 0.0001f ? 97f / Mathf.Abs(fz) : float.MaxValue;
                float radial = Mathf.Min(rx, rz);
                northBadge.rectTransform.anchoredPosition = new Vector2(fx * radial, fz * radial);
            }
            else
            {
                northBadge.gameObject.SetActive(false);
            }

            // Map camera: renders one frame at the map rate; in between, the last image is
            // shifted and turned to match.
            if (radarCam != null)
            {
                // A camera enabled on the previous frame has done its render, so it is switched
                // off before anything else.
                if (radarArmed) { radarCam.enabled = false; radarArmed = false; }
                radarTimer += dt;
                // The interval is 1/Hz with the rate floored at 1; at 8 Hz a render happens every
                // 0.125 s. Between renders only the image is moved.
                if (radarTimer >= 1f / Mathf.Max(1f, pMapHz.Value))
                {
                    radarTimer = 0f;
                    // Half the view height in metres, matching the map image size so that 100 px
                    // equals the range. For example, 20 m gives about 35.8 m, a square 71.6 m
                    // across.
                    radarCam.orthographicSize = range * Mathf.Sqrt(2.96f) * Overscan;
                    radarCam.transform.position = new Vector3(posNow.x, posNow.y + pCamH.Value, posNow.z);
                    // Looking straight down, turned with the radar yaw.
                    radarCam.transform.rotation = Quaternion.Euler(90f, cameraYaw, 0f);
                    radarCam.enabled = true;           // renders this frame; switched off again next frame
                    radarArmed = true;
                    // Pose of this render, used to shift the image in the frames until the next
                    // render.
                    renderPos = posNow; renderYaw = cameraYaw; renderRange = range;
                    if (!haveRender)
                    {
                        haveRender = true;
                        if (radarMap != null) radarMap.enabled = true;
                    }
                }

                // Shift / turn the last render by how far we moved and turned since.
                if (haveRender && radarMap != null)
                {
                    // The last render is moved to where its centre now lies relative to the
                    // player, turned by the yaw change and scaled by the ratio of old to new
                    // range. For example, at yaw 0 and 20 m range, walking 2 m north gives d = (0,
                    // 0, -2), so the map slides 10 px down.
                    float dy = cameraYaw - renderYaw;
                    Vector3 d = renderPos - posNow;
                    float lx = d.x * c - d.z * sn, lz = d.x * sn + d.z * c;
                    radarMap.rectTransform.localScale = Vector3.one * (renderRange / range);
                    radarMap.rectTransform.localRotation = Quaternion.Euler(0f, 0f, dy);
                    radarMap.rectTransform.anchoredPosition = new Vector2(lx * pxPerM, lz * pxPerM);
                }
            }

            // Blips. NPC lists are refreshed by TrackNpcs; Fusion players come from LabFusion.
            int used = 0;
            // With blips off, used stays 0 and the loop below hides the whole pool.
            if (pRadarBlips.Value)
            {
                // Enemies fill the pool first and players after them; both share the 40 images.
                used = PlaceBlips(enemyBlips, used, posNow, c, sn, pxPerM);
                used = PlaceBlips(playerBlips, used, posNow, c, sn, pxPerM);
            }
            // Unused pool slots
            for (int i = used; i < blipPool.Count; i++)
            {
                if (blipPool[i].gameObject.activeSelf) blipPool[i].gameObject.SetActive(false);
            }
        }

        // NPC rescan (FindObjectsOfType) runs at 2 Hz; besides the blips,
        // Focus and the wanted stars also need it without the radar.
        private void TrackNpcs(float dt)
        {
            // A rescan ends by calling RefreshBlips, so the refresh timer is restarted to avoid a
            // second refresh straight after it.
            scanTimer += dt;
            if (scanTimer >= 0.5f) { scanTimer = 0f; ScanBlips(); blipTimer = 0f; }
            blipTimer += dt;
            // Between rescans only positions and alive states are re-read, at the blip rate (every
            // 0.067 s at 15 Hz), and kills are counted there.
            if (blipTimer >= 1f / Mathf.Max(1f, pBlipHz.Value))
            {
                blipTimer = 0f;
                RefreshBlips();
            }
        }


        // Map edge in UI px; blips past the edge are pinned to it, faded and smaller.
        private int PlaceBlips(List<Blip> list, int used, Vector3 posNow, float c, float sn, float pxPerM)
        {
            // The limits are 131 px and 91 px: half of 280x200 less 9 px, so a 14 px blip stays
            // inside the display.
            float limX = RadarW * 0.5f - 9f;  // horizontal limit
            float limZ = RadarH * 0.5f - 9f;  // vertical limit
            foreach (Blip b in list)
            {
                if (used >= blipPool.Count) break;
                // Offsets from the head in world x and z, rotated with the same cos and sin as the
                // map.
                float dx = b.P.x - posNow.x, dz = b.P.z - posNow.z;
                float lx = dx * c - dz * sn;
                float lz = dx * sn + dz * c;
                float x = lx * pxPerM;
                float z = lz * pxPerM;
                // An out-of-range blip is scaled back along its own direction until one axis
                // reaches its limit. For example, (200, 50) gives a factor of min(131/200, 91/50)
                // = 0.655, so it is drawn at (131, 32.75), 10 px wide, at 65% alpha.
                bool clamped = Mathf.Abs(x) > limX || Mathf.Abs(z) > limZ;
                if (clamped)
                {
                    float scale = Mathf.Min(limX / Mathf.Max(0.001f, Mathf.Abs(x)), limZ / Mathf.Max(0.001f, Mathf.Abs(z)));
                    x *= scale;
                    z *= scale;
                }
                Image img = blipPool[used++];
                if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
                img.color = clamped ? new Color(b.C.r, b.C.g, b.C.b, 0.65f) : b.C; // faded = edge-pinned out of range
                float s = clamped ? 10f : 14f;
                var rt = img.rectTransform;
                rt.anchoredPosition = new Vector2(x, z);
                rt.sizeDelta = new Vector2(s, s);
            }
            return used;
        }

        /// <summary>
        /// Rebuilds the NPC and player caches from the scene. It runs at 2 Hz because
        /// FindObjectsOfType walks every loaded object.
        /// </summary>
        private void ScanBlips()
        {
            // Keep the previous list so each NPC's alive state carries over the rescan.
            List<Npc> prev = new List<Npc>(npcCache);
            npcCache.Clear();
            playerCache.Clear();

            try
            {
                foreach (AIBrain brain in UnityEngine.Object.FindObjectsOfType<AIBrain>())
                {
                    if (brain == null) continue;
                    var npc = new Npc { Brain = brain, Puppet = brain.puppetMaster };
                    // An NPC counts as omni when the normalised names of the brain's object and up
                    // to three parents contain this substring.
                    try { npc.IsOmni = NameBlob(brain.gameObject).Contains("omniprojector"); } catch { }
                    // Body to track: muscles[0].transform follows the ragdoll;
                    // otherwise the puppet's target root.
                    try
                    {
                        // Any exception while reading the puppet is logged once, and the brain
                        // transform fallback below then applies.
                        PuppetMaster m = npc.Puppet;
                        if (m != null)
                        {
                            var ms = m.muscles;
                            if (ms != null && ms.Length > 0 && ms[0] != null) npc.Body = ms[0].transform;
                            if (npc.Body == null && m.targetRoot != null) npc.Body = m.targetRoot;
                        }
                    }
                    catch (Exception ex) { LogOnce("npc-body", ex); }
                    if (npc.Body == null) npc.Body = brain.transform; // fallback = brain itself
                    // Alive state (not a death event): a kill counts whenever the enemy
                    // becomes dead, however it happened.
                    try { npc.WasAlive = !brain.isDead && (npc.Puppet == null || !npc.Puppet.isDead); } catch { }
                    // An NPC seen in the previous scan keeps its WasAlive flag, matched by native
                    // pointer with a linear search. A new NPC starts from its current state, so
                    // one that is already dead when first found never counts as a kill.
                    foreach (Npc o in prev)
                        if (o.Brain != null && o.Brain.Pointer == brain.Pointer) { npc.WasAlive = o.WasAlive; break; }
                    npcCache.Add(npc);
                }
            }
            catch (Exception ex) { LogOnce("scan-npc", ex); }
            // Logged only when the count changes.
            if (npcCache.Count != lastNpcCount) { lastNpcCount = npcCache.Count; LoggerInstance.Msg("Radar: tracking " + npcCache.Count + " NPC(s)."); }

            // The method that uses LabFusion types is called only after the assembly has been
            // found loaded.
            if (FusionPresent())
            {
                try { CollectFusionPlayers(); }
                catch (Exception ex) { LogOnce("fusion-players", ex); }
            }
            if (playerCache.Count != lastPlayerCount) { lastPlayerCount = playerCache.Count; LoggerInstance.Msg("Radar: tracking " + playerCache.Count + " Fusion player(s)."); }

            RefreshBlips();
        }

        /// <summary>
        /// Walks all loaded assemblies on every call. It is called from ScanBlips at 2 Hz and from
        /// AllowedNow.
        /// </summary>
        private static bool FusionPresent()
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "LabFusion") return true;
            return false;
        }

        /// <summary>
        /// Because this method is never inlined, its LabFusion references are resolved only when it
        /// is actually called, which happens only after FusionPresent returns true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] // keep LabFusion types out of the caller's frame
        private void CollectFusionPlayers()
        {
            // NetworkPlayer includes you; skip the entry with IsMe.
            foreach (LabFusion.Entities.NetworkPlayer p in LabFusion.Entities.NetworkPlayer.Players)
            {
                if (p == null) continue;
                // A player is skipped if it is the local player, has no rig, or has invalid rig
                // references. Otherwise its head transform is kept for the blip.
                LabFusion.Player.PlayerID pid = p.PlayerID;
                if (pid == null || pid.IsMe) continue;
                if (!p.HasRig) continue;
                LabFusion.Entities.RigRefs rr = p.RigRefs;
                if (rr == null || !rr.IsValid) continue;
                Transform head = rr.Head;
                if (head == null) continue;
                playerCache.Add(new FusionPlayer { Head = head, Id = pid.SmallID });
            }
        }

        /// <summary>
        /// Re-reads every cached NPC and player. Live NPCs become red blips, each alive-to-dead
        /// transition adds one pending kill, and hunting omniprojector NPCs are counted.
        /// </summary>
        private void RefreshBlips()
        {
            enemyBlips.Clear();
            playerBlips.Clear();

            // The count is kept in a local and stored after the loop. If the loop throws, the
            // count reached so far is stored.
            int spotters = 0;
            try
            {
                foreach (Npc npc in npcCache)
                {
                    if (npc.Brain == null) continue;
                    // Death = Brain.isDead OR Puppet.isDead.
                    bool dead = npc.Brain.isDead || (npc.Puppet != null && npc.Puppet.isDead);
                    // A dead NPC is never drawn. WasAlive turns false on the first refresh that
                    // sees it dead, so it adds exactly one kill however long it stays dead.
                    if (dead)
                    {
                        // ONE kill per transition, no matter where or how.
                        if (npc.WasAlive) { npc.WasAlive = false; pendingKills++; }
                        continue;
                    }
                    // Destroyed or inactive bodies are skipped without changing any kill state.
                    if (npc.Body == null || !npc.Body.gameObject.activeInHierarchy) continue;
                    // Alive again, as a pooled NPC respawned with the same brain is, so its next
                    // death counts.
                    npc.WasAlive = true;
                    if (npc.IsOmni)
                    {
                        // Mental states 3 and 4 = actively hunting you.
                        int ms = 0;
                        try { ms = (int)npc.Brain.MentalState; } catch { }
                        if (ms == 3 || ms == 4) spotters++;
                    }
                    enemyBlips.Add(new Blip { P = npc.Body.position, C = EnemyRed });
                }
            }
            catch (Exception ex) { LogOnce("refresh-npc", ex); }
            this.spotters = spotters;

            try
            {
                foreach (FusionPlayer fp in playerCache)
                {
                    if (fp.Head == null) continue;
                    // The colour is chosen by SmallID modulo the 10 palette entries, so a player
                    // keeps one colour; ids 3 and 13 share the same one.
                    Color col = PlayerPalette[fp.Id % PlayerPalette.Length];
                    playerBlips.Add(new Blip { P = fp.Head.position, C = col });
                }
            }
            catch (Exception ex) { LogOnce("refresh-players", ex); }
        }

        // Wanted stars: five star images in a row.

        private void BuildWanted()
        {
            // Like the money block, the canvas starts fully transparent through its CanvasGroup.
            wantedRoot = MakeCanvasRoot("GTA6_Wanted", WantedW, WantedH);
            wantedGroup = wantedRoot.AddComponent<CanvasGroup>();
            wantedGroup.interactable = false;
            wantedGroup.blocksRaycasts = false;
            wantedGroup.alpha = 0f;
            Sprite starSprite = SpriteFromBytes(ReadResource("Wanted/star.png"), mips: true);
            for (int i = 0; i < stars.Length; i++)
            {
                // Stars are 48 px wide on a 52 px pitch, with the last one ending 4 px from the
                // right edge. x = 300 - 4 - (5 - i) x 52 + 4, so star 0 is at 40 px and star 4 at
                // 248 px, ending at 296.
                stars[i] = MakeImage("Star" + i, wantedRoot.transform,
                    WantedW - 4f - (stars.Length - i) * 52f + 4f, 4f, 48f, 48f, Color.white, starSprite);
            }
        }

        private void UpdateWanted(float dt)
        {
            // While a spotter hunts, the level is at least the number of spotters (five at most)
            // and the cooldown is held full. Out of sight it counts down, and at zero the level
            // clears. With the wanted logic off there is no level.
            spottedNow = pWantedOn.Value && spotters > 0;
            if (!pWantedOn.Value) wantedLevel = 0;
            else if (spottedNow)
            {
                wantedLevel = Math.Min(stars.Length, Math.Max(wantedLevel, spotters));
                searchTimer = pWantedCooldown.Value;
            }
            else if (wantedLevel > 0)
            {
                searchTimer -= dt;
                if (searchTimer <= 0f) { searchTimer = 0f; wantedLevel = 0; }
            }

            // The first wantedLevel stars are lit and the rest dim; the row fades in at 6 per
            // second while there is a level and out at 3 per second without one.
            for (int i = 0; i < stars.Length; i++)
                stars[i].color = i < wantedLevel ? Color.white : new Color(0.3f, 0.3f, 0.3f, 0.6f);
            bool show = wantedLevel > 0;
            wantedAlpha = Mathf.MoveTowards(wantedAlpha, show ? 1f : 0f, dt * (show ? 6f : 3f));
            wantedGroup.alpha = wantedAlpha;
        }

        // ---- focus -------------------------------------

        private void UpdateFocus(float dt)
        {
            // when off, end the effect and give control back to the game
            if (!pFocus.Value)
            {
                // With Focus off, a running session is ended and the game's own slow-mo setting is
                // put back.
                if (slowActive) EndFocus();
                RestoreNativeSlowMo();
                return;
            }
            // Steps in one frame: place the threshold marker, keep the game's slow-mo enabled,
            // re-arm the trigger once real speed is back, check a pending reset, tick the lockout,
            // and change the meter. Last, it decides whether a game slowdown (timeScale below
            // 0.95) starts, ends or is refused a session.
            float min = Mathf.Clamp(pFocusMin.Value, 0.02f, 1f);
            // The marker's x is 73 + min x 258 - 1.5, which centres its 3 px on the threshold; for
            // example, 0.4 gives 174.7.
            if (tickShownAt != min) { tickShownAt = min; focusTick.rectTransform.anchoredPosition = new Vector2(73f + min * 258f - 1.5f, -145f); }
            // Save the game's own slow-mo setting once, and from here on keep it enabled:
            // the game's slow-mo is the trigger, and it is allowed or cancelled below.
            if (!nativeSaved) { nativeSetting = TimeManager.slowMoEnabled; nativeSaved = true; }
            // Re-enabled every frame in case something else switched it off.
            if (!TimeManager.slowMoEnabled) TimeManager.slowMoEnabled = true;

            float ts = Time.timeScale;
            // Below 0.95 counts as slowed, while re-arming waits for 0.99 or more, leaving a gap
            // between the two thresholds.
            bool slow = ts < 0.95f;
            if (!nativeArmed && ts >= 0.99f && Time.unscaledTime >= nativeIgnoreUntil) nativeArmed = true;
            CheckReset(dt);

            float cool = Mathf.Max(0f, pFocusCooldown.Value);
            if (cooling)
            {
                coolT += dt;
                // A lockout of 0 ends on the first frame. cooling is set only when Focus runs dry
                // with a lockout above 0.
                if (coolT >= cool) { cooling = false; LoggerInstance.Msg("Focus lockout over."); }
            }

            // During a session the meter drains over pFocusSeconds, 15 s from full by default.
            // Passive refill happens only outside a session, and only when its seconds are above
            // 0.
            if (slowActive) charge -= dt / Mathf.Max(1f, pFocusSeconds.Value);
            else if (pFocusPassive.Value > 0f) charge += dt / pFocusPassive.Value;
            if (pendingKills > 0)
            {
                float before = charge;
                // Each kill adds pFocusKillRefill before clamping; for example, a meter at 0.3
                // with two kills of 0.2 reaches 0.7. Kills also count during a session.
                charge += pendingKills * pFocusKillRefill.Value;
                LoggerInstance.Msg("Focus: " + pendingKills + " kill(s) -> " + (before * 100f).ToString("0")
                    + "% to " + (Mathf.Clamp01(charge) * 100f).ToString("0") + "%  (needs " + (min * 100f).ToString("0") + "%)");
                pendingKills = 0;
            }
            charge = Mathf.Clamp01(charge);

            if (!slowActive)
            {
                // A new slowdown counts only when the trigger is armed and the player is alive. A
                // refused slowdown is pushed back to real speed, and the trigger is disarmed for
                // at least a second.
                if (nativeArmed && slow && healthFrac > 0.001f)
                {
                    if (!cooling && charge >= min && AllowedNow())
                    {
                        slowActive = true; slowStart = Time.unscaledTime; normalT = 0f;
                        LoggerInstance.Msg("Focus ON (" + (charge * 100f).ToString("0") + "%).");
                    }
                    else
                    {
                        // blocked: flash red and drop the game back to real speed
                        ResetGameSlowMo();
                        focusFlash = 0.45f;
                        // Chooses the flash colour: orange for the lobby block, red otherwise.
                        flashBlocked = !cooling && charge >= min; // true only for the Fusion-lobby block
                        LoggerInstance.Msg(cooling ? "Focus is locked out." : flashBlocked ? "Focus blocked (Fusion lobby)."
                            : "Focus needs more kills: " + (charge * 100f).ToString("0") + "% of " + (min * 100f).ToString("0") + "%.");
                    }
                }
            }
            else if (charge <= 0f)
            {
                // Running dry forces real speed and starts the lockout only when one is
                // configured.
                charge = 0f;
                ResetGameSlowMo();
                slowActive = false;
                if (cool > 0f) { cooling = true; coolT = 0f; }
                LoggerInstance.Msg("Focus ran out. It works again once the meter is back at "
                    + (min * 100f).ToString("0") + "%.");
            }
            else if (!slow && Time.unscaledTime - slowStart > 0.6f)
            {
                normalT += dt;                                   // debounced
                // After the session's first 0.6 s, real speed must last more than 0.3 s before the
                // session ends, so a brief change in scale does not end it. Any slowed frame
                // resets this count.
                if (normalT > 0.3f) { slowActive = false; LoggerInstance.Msg("Focus OFF."); }
            }
            else normalT = 0f;

            // bar: purple when ready, dim when not enough kills, pulsing when active, locked out while cooling
            focusBar.Set(charge);
            // Colour priority: grey-purple during a lockout, pulsing while active, dim below the
            // threshold, and the blocked flash drawn on top of all of these.
            Color col = Purple;
            if (cooling) col = new Color(0.42f, 0.38f, 0.58f, 1f);
            else if (slowActive) { float p = 0.8f + 0.2f * Mathf.Sin(Time.unscaledTime * 10f); col = new Color(Purple.r * p, Purple.g * p, Purple.b * p, 1f); }
            else if (charge < min) col = new Color(0.50f, 0.43f, 0.78f, 1f);
            // The flash fades over 0.45 s while flickering at 30 rad/s.
            if (focusFlash > 0f) { focusFlash -= dt; col = Color.Lerp(col, (flashBlocked ? new Color(1f, 0.70f, 0.25f, 1f) : new Color(1f, 0.45f, 0.45f, 1f)), Mathf.Clamp01(focusFlash / 0.45f) * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 30f))); }
            focusBar.SetFillColor(col);
        }

        private bool AllowedNow()
        {
            // Allowed when the setting permits lobbies or LabFusion is not loaded. Otherwise it
            // asks LabFusion whether other players are present, and an error counts as none.
            if (pFocusMulti.Value || !FusionPresent()) return true;
            bool multi = false;
            try { multi = OthersInFusionLobby(); } catch (Exception ex) { LogOnce("fusion-lobby", ex); }
            if (multi && !warnedMulti) { warnedMulti = true; LoggerInstance.Msg("Focus blocked: other Fusion players are present (turn FocusInFusionLobbies on to allow it)."); }
            return !multi;
        }

        /// <summary>
        /// Kept out of line like CollectFusionPlayers, and called only after FusionPresent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool OthersInFusionLobby() { return LabFusion.Player.PlayerIDManager.HasOtherPlayers; }

        // Return the game's own slow-mo to real speed: toggle it off while the game is slowed,
        // otherwise reset it. The native trigger is then ignored for a second.
        private void ResetGameSlowMo()
        {
            // While slowed it uses the game's toggle, otherwise its reset call. Either way the
            // native trigger is then ignored for at least a second, and CheckReset starts watching
            // 0.8 s later.
            try
            {
                if (Time.timeScale < 0.99f) TimeManager.TOGGLE_TIMESCALE();
                else TimeManager.RESET_TIMESCALE();
            }
            catch (Exception ex) { LogOnce("reset", ex); }
            nativeArmed = false;
            nativeIgnoreUntil = Time.unscaledTime + 1f;
            resetStage = 1;
            resetCheckT = 0.8f;
        }

        // Verify the reset took; if the game is still slowed after a second try,
        // set the time scale (and fixedDeltaTime) directly.
        private void CheckReset(float dt)
        {
            // Stage 1 waits 0.8 s, calls the reset again and moves to stage 2. Stage 2 waits
            // another 0.8 s, then sets timeScale to 1 and restores the saved physics step.
            // Real speed ends the checks once the ignored second is over; inside it they only
            // pause, so a slowdown begun while the trigger is ignored is still put back.
            if (resetStage == 0) return;
            if (Time.timeScale >= 0.99f)
            {
                if (Time.unscaledTime >= nativeIgnoreUntil) resetStage = 0;
                return;
            }
            resetCheckT -= dt;
            if (resetCheckT > 0f) return;
            if (resetStage == 1)
            {
                try { TimeManager.RESET_TIMESCALE(); } catch (Exception ex) { LogOnce("reset-toggle", ex); }
                resetStage = 2; resetCheckT = 0.8f; return;
            }
            Time.timeScale = 1f;
            // baseFixed is 0 until the HUD is built; in that case the physics step is left alone.
            if (baseFixed > 0f) Time.fixedDeltaTime = baseFixed;
            resetStage = 0;
            LoggerInstance.Warning("Game slow-mo did not reset; time scale set directly.");
        }

        // Bringing the game back to 1.0 / real time.
        private void EndFocus()
        {
            // slowActive is cleared after the reset, so UpdateFocus no longer drains the meter or
            // checks the ended session.
            ResetGameSlowMo();
            slowActive = false;
        }

        // Give control back to the game's own slow-mo setting (Focus off or mod off).
        private void RestoreNativeSlowMo()
        {
            // Restores once, then clears nativeSaved, so a later UpdateFocus saves the game's
            // setting again before forcing it on.
            if (!nativeSaved) return;
            try { TimeManager.slowMoEnabled = nativeSetting; } catch { }
            nativeSaved = false;
        }

        // ---- weapon ------------------------------------------------------------
        // Ammo row on top, the held item's icon below it.
        // Held item is read every frame, mapped to an icon name, image loaded lazily and cached.

        private void BuildWeapon()
        {
            // Everything embedded, so later-added icons need no code change.
            foreach (string n in Assembly.GetExecutingAssembly().GetManifestResourceNames()) embeddedNames[n] = n;
            // The user map is read only when the weapon canvas is built, so edits to
            // weapon_map.txt take effect on the next build.
            LoadUserMap();

            weaponRoot = MakeCanvasRoot("GTA6_Weapon", WeaponW, WeaponH);
            weaponGroup = weaponRoot.AddComponent<CanvasGroup>();
            weaponGroup.interactable = false;
            weaponGroup.blocksRaycasts = false;
            weaponGroup.alpha = 0f;

            // The ammo text is right-aligned at x 296 and 58 px tall on the top row; the icon sits
            // below it from y 72.
            ammoLabel = new GlyphLabel(this, weaponRoot.transform, "Ammo", 58f, GlyphLabel.Align.Right, 296f, 0f, Color.white);
            // Sized per icon in SetIcon.
            weaponIcon = MakeImage("WeaponIcon", weaponRoot.transform, 0f, IconTop, IconMaxW, IconMaxH, Color.white, null);
            // Hidden until SetIcon finds a sprite. Forgetting the signature makes UpdateWeapon
            // look the held item up again after a rebuild.
            weaponIcon.enabled = false;
            lastSig = null;
        }

        /// <summary>
        /// Every frame: find what the hands hold, refresh the icon when the held item changes, fade
        /// the block, then draw ammo if a gun is held.
        /// </summary>
        private void UpdateWeapon(float dt)
        {
            GameObject right = null, left = null;
            try
            {
                if (BoneLib.Player.HandsExist)
                {
                    right = BoneLib.Player.GetObjectInHand(BoneLib.Player.RightHand);
                    left  = BoneLib.Player.GetObjectInHand(BoneLib.Player.LeftHand);
                }
            }
            catch { }

            // Prefer a hand that really holds a Gun; fall back to whatever is in a hand.
            Gun gun = null;
            GameObject held = null;
            GameObject[] hands = { right, left };
            // The right hand is checked first, and a Gun on the object, a child or a parent
            // counts. Without a gun, the right hand's object is used, or else the left hand's.
            foreach (GameObject h in hands)
            {
                if (h == null) continue;
                var g = h.GetComponentInChildren<Gun>();
                if (g == null) g = h.GetComponentInParent<Gun>();
                if (g != null) { gun = g; held = h; break; }
            }
            if (gun == null) held = right != null ? right : left;

            string blob = held == null ? "" : NameBlob(gun != null ? gun.gameObject : held);
            string sig = (gun != null ? "G:" : "O:") + blob;
            // For example, picking up an object named "M1911 (Clone)" gives a blob starting with
            // "m1911|", which maps to the 1911 icon.
            if (sig != lastSig)
            {
                lastSig = sig;
                lastReserve = -1; // re-resolve on the next gun reserve read
                // 1 s is above the 0.25 s interval, so the reserve is read on the first frame with
                // the new item.
                reserveTimer = 1f;
                string name = held == null ? null : PickIcon(blob, gun != null);
                SetIcon(name);
                // An empty icon name still counts as shown, so ammo appears without an icon. A
                // null name hides the whole block.
                weaponShow = name != null;
                if (pLogHeld.Value && held != null)
                    LoggerInstance.Msg("Held " + (gun != null ? "gun" : "object") + " '" + blob + "' -> " + (name == null ? "no icon (hidden)" : (name.Length == 0 ? "no icon (ammo only)" : "icon '" + name + "'")));
            }

            // hands / nothing: icon and ammo fade out
            weaponAlpha = Mathf.MoveTowards(weaponAlpha, weaponShow ? 1f : 0f, dt * (weaponShow ? 6f : 3f));
            // Fades in at 6 per second and out at 3 per second.
            weaponGroup.alpha = weaponAlpha;

            // Ammo: reserve first, then the rounds in the magazine in grey (0 without a magazine).
            // Not a gun: no ammo text.
            if (gun == null) { ammoLabel.SetText(""); return; }

            int loaded = 0;
            // With no magazine, or on an error, the loaded count stays 0.
            try { if (gun.HasMagazine()) loaded = gun.MagazineState.AmmoCount; } catch { }

            reserveTimer += dt;
            if (reserveTimer >= 0.25f) { reserveTimer = 0f; lastReserve = ReadReserve(gun); }

            if (lastReserve >= 0)
            {
                string reserveS = lastReserve.ToString();
                // For example, a reserve of 48 with 12 loaded gives "48 12" tinted from index 3,
                // so only "12" is grey.
                ammoLabel.SetText(reserveS + " " + loaded, reserveS.Length + 1, LoadedGrey);
            }
            else
            {
                // With no known reserve, tintFrom 0 draws the whole count in grey.
                ammoLabel.SetText(loaded.ToString(), 0, LoadedGrey);
            }
        }

        // Reserve = what the player owns for this gun's cartridge type.
        // -1 = unknown (no AmmoInventory / no cartridge) -> the reserve column shows nothing.
        private int ReadReserve(Gun gun)
        {
            // Takes the cartridge type from the inserted magazine, or else from the gun's default,
            // and asks the inventory how many of that type the player owns.
            try
            {
                AmmoInventory inv = AmmoInventory.Instance;
                if (inv == null) return -1;
                CartridgeData cd = null;
                try { var ms = gun.MagazineState; if (ms != null) cd = ms.cartridgeData; } catch { }
                if (cd == null) cd = gun.defaultCartridge;
                if (cd == null) return -1;
                return inv.GetCartridgeCount(cd);
            }
            catch (Exception ex) { LogOnce("reserve", ex); return -1; }
        }

        // Normalized names (lowercase, letters+digits only, bracket content dropped) of
        // the held object and up to three parents. Keyword substring matching over this
        // string lets variant names resolve (e.g. "m1911lp..." matches "m1911").
        private static string NameBlob(GameObject go)
        {
            // chunks joined by '|' so a keyword never matches across the join
            var blob = new StringBuilder();
            // For example, "Pistol (Clone)" under "Holster" gives "pistol|holster|". The blob has
            // fewer than four names when the parent chain ends sooner.
            Transform t = go.transform;
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
                blob.Append(Normalize(t.name)).Append('|');
            return blob.ToString();
        }

        // Lowercase + letters/digits only, parenthesised content dropped
        private static string Normalize(string s)
        {
            // Brackets nest by depth, and an unmatched closing bracket is ignored; for example,
            // "AK-47 [Variant]" gives "ak47".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder(s.Length);
            int depth = 0;
            foreach (char ch in s.ToLowerInvariant())
            {
                if (ch == '[' || ch == '(') { depth++; continue; }
                if (ch == ']' || ch == ')') { depth = Math.Max(0, depth - 1); continue; }
                if (depth > 0) continue;
                if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            }
            return sb.ToString();
        }

        // Keyword -> icon mapping: user file first, then built-ins (guns, then throwables/tools).
        // '' = deliberately show no icon.
        private string PickIcon(string blob, bool isGun)
        {
            // Checks run in order and the first contained keyword wins. User lines may name any
            // icon, including one that exists only in the Icons folder. In GunMap an empty icon
            // name, as used for launchers, means ammo only.
            foreach (var (kw, icon) in userMap)
                if (blob.Contains(kw)) return icon;
            if (isGun)
            {
                foreach (var (kw, icon) in GunMap)
                    if (blob.Contains(kw)) return icon;
                // A gun with no match still gets an icon.
                return "AKM"; // unknown gun: generic rifle icon
            }
            foreach (var (kw, icon) in ObjectMap)
                if (blob.Contains(kw)) return icon;
            return null; // not a gun, no match: leave the icon off
        }

        // Written with instructions on first run, so users can add their own mappings.
        private void LoadUserMap()
        {
            // On the first run only the instructions file is written, and the map stays empty.
            userMap.Clear();
            try
            {
                Directory.CreateDirectory(Path.Combine(userDir, "Icons"));
                string mapPath = Path.Combine(userDir, "weapon_map.txt");
                if (!File.Exists(mapPath))
                {
                    File.WriteAllText(mapPath,
                        "# GTA 6 HUD - custom weapon -> icon mapping.\n" +
                        "# One per line:  keyword=iconname   (no .png; keyword lowercase, no spaces)\n" +
                        "# The keyword is matched against the held object's name (see the log: 'Held gun ... -> icon').\n" +
                        "# Lines here win over the built-in mapping. Drop your own PNG into UserData/GTA6_HUD/Icons/\n" +
                        "# with an icon's name to override an embedded icon.\n" +
                        "# Example:\n" +
                        "# mymodgun=MP5\n");
                    return;
                }
                foreach (string raw in File.ReadAllLines(mapPath))
                {
                    string l = raw.Trim();
                    // Blank lines and '#' lines are skipped, and a line needs a key before '='.
                    if (l.Length == 0 || l[0] == '#') continue;
                    int eq = l.IndexOf('=');
                    if (eq <= 0) continue;
                    // The keyword is normalised like the names it is compared with, and a trailing
                    // ".png" on the icon is dropped. For example, "mymodgun=MP5.png" adds
                    // (mymodgun, MP5).
                    string kw = Normalize(l.Substring(0, eq));
                    string ic = l.Substring(eq + 1).Trim();
                    if (ic.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) ic = ic.Substring(0, ic.Length - 4);
                    if (kw.Length > 0 && ic.Length > 0) userMap.Add((kw, ic));
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("weapon_map.txt: " + ex.Message); }
        }

        private void SetIcon(string name)
        {
            Sprite s = string.IsNullOrEmpty(name) ? null : GetIcon(name);
            if (s == null) { weaponIcon.enabled = false; return; }
            // Fits the sprite inside 292x135 while keeping its aspect, right-aligned at x 296 and
            // centred vertically in the icon area. For example, a 512x256 sprite gets scale
            // min(0.570, 0.527) = 0.527, giving 270x135 at x 26 and top 72.
            float scale = Mathf.Min(IconMaxW / s.rect.width, IconMaxH / s.rect.height);
            float w = s.rect.width * scale, h = s.rect.height * scale;
            var rt = weaponIcon.rectTransform;
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(WeaponW - 4f - w, -(IconTop + (IconMaxH - h) * 0.5f));
            weaponIcon.sprite = s;
            weaponIcon.enabled = true;
        }

        /// <summary>
        /// Looks in the user Icons folder first, then in the embedded Weapons resources. The result
        /// is cached even when it is null, so a missing icon warns only once.
        /// </summary>
        private Sprite GetIcon(string name)
        {
            Sprite s;
            if (icons.TryGetValue(name, out s)) return s;
            Sprite made = null;
            try
            {
                string custom = Path.Combine(userDir, "Icons", name + ".png");
                if (File.Exists(custom)) made = SpriteFromBytes(File.ReadAllBytes(custom), mips: true);
                string embedded;
                // The lookup ignores case, and the stored value is the exact resource name to
                // read.
                if (made == null && embeddedNames.TryGetValue("Weapons/" + name + ".png", out embedded))
                    made = SpriteFromBytes(ReadResource(embedded), mips: true);
            }
            catch (Exception ex) { LoggerInstance.Warning("Icon '" + name + "': " + ex.Message); }
            if (made == null) LoggerInstance.Warning("Icon not found: " + name);
            icons[name] = made;
            return made;
        }

        // ---- glyphs (Resources/Glyphs/*.png) ---------
        // Digit and symbol sprites for the money and ammo labels. LoadGlyphs reads the
        // 10 digits + :$-/+, at build time; each label rebuilds only when its string changes.

        private readonly Dictionary<char, Sprite> glyphs = new Dictionary<char, Sprite>();

        /// <summary>
        /// A missing glyph resource throws, which fails the whole HUD build because BuildAll calls
        /// this first.
        /// </summary>
        private void LoadGlyphs()
        {
            const string digits = "0123456789";
            for (int i = 0; i < digits.Length; i++)
            {
                char ch = digits[i];
                glyphs[ch] = SpriteFromBytes(ReadResource("Glyphs/g_" + ch + ".png"), mips: true);
            }
            glyphs[':'] = SpriteFromBytes(ReadResource("Glyphs/g_colon.png"), mips: true);
            glyphs['$'] = SpriteFromBytes(ReadResource("Glyphs/g_dollar.png"), mips: true);
            glyphs['-'] = SpriteFromBytes(ReadResource("Glyphs/g_dash.png"), mips: true);
            glyphs['/'] = SpriteFromBytes(ReadResource("Glyphs/g_slash.png"), mips: true);
            glyphs['+'] = SpriteFromBytes(ReadResource("Glyphs/g_plus.png"), mips: true);
            glyphs[','] = SpriteFromBytes(ReadResource("Glyphs/g_comma.png"), mips: true);
        }

        /// <summary>
        /// Returns null for a character without a glyph, and GlyphLabel skips such characters.
        /// </summary>
        internal Sprite GetGlyph(char c)
        {
            Sprite s;
            glyphs.TryGetValue(c, out s);
            return s;
        }

        /// <summary>Embedded PNG (logical path under Resources/, "/" separators) as raw bytes.</summary>
        private static byte[] ReadResource(string logicalName)
        {
            // Resources are looked up by their logical name, and a missing one throws.
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(logicalName))
            {
                if (st == null) throw new FileNotFoundException("Embedded resource missing: " + logicalName);
                using (var ms = new MemoryStream()) { st.CopyTo(ms); return ms.ToArray(); }
            }
        }

        /// <summary>Texture2D from encoded PNG/JPG bytes + a pixel-centred Sprite, or null if unreadable.</summary>
        private static Sprite SpriteFromBytes(byte[] bytes, bool mips)
        {
            // LoadImage resizes the 2x2 placeholder, and null is returned when the bytes do not
            // decode. The texture uses trilinear filtering and clamped edges; the sprite is
            // centred at 100 pixels per unit, and both are kept when unused assets are unloaded.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mips);
            if (!ImageConversion.LoadImage(tex, bytes)) return null;
            tex.filterMode = FilterMode.Trilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 4;
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        // Logs each distinct error once.
        private readonly HashSet<string> loggedErrors = new HashSet<string>();
        private void LogOnce(string tag, Exception ex)
        {
            // The key is the tag plus the exception type and message, so each distinct error is
            // logged once. The set is never trimmed.
            string key = tag + ex.GetType().Name + ex.Message;
            if (loggedErrors.Add(key)) LoggerInstance.Error("[" + tag + "] " + ex);
        }

        // ---- colours + icon maps ------------------------------------------------

        private static readonly Color Pink       = new Color(0.96f, 0.65f, 0.77f, 1f);
        private static readonly Color BabyGreen  = new Color(0.62f, 0.93f, 0.66f, 1f);
        private static readonly Color Purple     = new Color(0.63f, 0.52f, 1f, 1f);
        private static readonly Color BarDark    = new Color(0.11f, 0.11f, 0.14f, 1f);
        private static readonly Color MoneyGreen = new Color(0.35f, 0.85f, 0.4f, 1f);
        private static readonly Color MoneyRed   = new Color(1f, 0.35f, 0.35f, 1f);
        private static readonly Color EnemyRed   = new Color(0.85f, 0.1f, 0.1f, 1f);
        /// <summary>
        /// Ten colours for remote players, chosen by SmallID modulo the array length.
        /// </summary>
        private static readonly Color[] PlayerPalette =
        {
            new Color(0.25f, 0.75f, 1f, 1f), new Color(0.3f, 0.9f, 0.3f, 1f), new Color(1f, 0.9f, 0.2f, 1f),
            new Color(0.75f, 0.4f, 1f, 1f), new Color(1f, 0.55f, 0.15f, 1f), new Color(1f, 0.45f, 0.75f, 1f),
            new Color(0.2f, 0.45f, 1f, 1f), new Color(0.55f, 1f, 0.8f, 1f), new Color(0.9f, 0.9f, 0.9f, 1f),
            new Color(0.7f, 0.5f, 0.25f, 1f),
        };
        private static readonly Color LoadedGrey = new Color(0.78f, 0.78f, 0.78f, 1f);

        // Checked in order: more specific keywords first.
        private static readonly (string kw, string icon)[] GunMap =
        {
            ("spawngun", "SpawnGun"),
            ("duckseason", "M870"), ("m590", "M870"), ("m870", "M870"), ("shotgun", "M870"), ("mossberg", "M870"), ("spas", "M870"),
            ("fab", "FAB"),
            ("garand", "M16"), ("sniper", "M16"), ("dmr", "M16"),
            ("grenadelauncher", ""), ("launcher", ""), ("rpg", ""), ("rocket", ""), ("minigun", ""),
            ("tommy", "MP5"), ("thompson", "MP5"),
            ("akm", "AKM"), ("ak47", "AKM"), ("ak74", "AKM"),
            ("m16", "M16"),
            ("mk18", "MK18"), ("m4", "MK18"),
            ("mp5k", "MP5K"), ("mp5", "MP5"),
            ("pdrc", "PDRC"),
            ("ump", "MP5K"), ("vector", "MP5K"),
            ("uzi", "UZI"),
            ("m1911", "1911"), ("1911", "1911"), ("m9", "1911"),
            ("p350", "P350"),
            ("eder", "Eder22"), ("gruber", "Eder22"), ("pt8", "Eder22"), ("ehg", "Eder22"), ("stapler", "Eder22"),
            ("pistol", "Eder22"), ("handgun", "Eder22"),
        };

        /// <summary>
        /// Ordered so that longer names come before the shorter ones they contain: "battleaxe" maps
        /// to Double_Axe before "bat" can match, and "kitchen" is checked before "knife".
        /// </summary>
        private static readonly (string kw, string icon)[] ObjectMap =
        {
            ("spawngun", "SpawnGun"),
            ("molotov", "Grenade"), ("grenade", "Grenade"),
            ("doubleaxe", "Double_Axe"), ("battleaxe", "Double_Axe"), ("doublebit", "Double_Axe"),
            ("hatchet", "Hatchet"),
            ("firefighter", "firefighter_axe"), ("fireaxe", "firefighter_axe"), ("axe", "firefighter_axe"),
            ("fryingpan", "Frying_Pan"), ("skillet", "Frying_Pan"),
            ("shovel", "Shovel"), ("spade", "Shovel"),
            ("crowbar", "Crowbar"),
            ("butcher", "Butchers_Knife"), ("cleaver", "Butchers_Knife"),
            ("kitchen", "Kitchen_Knife"), ("chef", "Kitchen_Knife"),
            ("kunai", "Kunai"),
            ("knife", "Combat_Knife"), ("dagger", "Combat_Knife"),
            ("katana", "Katana"),
            ("bastard", "Bastard_Sword"), ("halfsword", "Bastard_Sword"),
            ("machete", "Machete"),
            ("claymore", "Sword_Claymore"), ("sword", "Sword_Claymore"),
            ("trashcan", "Trashcan_Shield"), ("trashlid", "Trashcan_Shield"), ("garbagelid", "Trashcan_Shield"),
            ("shield", "Shield_Viking"),
            ("golf", "Golf_Club"),
            ("morningstar", "morningstar"),
            ("sledge", "Sledgehammer"), ("hammer", "Sledgehammer"),
            ("baseballbat", "Baseball_Bat"), ("barbedbat", "Baseball_Bat"), ("bat", "Baseball_Bat"),
        };

        // ---- helper types ------------------------------------------------------

        private sealed class Npc
        {
            /// <summary>
            /// One cached NPC. Each scan overwrites WasAlive, which tells RefreshBlips whether a
            /// kill is still to be counted.
            /// </summary>
            internal AIBrain Brain;
            internal PuppetMaster Puppet;
            internal Transform Body;
            /// <summary>
            /// Marks NPCs that are counted as spotters while hunting.
            /// </summary>
            internal bool IsOmni;
            internal bool WasAlive = true;
        }

        /// <summary>
        /// A remote player whose head is tracked for the blip; Id chooses the palette colour.
        /// </summary>
        private sealed class FusionPlayer
        {
            internal Transform Head;
            internal byte Id;
        }

        /// <summary>
        /// Snapshot of one blip: world position P and colour C.
        /// </summary>
        private struct Blip
        {
            internal Vector3 P;
            internal Color C;
        }

        // Text drawn from glyph sprites; rebuilt only when the string or tint changes.
        internal class GlyphLabel
        {
            /// <summary>
            /// Sets what x refers to: the left edge, the centre or the right edge of the text.
            /// </summary>
            internal enum Align { Left, Center, Right }

            /// <summary>
            /// Glyph sizes are in source pixels at 128 px high and are scaled by height / 128. For
            /// example, the 66 px money label uses k of about 0.516, so a space is about 56.7 px.
            /// </summary>
            private const float CellH = 128f;  // glyph image height in px
            private const float SpaceW = 110f; // width of a space in glyph px

            private readonly Main owner;
            private readonly Transform parent;
            private readonly string name;
            private readonly float height, x, y;
            private readonly Align align;
            private readonly List<Image> pool = new List<Image>();
            /// <summary>
            /// last and lastFrom hold the string and tint start that were drawn, and SetText
            /// returns early when both match.
            /// </summary>
            private string last;
            private int lastFrom = -1;
            private Color tint;

            internal Color Tint
            {
                get { return tint; }
                set
                {
                    if (tint.Equals(value)) return;
                    tint = value;
                    foreach (Image img in pool) img.color = value;
                    // No caller in this file passes -2 as the tint start, so the next SetText
                    // redraws even when the text is the same.
                    lastFrom = -2; // force a redraw
                }
            }

            /// <summary>
            /// Stores the layout only; no images are created until text is set.
            /// </summary>
            internal GlyphLabel(Main owner, Transform parent, string name, float height, Align align, float x, float y, Color tint)
            {
                this.owner = owner;
                this.parent = parent;
                this.name = name;
                this.height = height;
                this.align = align;
                this.x = x;
                this.y = y;
                this.tint = tint;
            }

            // Characters from index tintFrom on are drawn in tint2 (tintFrom < 0 = none).
            internal void SetText(string s, int tintFrom = -1, Color tint2 = default(Color))
            {
                // Measures the total width first so that right and centre alignment know where to
                // start, then lays glyphs out from left to right. Pool images are created on
                // demand, reused, and hidden when not needed.
                if (s == null) s = "";
                if (s == last && tintFrom == lastFrom) return;
                last = s;
                lastFrom = tintFrom;

                float k = height / CellH;
                float total = 0f;
                foreach (char ch in s)
                {
                    if (ch == ' ') { total += SpaceW * k; continue; }
                    Sprite g = owner.GetGlyph(ch);
                    if (g != null) total += g.rect.width * k;
                }

                // Right alignment starts at x minus the total width, so the text ends at x.
                float px = align == Align.Left ? x : align == Align.Center ? x - total * 0.5f : x - total;
                int used = 0, idx = -1;
                foreach (char ch in s)
                {
                    idx++;
                    if (ch == ' ') { px += SpaceW * k; continue; }
                    Sprite g = owner.GetGlyph(ch);
                    if (g == null) continue;
                    float w = g.rect.width * k;
                    while (pool.Count <= used)
                        pool.Add(owner.MakeImage(name + "_" + pool.Count, parent, 0f, 0f, 10f, 10f, tint, null));
                    Image img = pool[used++];
                    img.gameObject.SetActive(true);
                    img.sprite = g;
                    // Characters from tintFrom onward use tint2. Spaces count toward the index, so
                    // the index matches positions in the string.
                    img.color = tintFrom >= 0 && idx >= tintFrom ? tint2 : tint;
                    var rt = img.rectTransform;
                    rt.anchoredPosition = new Vector2(px, -y);
                    rt.sizeDelta = new Vector2(w, height);
                    px += w;
                }
                // The pool never shrinks; extra images are only hidden.
                for (int i = used; i < pool.Count; i++) pool[i].gameObject.SetActive(false);
            }
        }

        // Frame + dark background + fill that shrinks from the right.
        internal class Bar
        {
            /// <summary>
            /// The fill is created last, so it draws over the frame and the background.
            /// </summary>
            private readonly Image fill;
            private readonly float innerW, innerH;
            private float lastFrac = -1f;

            internal Bar(Main owner, Transform parent, string name, float x, float y, float w, float h, float border, Color fillColor, Color emptyColor)
            {
                // The inner size is the frame less the border on both sides; for example, 330 x 28
                // with a 3 px border gives 324 x 22.
                innerW = w - border * 2f;
                innerH = h - border * 2f;
                owner.MakeImage(name + "_Frame", parent, x, y, w, h, Color.black, null);
                owner.MakeImage(name + "_Empty", parent, x + border, y + border, innerW, innerH, emptyColor, null);
                fill = owner.MakeImage(name + "_Fill", parent, x + border, y + border, innerW, innerH, fillColor, null);
            }

            internal void Set(float frac)
            {
                frac = Mathf.Clamp01(frac);
                // Changes under 0.001 are skipped to avoid rect updates every frame. lastFrac
                // starts at -1, so the first call always applies.
                if (Mathf.Abs(frac - lastFrac) < 0.001f) return;
                lastFrac = frac;
                // The pivot is top-left, so narrowing the width shrinks the fill from the right.
                // An empty bar disables the fill image.
                fill.rectTransform.sizeDelta = new Vector2(innerW * frac, innerH);
                fill.enabled = frac > 0.001f;
            }

            /// <summary>
            /// Writes the colour on every call, without checking for a change.
            /// </summary>
            internal void SetFillColor(Color c)
            {
                fill.color = c;
            }
        }
    }
}
