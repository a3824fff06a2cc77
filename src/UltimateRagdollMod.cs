/*
 * Lets the local player ragdoll on a button press. It also ragdolls the player automatically on
 * falls, impacts, launches, slips and wall crashes, and controls when they may stand back up.
 * OnInitializeMelon creates the preferences, the BoneMenu pages and the BoneLib hooks. OnUpdate
 * buffers ragdoll and jump presses and decides when to ragdoll or stand. OnFixedUpdate keeps a
 * two-step velocity history and uses it for auto-ragdoll, impact damage, crawling, grip breaking,
 * torso and head limpness and a fix applied after standing. OnLateUpdate reapplies the limp joint
 * drives and the optional head-following camera. Shared timers (_ragdollStartTime, _unragdollTime,
 * _nextRagdollTime) and the downed and dead flags set by the damage and death hooks gate all of
 * these paths.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using HarmonyLib;
using System;

[assembly: MelonInfo(typeof(UltimateRagdoll.UltimateRagdollMod), "UltimateRagdoll", UltimateRagdoll.UltimateRagdollMod.Version, "draterex")]

namespace UltimateRagdoll
{
    /// <summary>
    /// Single mod instance that MelonLoader drives. Most state is per instance, but the preference
    /// entries, IsPlayerRagdolled, the NPC weight table, the collider buffer and the layer mask are
    /// static, so static NPC tools and other code can read them.
    /// </summary>
    public class UltimateRagdollMod : MelonMod
    {
        /// <summary>
        /// Feeds the MelonInfo attribute and the startup log line.
        /// </summary>
        public const string Version = "5.4.2";

        // ==========================================
        // PREFERENCES
        // ==========================================
        private static MelonPreferences_Category _cat;
        /// <summary>
        /// Each entry is created in SetupPreferences and read live every frame, so a change from
        /// BoneMenu takes effect on the next update without caching.
        /// </summary>
        public static MelonPreferences_Entry<bool> PrefEnabled;
        public static MelonPreferences_Entry<RagdollMode> PrefMode;
        public static MelonPreferences_Entry<ControllerSide> PrefSide;
        public static MelonPreferences_Entry<InputMode> PrefInputMode;
        public static MelonPreferences_Entry<KeyCode> PrefKeyboardKey;
        public static MelonPreferences_Entry<bool> PrefDropItems;
        public static MelonPreferences_Entry<bool> PrefFastExit;
        public static MelonPreferences_Entry<float> PrefRagdollCooldown;
        public static MelonPreferences_Entry<bool> PrefPreventUnragdollMoving;
        public static MelonPreferences_Entry<float> PrefUnragdollMaxVelocity;
        public static MelonPreferences_Entry<bool> PrefResetCooldownOnDamage;
        public static MelonPreferences_Entry<float> PrefMaxRagdollTime;
        public static MelonPreferences_Entry<float> PrefForceStandTime;
        public static MelonPreferences_Entry<bool> PrefTwoTapDamage;
        public static MelonPreferences_Entry<float> PrefTwoTapTimeWindow;
        public static MelonPreferences_Entry<bool> PrefDownedEnabled;
        public static MelonPreferences_Entry<float> PrefDownedDuration;
        public static MelonPreferences_Entry<bool> PrefStayRagdolledOnDeath;
        public static MelonPreferences_Entry<bool> PrefFallEnabled;
        public static MelonPreferences_Entry<float> PrefFallThresh;
        public static MelonPreferences_Entry<bool> PrefImpactEnabled;
        public static MelonPreferences_Entry<float> PrefImpactThresh;
        public static MelonPreferences_Entry<bool> PrefLaunchEnabled;
        public static MelonPreferences_Entry<float> PrefLaunchThresh;
        public static MelonPreferences_Entry<bool> PrefSlipEnabled;
        public static MelonPreferences_Entry<float> PrefSlipFriction;
        public static MelonPreferences_Entry<float> PrefSlipVelocity;
        public static MelonPreferences_Entry<bool> PrefWallPushEnabled;
        public static MelonPreferences_Entry<float> PrefWallPushVelocity;
        public static MelonPreferences_Entry<bool> PrefDynamicSizeScaling;
        public static MelonPreferences_Entry<bool> PrefImpactDamageEnabled;
        public static MelonPreferences_Entry<float> PrefImpactDamageMultiplier;
        public static MelonPreferences_Entry<float> PrefImpactDamageThreshold;
        public static MelonPreferences_Entry<bool> PrefDragEnabled;
        public static MelonPreferences_Entry<float> PrefDragStrength;
        public static MelonPreferences_Entry<float> PrefDragMaxForce;
        public static MelonPreferences_Entry<bool> PrefFloppyLeftArm;
        public static MelonPreferences_Entry<bool> PrefFloppyRightArm;
        public static MelonPreferences_Entry<bool> PrefFixEnabled;
        public static MelonPreferences_Entry<bool> PrefFixFly;
        public static MelonPreferences_Entry<bool> PrefFixVel;
        public static MelonPreferences_Entry<float> PrefFixVelLimit;
        public static MelonPreferences_Entry<bool> PrefFixTeleport;
        public static MelonPreferences_Entry<bool> PrefRagdollViewEnabled;
        public static MelonPreferences_Entry<bool> PrefGripBreakEnabled;
        public static MelonPreferences_Entry<float> PrefGripBreakDistance;
        public static MelonPreferences_Entry<float> PrefGripBreakTime;
        public static MelonPreferences_Entry<float> PrefGripStrength;
        public static MelonPreferences_Entry<bool> PrefWeakArms;
        public static MelonPreferences_Entry<float> PrefArmStrength;
        public static MelonPreferences_Entry<float> PrefTorsoStiffness;

        /// <summary>
        /// Written in both OnUpdate and OnFixedUpdate from the rig state (torso shutdown or ball
        /// locomotion off). It is not tracked by this class's own ragdoll calls, and ResetState
        /// clears it on level load.
        /// </summary>
        public static bool IsPlayerRagdolled { get; private set; }

        // ==========================================
        // STATE
        // ==========================================
        private static readonly Collider[] _colliderBuffer = new Collider[8];
        /// <summary>
        /// Original muscleWeight of each NPC PuppetMaster this mod has ragdolled, keyed by instance
        /// ID. The first save wins, so ragdolling the same NPC twice does not overwrite its real
        /// weight with 0.
        /// </summary>
        private static readonly Dictionary<int, float> _savedWeights = new Dictionary<int, float>();
        /// <summary>
        /// Fourteen probe directions for CheckSupported360: the six axes plus eight diagonals
        /// tilted downward, so walls and slopes near the pelvis count as support as well as the
        /// floor.
        /// </summary>
        private static readonly Vector3[] _sphereDirections = new Vector3[]
        {
            Vector3.down, Vector3.up, Vector3.left, Vector3.right, Vector3.forward, Vector3.back,
            new Vector3(0.7f, -0.7f, 0).normalized, new Vector3(-0.7f, -0.7f, 0).normalized,
            new Vector3(0, -0.7f, 0.7f).normalized, new Vector3(0, -0.7f, -0.7f).normalized,
            new Vector3(0.5f, -0.7f, 0.5f).normalized, new Vector3(-0.5f, -0.7f, 0.5f).normalized,
            new Vector3(0.5f, -0.7f, -0.5f).normalized, new Vector3(-0.5f, -0.7f, -0.5f).normalized
        };

        /// <summary>
        /// Whole-body velocity from the previous fixed step. The difference from the current
        /// velocity gives the per-step acceleration that the impact, launch and wall tests use.
        /// </summary>
        private Vector3 _lastVelocity;
        /// <summary>
        /// Velocity from two fixed steps back. It lets HandleAutoRagdoll see a sharp turn that is
        /// spread over two steps.
        /// </summary>
        private Vector3 _prevVelocity;
        /// <summary>
        /// Earliest Time.time at which a new ragdoll may start. ExecuteRagdoll and UnragdollRig set
        /// it one second ahead, so a press right after either is ignored.
        /// </summary>
        private float _nextRagdollTime;
        /// <summary>
        /// Earliest Time.time at which CanUnragdoll allows a normal stand-up. It is pushed forward
        /// while moving or on damage but capped at _ragdollStartTime + MaxRagdollTime, and set to
        /// float.MaxValue on death when the player stays ragdolled.
        /// </summary>
        private float _unragdollTime;
        /// <summary>
        /// Downed means the first lethal hit was absorbed with health set to a quarter. A further
        /// lethal hit while downed sets _isDead, and HandleRespawn clears both once health
        /// recovers.
        /// </summary>
        private bool _isDowned;
        private bool _isDead;
        private float _deathTime;
        /// <summary>
        /// Read by OnUpdate to stand the player up automatically once DownedDuration has passed.
        /// </summary>
        private float _downedStartTime;
        /// <summary>
        /// Double-tap B state machine used by CheckRagdollInput: the time of the first press and
        /// whether a second press is awaited.
        /// </summary>
        private float _lastInputTime;
        private bool _doubleTapReady;
        /// <summary>
        /// Ragdoll state seen on the previous fixed step. HandleRagdollFix compares it with the
        /// current state to detect entering and leaving ragdoll.
        /// </summary>
        private bool _wasRagdolled;
        /// <summary>
        /// Set by ExecuteRagdoll and also by HandleRagdollFix when the rig ragdolls by other means.
        /// Every time limit (cooldown cap, max time, force-stand time) is measured from it.
        /// </summary>
        private float _ragdollStartTime;
        /// <summary>
        /// Stays false until the first level load, so the update loops do nothing before a rig
        /// exists.
        /// </summary>
        private bool _levelLoaded;
        /// <summary>
        /// Two-tap damage counter and the time of the last hit, compared against TwoTapTimeWindow
        /// in OnPlayerDamageReceived.
        /// </summary>
        private int _damageHits;
        private float _lastDamageTime;
        /// <summary>
        /// Frame of the last fresh CheckSupported360 probe. Starting at -1000 makes the first
        /// call's frame gap exceed GROUND_CHECK_INTERVAL, so the first check always probes.
        /// </summary>
        private int _cachedGroundFrame = -1000;
        /// <summary>
        /// Grace deadlines set three seconds after a level load or a recovery. Until then no impact
        /// damage is dealt and no auto-ragdoll fires.
        /// </summary>
        private float _safeDamageTime;
        private float _safeRagdollTime;
        /// <summary>
        /// Post-stand fix state: the fixed steps counted since the fix was armed and the ground
        /// point the rig is teleported to while the fix runs.
        /// </summary>
        private int _framesSinceUnragdoll;
        private bool _fixPending;
        private Vector3 _savedPelvisPos;
        private float _savedPelvisY;
        /// <summary>
        /// Impact damage is dealt at most once per IMPACT_DAMAGE_IMMUNITY seconds, so one crash
        /// that spans several fixed steps hurts only once.
        /// </summary>
        private float _lastImpactDamageTime;
        private const float IMPACT_DAMAGE_IMMUNITY = 0.5f;
        /// <summary>
        /// Result of the last CheckSupported360 probe, reused for GROUND_CHECK_INTERVAL frames.
        /// Several callers in one frame or fixed step share this one result.
        /// </summary>
        private bool _cachedSupported;
        private float _cachedFriction;
        private const int GROUND_CHECK_INTERVAL = 3;
        /// <summary>
        /// Reflection handle for an IsProxy property on a component named Fusion.NetworkObject. It
        /// is looked up once per level and stays null when no such component exists.
        /// </summary>
        private System.Reflection.PropertyInfo _cachedIsProxyProp;
        private bool _fusionChecked;
        /// <summary>
        /// Presses are latched here in OnUpdate and consumed there, so a press is not lost while an
        /// early return in OnUpdate skips the branch that would act on it.
        /// </summary>
        private bool _jumpBuffered;
        private bool _ragdollBuffered;
        /// <summary>
        /// Layer mask for every ground and support query. It is set in OnInitializeMelon to include
        /// all layers except layer 10.
        /// </summary>
        private static int _groundLayerMask;
        /// <summary>
        /// Grip-break state per hand. Strain is seconds spent overstretched while holding
        /// something. Reach is the largest chest-to-hand distance seen with an empty hand.
        /// </summary>
        private float _leftGripStrain;
        private float _rightGripStrain;
        private float _leftArmReach;
        private float _rightArmReach;
        /// <summary>
        /// The learned reach is multiplied by this before it is compared, so normal ragdoll arm
        /// sway up to 35 percent past that reach does not break a grip.
        /// </summary>
        private const float ARM_REACH_MARGIN = 1.35f;
        /// <summary>
        /// Head rigidbody cached by AssistHeadRotation. It is looked up again only when the head
        /// transform differs from _headRbOwner.
        /// </summary>
        private Rigidbody _headRb;
        private Transform _headRbOwner;
        /// <summary>
        /// True from ragdoll until stand-up. ApplyFloppyArms weakens the hands, head and neck only
        /// while it is set.
        /// </summary>
        private bool _weakArmsActive;

        // --- Limp Torso ---
        private bool _limpBuilt;
        /// <summary>
        /// Ensures TryShutdownTorso runs once per ragdoll. It is cleared on entering ragdoll, on
        /// standing and in ExecuteRagdoll.
        /// </summary>
        private bool _torsoShutdown;
        /// <summary>
        /// Limp torso data, all keyed by ConfigurableJoint instance ID: the original angular
        /// drives, the joint itself and the spring cap k. BuildLimp fills them, ReapplyLimp and the
        /// restore ramp read them, and FinishRestoreInstant clears them.
        /// </summary>
        private readonly Dictionary<int, DriveSet> _origDrives = new Dictionary<int, DriveSet>();
        private readonly Dictionary<int, ConfigurableJoint> _driveJoints = new Dictionary<int, ConfigurableJoint>();
        private readonly Dictionary<int, float> _driveK = new Dictionary<int, float>();
        /// <summary>
        /// While _restoring is set, UpdateRestoreRamp blends the drives from limp back to original
        /// over RESTORE_TIME seconds, and OnLateUpdate stops reapplying the limp values.
        /// </summary>
        private bool _restoring;
        private float _restoreStart;
        private const float RESTORE_TIME = 0.5f;
        private struct DriveSet { public JointDrive ax, ayz, slerp; }

        // ==========================================
        // BONEMENU
        // ==========================================
        private BoolElement _uiEnabled;
        /// <summary>
        /// BoneMenu elements kept so RefreshUI can push preference values back into the menu after
        /// a reset.
        /// </summary>
        private BoolElement _uiDropItems;
        private BoolElement _uiFastExit;
        private EnumElement _uiMode;
        private EnumElement _uiInputMode;
        private EnumElement _uiSide;
        private FloatElement _uiRagdollCooldown;
        private FloatElement _uiUnragdollMaxVelocity;
        private FloatElement _uiMaxRagdollTime;
        private FloatElement _uiForceStandTime;
        private BoolElement _uiPreventUnragdollMoving;
        private BoolElement _uiResetCooldownOnDamage;
        private BoolElement _uiTwoTapDamage;
        private BoolElement _uiDownedEnabled;
        private BoolElement _uiStayRagdolledOnDeath;
        private FloatElement _uiTwoTapTimeWindow;
        private FloatElement _uiDownedDuration;
        private BoolElement _uiFallEnabled;
        private BoolElement _uiImpactEnabled;
        private BoolElement _uiLaunchEnabled;
        private BoolElement _uiSlipEnabled;
        private BoolElement _uiWallPushEnabled;
        private BoolElement _uiDynamicSizeScaling;
        private FloatElement _uiFallThresh;
        private FloatElement _uiImpactThresh;
        private FloatElement _uiLaunchThresh;
        private FloatElement _uiSlipFriction;
        private FloatElement _uiSlipVelocity;
        private FloatElement _uiWallPushVelocity;
        private BoolElement _uiImpactDamageEnabled;
        private FloatElement _uiImpactDamageMultiplier;
        private FloatElement _uiImpactDamageThreshold;
        private BoolElement _uiDragEnabled;
        private BoolElement _uiFloppyLeft;
        private BoolElement _uiFloppyRight;
        private BoolElement _uiFixEnabled;
        private BoolElement _uiFixFly;
        private BoolElement _uiFixVel;
        private BoolElement _uiFixTeleport;
        private FloatElement _uiDragStrength;
        private FloatElement _uiDragMaxForce;
        private FloatElement _uiFixVelLimit;
        private BoolElement _uiRagdollView;
        private BoolElement _uiGripBreakEnabled;
        private FloatElement _uiGripBreakDistance;
        private FloatElement _uiGripBreakTime;
        private FloatElement _uiArmStrength;
        private FloatElement _uiGripStrength;
        private FloatElement _uiTorsoStiffness;
        private BoolElement _uiWeakArms;

        /// <summary>
        /// Limp shuts the whole rig down. ArmControl ragdolls the body and legs but keeps the arms
        /// driven, and only this mode uses the torso limpness, weak arms and head assist.
        /// </summary>
        public enum RagdollMode { Limp, ArmControl }
        public enum ControllerSide { Left, Right, Both }
        /// <summary>
        /// ThumbstickPress fires on a thumbstick click. DoubleTapB needs two B presses within 0.35
        /// seconds. The keyboard key works in either mode.
        /// </summary>
        public enum InputMode { ThumbstickPress, DoubleTapB }

        // ==========================================
        // INIT
        // ==========================================
        public override void OnInitializeMelon()
        {
            // Preferences must exist before BuildBoneMenu, because every menu element reads its
            // starting value from them.
            SetupPreferences();
            BuildBoneMenu();
            // BoneLib events drive the level reset, the two-tap, downed and death logic. They are
            // removed again in OnDeinitializeMelon.
            Hooking.OnLevelLoaded += OnLevelLoaded;
            Hooking.OnPlayerDamageReceived += OnPlayerDamageReceived;
            Hooking.OnPlayerDeath += OnPlayerDeath;
            _groundLayerMask = ~(1 << 10);

            // PatchAll applies the Harmony patch classes in this assembly. A failure is only
            // logged, so the rest of the mod still runs without them.
            try
            {
                var h = new HarmonyLib.Harmony("com.draterex.ultimateragdoll");
                h.PatchAll();
                LoggerInstance.Msg("Harmony patches applied.");
            }
            catch (Exception ex) { LoggerInstance.Warning("Harmony failed: " + ex.Message); }

            LoggerInstance.Msg($"UltimateRagdoll v{Version} initialized.");
        }

        public override void OnDeinitializeMelon()
        {
            // Unsubscribes the same handlers that OnInitializeMelon added, so no BoneLib event
            // calls into an unloaded instance.
            Hooking.OnLevelLoaded -= OnLevelLoaded;
            Hooking.OnPlayerDamageReceived -= OnPlayerDamageReceived;
            Hooking.OnPlayerDeath -= OnPlayerDeath;
            _savedWeights.Clear();
        }

        private void SetupPreferences()
        {
            // Entries are stored under the category identifier, so renaming an identifier loses
            // the saved value for that entry. The defaults here are what ResetToDefault returns
            // to.
            _cat = MelonPreferences.CreateCategory("UltimateRagdoll", "Ultimate Ragdoll");
            PrefEnabled = _cat.CreateEntry("Enabled", true, "Mod Enabled");
            PrefMode = _cat.CreateEntry("RagdollMode", RagdollMode.ArmControl, "Ragdoll Mode");
            PrefSide = _cat.CreateEntry("ControllerSide", ControllerSide.Right, "Controller Side");
            PrefInputMode = _cat.CreateEntry("InputMode", InputMode.ThumbstickPress, "Input Mode");
            PrefKeyboardKey = _cat.CreateEntry("KeyboardFallbackKey", KeyCode.LeftControl, "Keyboard Key");
            PrefDropItems = _cat.CreateEntry("DropItemsOnRagdoll", true, "Drop Items");
            PrefFastExit = _cat.CreateEntry("FastExitVehicles", true, "Fast Exit Vehicles");
            PrefRagdollCooldown = _cat.CreateEntry("RagdollCooldown", 1.5f, "StandUp Cooldown");
            PrefPreventUnragdollMoving = _cat.CreateEntry("PreventUnragdollMoving", true, "Freeze Timer In Air");
            PrefUnragdollMaxVelocity = _cat.CreateEntry("UnragdollMaxVelocity", 2.5f, "Max Velocity To Stand");
            PrefResetCooldownOnDamage = _cat.CreateEntry("ResetCooldownOnDamage", true, "Reset On Damage");
            PrefMaxRagdollTime = _cat.CreateEntry("MaxRagdollTime", 8.0f, "Max Ragdoll Time");
            PrefForceStandTime = _cat.CreateEntry("ForceStandTime", 15.0f, "Force Stand Time");
            PrefTwoTapDamage = _cat.CreateEntry("TwoTapDamage", false, "Two-Tap Damage");
            PrefTwoTapTimeWindow = _cat.CreateEntry("TwoTapTimeWindow", 4.0f, "Two-Tap Window");
            PrefDownedEnabled = _cat.CreateEntry("DownedEnabled", false, "Downed Enabled");
            PrefDownedDuration = _cat.CreateEntry("DownedDuration", 6.0f, "Downed Duration");
            PrefStayRagdolledOnDeath = _cat.CreateEntry("StayRagdolledOnDeath", true, "Stay Ragdolled On Death");
            PrefFallEnabled = _cat.CreateEntry("FallEnabled", true, "Fall Enabled");
            PrefFallThresh = _cat.CreateEntry("FallThreshold", 9.0f, "Fall Threshold");
            PrefImpactEnabled = _cat.CreateEntry("ImpactEnabled", true, "Impact Enabled");
            PrefImpactThresh = _cat.CreateEntry("ImpactThreshold", 3.5f, "Impact Threshold");
            PrefLaunchEnabled = _cat.CreateEntry("LaunchEnabled", true, "Launch Enabled");
            PrefLaunchThresh = _cat.CreateEntry("LaunchThreshold", 6.0f, "Launch Threshold");
            PrefSlipEnabled = _cat.CreateEntry("SlipEnabled", true, "Slip Enabled");
            PrefSlipFriction = _cat.CreateEntry("SlipFriction", 0.25f, "Slip Friction");
            PrefSlipVelocity = _cat.CreateEntry("SlipVelocity", 2.5f, "Slip Velocity");
            PrefWallPushEnabled = _cat.CreateEntry("WallPushEnabled", true, "Wall Push Enabled");
            PrefWallPushVelocity = _cat.CreateEntry("WallPushVelocity", 2.5f, "Wall Push Velocity");
            PrefDynamicSizeScaling = _cat.CreateEntry("DynamicSizeScaling", true, "Scale Physics by Avatar Size");
            PrefImpactDamageEnabled = _cat.CreateEntry("ImpactDamageEnabled", false, "Impact Damage Enabled");
            PrefImpactDamageMultiplier = _cat.CreateEntry("ImpactDamageMultiplier", 5.0f, "Damage Multiplier");
            PrefImpactDamageThreshold = _cat.CreateEntry("ImpactDamageThreshold", 20.0f, "Damage Threshold");
            PrefDragEnabled = _cat.CreateEntry("DragEnabled", true, "Drag/Crawl Enabled");
            PrefDragStrength = _cat.CreateEntry("DragStrength", 3.0f, "Drag Strength");
            PrefDragMaxForce = _cat.CreateEntry("DragMaxForce", 50.0f, "Drag Max Force");
            PrefFloppyLeftArm = _cat.CreateEntry("FloppyLeftArm", false, "Floppy Left Arm");
            PrefFloppyRightArm = _cat.CreateEntry("FloppyRightArm", false, "Floppy Right Arm");
            PrefFixEnabled = _cat.CreateEntry("RagdollFixEnabled", true, "Ragdoll Fix Enabled");
            PrefFixFly = _cat.CreateEntry("RagdollFixFly", true, "Flight Fix");
            PrefFixVel = _cat.CreateEntry("RagdollFixVelocity", true, "Velocity Fix");
            PrefFixVelLimit = _cat.CreateEntry("RagdollFixVelLimit", 5.0f, "Velocity Limit");
            PrefFixTeleport = _cat.CreateEntry("RagdollFixTeleport", true, "Use Teleport Fix");
            PrefRagdollViewEnabled = _cat.CreateEntry("RagdollViewEnabled", false, "Ragdoll View (camera follows head)");
            PrefGripBreakEnabled = _cat.CreateEntry("GripBreakEnabled", true, "Grip Break (not dead grip)");
            PrefGripBreakDistance = _cat.CreateEntry("GripBreakDistance", 0.85f, "Grip Break Distance");
            PrefGripBreakTime = _cat.CreateEntry("GripBreakTime", 0.25f, "Grip Break Time");
            PrefGripStrength = _cat.CreateEntry("GripStrength", 1.0f, "Grip Strength (multiplies break distance)");
            PrefWeakArms = _cat.CreateEntry("WeakArmsInRagdoll", true, "Weak Arms In Ragdoll (ArmControl only)");
            PrefArmStrength = _cat.CreateEntry("RagdollArmStrength", 0.25f, "Ragdoll Arm Strength");
            PrefTorsoStiffness = _cat.CreateEntry("TorsoStiffness", 0.03f, "Torso Stiffness (0 = full ragdoll)");
        }

        // ==========================================
        // RESET + UI
        // ==========================================
        private void ResetToDefault()
        {
            // Every entry is reset and the category saved once. A new preference must be added
            // here and in RefreshUI, or it keeps its value after a reset and the menu stays stale.
            PrefEnabled.ResetToDefault(); PrefMode.ResetToDefault(); PrefSide.ResetToDefault();
            PrefInputMode.ResetToDefault(); PrefKeyboardKey.ResetToDefault();
            PrefDropItems.ResetToDefault(); PrefFastExit.ResetToDefault();
            PrefRagdollCooldown.ResetToDefault(); PrefPreventUnragdollMoving.ResetToDefault();
            PrefUnragdollMaxVelocity.ResetToDefault(); PrefResetCooldownOnDamage.ResetToDefault();
            PrefMaxRagdollTime.ResetToDefault(); PrefForceStandTime.ResetToDefault();
            PrefTwoTapDamage.ResetToDefault(); PrefTwoTapTimeWindow.ResetToDefault();
            PrefDownedEnabled.ResetToDefault(); PrefDownedDuration.ResetToDefault();
            PrefStayRagdolledOnDeath.ResetToDefault();
            PrefFallEnabled.ResetToDefault(); PrefFallThresh.ResetToDefault();
            PrefImpactEnabled.ResetToDefault(); PrefImpactThresh.ResetToDefault();
            PrefLaunchEnabled.ResetToDefault(); PrefLaunchThresh.ResetToDefault();
            PrefSlipEnabled.ResetToDefault(); PrefSlipFriction.ResetToDefault(); PrefSlipVelocity.ResetToDefault();
            PrefWallPushEnabled.ResetToDefault(); PrefWallPushVelocity.ResetToDefault();
            PrefDynamicSizeScaling.ResetToDefault();
            PrefImpactDamageEnabled.ResetToDefault(); PrefImpactDamageMultiplier.ResetToDefault(); PrefImpactDamageThreshold.ResetToDefault();
            PrefDragEnabled.ResetToDefault(); PrefDragStrength.ResetToDefault(); PrefDragMaxForce.ResetToDefault();
            PrefFloppyLeftArm.ResetToDefault(); PrefFloppyRightArm.ResetToDefault();
            PrefFixEnabled.ResetToDefault(); PrefFixFly.ResetToDefault(); PrefFixVel.ResetToDefault();
            PrefFixVelLimit.ResetToDefault(); PrefFixTeleport.ResetToDefault();
            PrefRagdollViewEnabled.ResetToDefault();
            PrefGripBreakEnabled.ResetToDefault();
            PrefGripBreakDistance.ResetToDefault();
            PrefGripBreakTime.ResetToDefault();
            PrefGripStrength.ResetToDefault();
            PrefWeakArms.ResetToDefault(); PrefArmStrength.ResetToDefault();
            PrefTorsoStiffness.ResetToDefault();
            _cat.SaveToFile(false);
            LoggerInstance.Msg("Settings reset to default.");
            // Brings the BoneMenu elements back in line with the reset values.
            RefreshUI();
        }

        private void RefreshUI()
        {
            // Copies each preference into its menu element. An exception, such as a missing
            // element, stops the copying at that point and is swallowed.
            try
            {
                _uiEnabled.Value = PrefEnabled.Value; _uiMode.Value = PrefMode.Value;
                _uiSide.Value = PrefSide.Value; _uiInputMode.Value = PrefInputMode.Value;
                _uiDropItems.Value = PrefDropItems.Value; _uiFastExit.Value = PrefFastExit.Value;
                _uiRagdollCooldown.Value = PrefRagdollCooldown.Value; _uiMaxRagdollTime.Value = PrefMaxRagdollTime.Value;
                _uiForceStandTime.Value = PrefForceStandTime.Value; _uiPreventUnragdollMoving.Value = PrefPreventUnragdollMoving.Value;
                _uiUnragdollMaxVelocity.Value = PrefUnragdollMaxVelocity.Value; _uiResetCooldownOnDamage.Value = PrefResetCooldownOnDamage.Value;
                _uiTwoTapDamage.Value = PrefTwoTapDamage.Value; _uiTwoTapTimeWindow.Value = PrefTwoTapTimeWindow.Value;
                _uiDownedEnabled.Value = PrefDownedEnabled.Value; _uiDownedDuration.Value = PrefDownedDuration.Value;
                _uiStayRagdolledOnDeath.Value = PrefStayRagdolledOnDeath.Value;
                _uiFallEnabled.Value = PrefFallEnabled.Value; _uiFallThresh.Value = PrefFallThresh.Value;
                _uiImpactEnabled.Value = PrefImpactEnabled.Value; _uiImpactThresh.Value = PrefImpactThresh.Value;
                _uiLaunchEnabled.Value = PrefLaunchEnabled.Value; _uiLaunchThresh.Value = PrefLaunchThresh.Value;
                _uiSlipEnabled.Value = PrefSlipEnabled.Value; _uiSlipFriction.Value = PrefSlipFriction.Value; _uiSlipVelocity.Value = PrefSlipVelocity.Value;
                _uiWallPushEnabled.Value = PrefWallPushEnabled.Value; _uiWallPushVelocity.Value = PrefWallPushVelocity.Value;
                _uiDynamicSizeScaling.Value = PrefDynamicSizeScaling.Value;
                _uiImpactDamageEnabled.Value = PrefImpactDamageEnabled.Value; _uiImpactDamageMultiplier.Value = PrefImpactDamageMultiplier.Value; _uiImpactDamageThreshold.Value = PrefImpactDamageThreshold.Value;
                _uiDragEnabled.Value = PrefDragEnabled.Value; _uiDragStrength.Value = PrefDragStrength.Value; _uiDragMaxForce.Value = PrefDragMaxForce.Value;
                _uiFloppyLeft.Value = PrefFloppyLeftArm.Value; _uiFloppyRight.Value = PrefFloppyRightArm.Value;
                _uiFixEnabled.Value = PrefFixEnabled.Value; _uiFixFly.Value = PrefFixFly.Value; _uiFixVel.Value = PrefFixVel.Value;
                _uiFixVelLimit.Value = PrefFixVelLimit.Value; _uiFixTeleport.Value = PrefFixTeleport.Value;
                _uiRagdollView.Value = PrefRagdollViewEnabled.Value;
                _uiGripBreakEnabled.Value = PrefGripBreakEnabled.Value;
                _uiGripBreakDistance.Value = PrefGripBreakDistance.Value;
                _uiGripBreakTime.Value = PrefGripBreakTime.Value;
                _uiGripStrength.Value = PrefGripStrength.Value;
                _uiWeakArms.Value = PrefWeakArms.Value; _uiArmStrength.Value = PrefArmStrength.Value;
                _uiTorsoStiffness.Value = PrefTorsoStiffness.Value;
            }
            catch { }
        }

        private void BuildBoneMenu()
        {
            // Each element's callback writes its preference and saves the file at once, so every
            // change survives a restart.
            var root = Page.Root.CreatePage("Ultimate Ragdoll", Color.green);
            root.CreateFunction("RESET ALL TO DEFAULT", Color.red, ResetToDefault);
            _uiEnabled = root.CreateBool("Mod Enabled", Color.green, PrefEnabled.Value, v => { PrefEnabled.Value = v; _cat.SaveToFile(false); });

            var gen = root.CreatePage("1. General Controls", Color.white);
            // Changing the mode calls ApplyFloppyArms, because weak arms only apply in ArmControl
            // mode.
            _uiMode = gen.CreateEnum("Ragdoll Mode", Color.white, PrefMode.Value, v => { PrefMode.Value = (RagdollMode)v; _cat.SaveToFile(false); ApplyFloppyArms(); });
            _uiInputMode = gen.CreateEnum("Button Mode", Color.white, PrefInputMode.Value, v => { PrefInputMode.Value = (InputMode)v; _cat.SaveToFile(false); });
            _uiSide = gen.CreateEnum("Controller Side", Color.white, PrefSide.Value, v => { PrefSide.Value = (ControllerSide)v; _cat.SaveToFile(false); });
            _uiDropItems = gen.CreateBool("Drop Items On Ragdoll", Color.white, PrefDropItems.Value, v => { PrefDropItems.Value = v; _cat.SaveToFile(false); });
            _uiFastExit = gen.CreateBool("Fast Exit Vehicles", Color.white, PrefFastExit.Value, v => { PrefFastExit.Value = v; _cat.SaveToFile(false); });

            var cd = root.CreatePage("2. Cooldowns & StandUp", Color.yellow);
            // CreateFloat takes the start value, the step, then the minimum and maximum. This
            // slider moves in 0.1 s steps from 0 to 10 s.
            _uiRagdollCooldown = cd.CreateFloat("StandUp Cooldown (Sec)", Color.white, PrefRagdollCooldown.Value, 0.1f, 0f, 10f, v => { PrefRagdollCooldown.Value = v; _cat.SaveToFile(false); });
            // These two values cap a ragdoll: after MaxRagdollTime a normal stand is always
            // allowed, and after ForceStandTime even a dead player may stand.
            _uiMaxRagdollTime = cd.CreateFloat("MAX Ragdoll Time (Force Stand)", Color.red, PrefMaxRagdollTime.Value, 1f, 2f, 30f, v => { PrefMaxRagdollTime.Value = v; _cat.SaveToFile(false); });
            _uiForceStandTime = cd.CreateFloat("FORCE Stand Time (always can stand)", Color.red, PrefForceStandTime.Value, 1f, 5f, 60f, v => { PrefForceStandTime.Value = v; _cat.SaveToFile(false); });
            _uiPreventUnragdollMoving = cd.CreateBool("Freeze Timer In Air/Moving", Color.yellow, PrefPreventUnragdollMoving.Value, v => { PrefPreventUnragdollMoving.Value = v; _cat.SaveToFile(false); });
            _uiUnragdollMaxVelocity = cd.CreateFloat("Max Velocity To StandUp", Color.white, PrefUnragdollMaxVelocity.Value, 0.5f, 0.1f, 10f, v => { PrefUnragdollMaxVelocity.Value = v; _cat.SaveToFile(false); });
            _uiResetCooldownOnDamage = cd.CreateBool("Reset Timer On Damage", Color.red, PrefResetCooldownOnDamage.Value, v => { PrefResetCooldownOnDamage.Value = v; _cat.SaveToFile(false); });

            var dmg = root.CreatePage("3. Damage & Health", Color.red);
            _uiTwoTapDamage = dmg.CreateBool("Two-Tap Damage Ragdoll", Color.white, PrefTwoTapDamage.Value, v => { PrefTwoTapDamage.Value = v; _cat.SaveToFile(false); });
            _uiTwoTapTimeWindow = dmg.CreateFloat("Two-Tap Time Window (Sec)", Color.white, PrefTwoTapTimeWindow.Value, 0.1f, 1f, 10f, v => { PrefTwoTapTimeWindow.Value = v; _cat.SaveToFile(false); });
            _uiDownedEnabled = dmg.CreateBool("Downed (Injured) Enabled", Color.red, PrefDownedEnabled.Value, v => { PrefDownedEnabled.Value = v; _cat.SaveToFile(false); });
            _uiDownedDuration = dmg.CreateFloat("Downed Duration", Color.red, PrefDownedDuration.Value, 1f, 1f, 15f, v => { PrefDownedDuration.Value = v; _cat.SaveToFile(false); });
            _uiStayRagdolledOnDeath = dmg.CreateBool("Stay Ragdolled On Death", Color.red, PrefStayRagdolledOnDeath.Value, v => { PrefStayRagdolledOnDeath.Value = v; _cat.SaveToFile(false); });
            var idmg = dmg.CreatePage("Impact Damage (Fling-style)", new Color(1f, 0.65f, 0f));
            _uiImpactDamageEnabled = idmg.CreateBool("Impact Damage Enabled", new Color(1f, 0.65f, 0f), PrefImpactDamageEnabled.Value, v => { PrefImpactDamageEnabled.Value = v; _cat.SaveToFile(false); });
            _uiImpactDamageMultiplier = idmg.CreateFloat("Damage Multiplier", Color.white, PrefImpactDamageMultiplier.Value, 0.5f, 1f, 50f, v => { PrefImpactDamageMultiplier.Value = v; _cat.SaveToFile(false); });
            _uiImpactDamageThreshold = idmg.CreateFloat("Damage Threshold", Color.white, PrefImpactDamageThreshold.Value, 1f, 1f, 100f, v => { PrefImpactDamageThreshold.Value = v; _cat.SaveToFile(false); });

            var phy = root.CreatePage("4. Auto-Ragdoll Physics", Color.cyan);
            _uiDynamicSizeScaling = phy.CreateBool("Scale Thresholds By Avatar Size", Color.green, PrefDynamicSizeScaling.Value, v => { PrefDynamicSizeScaling.Value = v; _cat.SaveToFile(false); });
            var pF = phy.CreatePage("Fall & Impact", Color.white);
            _uiFallEnabled = pF.CreateBool("Fall Enabled", Color.white, PrefFallEnabled.Value, v => { PrefFallEnabled.Value = v; _cat.SaveToFile(false); });
            _uiFallThresh = pF.CreateFloat("Fall Velocity", Color.white, PrefFallThresh.Value, 0.5f, 1f, 30f, v => { PrefFallThresh.Value = v; _cat.SaveToFile(false); });
            _uiImpactEnabled = pF.CreateBool("Impact Enabled", Color.white, PrefImpactEnabled.Value, v => { PrefImpactEnabled.Value = v; _cat.SaveToFile(false); });
            _uiImpactThresh = pF.CreateFloat("Impact Threshold", Color.white, PrefImpactThresh.Value, 0.5f, 1f, 40f, v => { PrefImpactThresh.Value = v; _cat.SaveToFile(false); });
            var pL = phy.CreatePage("Slip & Launch", Color.white);
            _uiSlipEnabled = pL.CreateBool("Slip Enabled", Color.blue, PrefSlipEnabled.Value, v => { PrefSlipEnabled.Value = v; _cat.SaveToFile(false); });
            _uiSlipFriction = pL.CreateFloat("Slip Friction", Color.blue, PrefSlipFriction.Value, 0.01f, 0f, 1f, v => { PrefSlipFriction.Value = v; _cat.SaveToFile(false); });
            _uiSlipVelocity = pL.CreateFloat("Slip Velocity", Color.blue, PrefSlipVelocity.Value, 0.5f, 1f, 10f, v => { PrefSlipVelocity.Value = v; _cat.SaveToFile(false); });
            _uiLaunchEnabled = pL.CreateBool("Launch Enabled", Color.magenta, PrefLaunchEnabled.Value, v => { PrefLaunchEnabled.Value = v; _cat.SaveToFile(false); });
            _uiLaunchThresh = pL.CreateFloat("Launch Threshold", Color.magenta, PrefLaunchThresh.Value, 0.5f, 1f, 50f, v => { PrefLaunchThresh.Value = v; _cat.SaveToFile(false); });
            var pW = phy.CreatePage("Wall Crashes", Color.white);
            _uiWallPushEnabled = pW.CreateBool("Wall Crash Enabled", Color.gray, PrefWallPushEnabled.Value, v => { PrefWallPushEnabled.Value = v; _cat.SaveToFile(false); });
            _uiWallPushVelocity = pW.CreateFloat("Wall Crash Velocity", Color.gray, PrefWallPushVelocity.Value, 0.5f, 1f, 20f, v => { PrefWallPushVelocity.Value = v; _cat.SaveToFile(false); });

            var drag = root.CreatePage("5. Crawl (Drag) System", Color.magenta);
            _uiDragEnabled = drag.CreateBool("Crawl Enabled", Color.cyan, PrefDragEnabled.Value, v => { PrefDragEnabled.Value = v; _cat.SaveToFile(false); });
            _uiDragStrength = drag.CreateFloat("Crawl Strength", Color.cyan, PrefDragStrength.Value, 0.5f, 1f, 20f, v => { PrefDragStrength.Value = v; _cat.SaveToFile(false); });
            _uiDragMaxForce = drag.CreateFloat("Crawl Max Force", Color.yellow, PrefDragMaxForce.Value, 1f, 1f, 200f, v => { PrefDragMaxForce.Value = v; _cat.SaveToFile(false); });

            var npc = root.CreatePage("6. NPC Ragdoll Tools", Color.yellow);
            // The NPC tools act on every AIBrain in the scene and use the static _savedWeights
            // table, not the player's state.
            npc.CreateFunction("Ragdoll Nearest NPC", Color.cyan, RagdollNearestNPC);
            npc.CreateFunction("Restore Nearest NPC", Color.green, RestoreNearestNPC);
            npc.CreateFunction("Ragdoll All NPCs", Color.red, RagdollAllNPCs);
            npc.CreateFunction("Restore All NPCs", Color.green, RestoreAllNPCs);

            var fix = root.CreatePage("7. Bug Fixes & Visuals", Color.blue);
            _uiFixEnabled = fix.CreateBool("Ragdoll Fix Enabled", Color.green, PrefFixEnabled.Value, v => { PrefFixEnabled.Value = v; _cat.SaveToFile(false); });
            _uiFixFly = fix.CreateBool("Flight Fix (Recommended: ON)", Color.white, PrefFixFly.Value, v => { PrefFixFly.Value = v; _cat.SaveToFile(false); });
            _uiFixVel = fix.CreateBool("Velocity Fix (Recommended: ON)", Color.white, PrefFixVel.Value, v => { PrefFixVel.Value = v; _cat.SaveToFile(false); });
            _uiFixTeleport = fix.CreateBool("Use Teleport Fix", Color.yellow, PrefFixTeleport.Value, v => { PrefFixTeleport.Value = v; _cat.SaveToFile(false); });
            _uiFixVelLimit = fix.CreateFloat("Velocity Limit", Color.yellow, PrefFixVelLimit.Value, 1f, 0f, 200f, v => { PrefFixVelLimit.Value = v; _cat.SaveToFile(false); });
            _uiFloppyLeft = fix.CreateBool("Floppy Left Arm", Color.white, PrefFloppyLeftArm.Value, v => { PrefFloppyLeftArm.Value = v; _cat.SaveToFile(false); ApplyFloppyArms(); });
            _uiFloppyRight = fix.CreateBool("Floppy Right Arm", Color.white, PrefFloppyRightArm.Value, v => { PrefFloppyRightArm.Value = v; _cat.SaveToFile(false); ApplyFloppyArms(); });

            var view = root.CreatePage("8. Ragdoll View & Grip (ArmControl)", Color.cyan);
            _uiRagdollView = view.CreateBool("Ragdoll View (camera follows head)", Color.cyan, PrefRagdollViewEnabled.Value, v => { PrefRagdollViewEnabled.Value = v; _cat.SaveToFile(false); });
            _uiGripBreakEnabled = view.CreateBool("Grip Break (ragdoll only, adaptive)", Color.green, PrefGripBreakEnabled.Value, v => { PrefGripBreakEnabled.Value = v; _cat.SaveToFile(false); });
            _uiGripBreakDistance = view.CreateFloat("Grip Break Distance (x avatar size)", Color.white, PrefGripBreakDistance.Value, 0.05f, 0.5f, 3f, v => { PrefGripBreakDistance.Value = v; _cat.SaveToFile(false); });
            _uiGripBreakTime = view.CreateFloat("Grip Break Time (Sec)", Color.white, PrefGripBreakTime.Value, 0.05f, 0.05f, 2f, v => { PrefGripBreakTime.Value = v; _cat.SaveToFile(false); });
            _uiGripStrength = view.CreateFloat("Grip Strength (higher = harder to break)", new Color(1f, 0.85f, 0.3f), PrefGripStrength.Value, 0.1f, 0.1f, 5f, v => { PrefGripStrength.Value = v; _cat.SaveToFile(false); });
            // Weak arms and arm strength also feed BuildLimp's head spring, but only when the next
            // ragdoll builds it. ApplyFloppyArms updates the hands right away.
            _uiWeakArms = view.CreateBool("Weak Arms/Head (ArmControl only)", Color.yellow, PrefWeakArms.Value, v => { PrefWeakArms.Value = v; _cat.SaveToFile(false); ApplyFloppyArms(); });
            _uiArmStrength = view.CreateFloat("Arm/Head Strength (0 = limp, 1 = normal)", Color.yellow, PrefArmStrength.Value, 0.05f, 0f, 1f, v => { PrefArmStrength.Value = v; _cat.SaveToFile(false); ApplyFloppyArms(); });
            // Torso stiffness is read only when BuildLimp runs at the start of a ragdoll, so a
            // change applies from the next ragdoll.
            _uiTorsoStiffness = view.CreateFloat("Torso Stiffness (0 = full ragdoll)", Color.yellow, PrefTorsoStiffness.Value, 0.01f, 0f, 1f, v => { PrefTorsoStiffness.Value = v; _cat.SaveToFile(false); });
            // Logs every ConfigurableJoint and Transform member of the physics rig, to help tune
            // the name matching in BuildLimp.
            view.CreateFunction("Dump Joints To Log", Color.white, DumpJoints);
        }

        // ==========================================
        // LEVEL EVENTS
        // ==========================================
        private void OnLevelLoaded(LevelInfo info)
        {
            // A new level means a new rig, so all cached joints, rigidbodies and flags are dropped
            // before _levelLoaded turns the update loops back on.
            ResetState();
            _levelLoaded = true;
            // Clearing this forces IsLocalPlayer to look up the Fusion.NetworkObject component
            // again on the new rig.
            _fusionChecked = false;
            _cachedIsProxyProp = null;
            // Three-second grace so spawning and settling into the level is not read as a crash or
            // an impact.
            _safeDamageTime = Time.time + 3f;
            _safeRagdollTime = Time.time + 3f;
            // The level title is read from info. If that throws, a plain message is logged
            // instead.
            try { LoggerInstance.Msg($"Level loaded: {info.title}"); }
            catch { LoggerInstance.Msg("Level loaded."); }
        }

        private void ResetState()
        {
            // Clears ragdoll, downed, dead, timer and velocity state so nothing carries over from
            // the previous level.
            _isDowned = false; _isDead = false; _wasRagdolled = false; _nextRagdollTime = 0f; _unragdollTime = 0f;
            _lastVelocity = Vector3.zero; _prevVelocity = Vector3.zero; _damageHits = 0; _lastDamageTime = 0f; _cachedGroundFrame = -1000;
            _savedWeights.Clear();
            _fixPending = false; _framesSinceUnragdoll = 0; _savedPelvisPos = Vector3.zero; _savedPelvisY = 0f;
            _lastImpactDamageTime = 0f;
            _jumpBuffered = false; _ragdollBuffered = false;
            _leftGripStrain = 0f; _rightGripStrain = 0f;
            _leftArmReach = 0f; _rightArmReach = 0f;
            _headRb = null; _headRbOwner = null;
            // Drops the saved joint drives without restoring them, because the joints they belong
            // to are on the old rig.
            _origDrives.Clear(); _driveJoints.Clear(); _driveK.Clear();
            _limpBuilt = false; _restoring = false; _torsoShutdown = false;
            IsPlayerRagdolled = false;
        }

        /// <summary>
        /// Returns false when there is no rig or when a Fusion.NetworkObject component on the rig
        /// reports IsProxy true. Otherwise it returns true, including when no such component exists
        /// or anything throws. The property is looked up once per level and then only read each
        /// call.
        /// </summary>
        private bool IsLocalPlayer()
        {
            try
            {
                if (BoneLib.Player.RigManager == null) return false;
                if (!_fusionChecked)
                {
                    var nob = BoneLib.Player.RigManager.GetComponent("Fusion.NetworkObject");
                    // GetProperty is called only when the component exists. The cached property
                    // stays null otherwise, and every later call skips the check.
                    if (nob != null) { _cachedIsProxyProp = nob.GetType().GetProperty("IsProxy"); }
                    _fusionChecked = true;
                }
                if (_cachedIsProxyProp != null)
                {
                    var nob = BoneLib.Player.RigManager.GetComponent("Fusion.NetworkObject");
                    if (nob != null)
                    {
                        var val = _cachedIsProxyProp.GetValue(nob);
                        if (val is bool isProxy && isProxy) return false;
                    }
                }
                return true;
            }
            catch { return true; }
        }

        /// <summary>
        /// Also rejects positions more than 10000 units from the origin (squared length above 1e8).
        /// A rig that far out is treated as broken, and no teleport or force is based on it.
        /// </summary>
        private static bool IsFinitePos(Vector3 p)
        {
            if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)) return false;
            if (float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z)) return false;
            if (p.sqrMagnitude > 100000000f) return false;
            return true;
        }

        /// <summary>
        /// Checks only for NaN and infinity with no size limit, because velocities and torques may
        /// be large and still valid.
        /// </summary>
        private static bool IsFiniteVec(Vector3 v)
        {
            if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)) return false;
            if (float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z)) return false;
            return true;
        }

        /// <summary>
        /// Casts straight down and keeps the nearest hit that is not part of the player's own
        /// hierarchy. RaycastAll does not promise sorted hits, so the minimum is found by hand.
        /// Returns false and leaves groundPos at startPos when nothing is hit.
        /// </summary>
        private bool FindGround(Vector3 startPos, float maxDistance, Transform playerRoot, out Vector3 groundPos)
        {
            groundPos = startPos;
            var hits = Physics.RaycastAll(startPos, Vector3.down, maxDistance, _groundLayerMask, QueryTriggerInteraction.Ignore);
            float closestDist = float.MaxValue;
            bool found = false;
            for (int i = 0; i < hits.Length; i++)
            {
                var hit = hits[i];
                if (hit.collider != null && hit.collider.transform.root != playerRoot)
                {
                    if (hit.distance < closestDist)
                    {
                        closestDist = hit.distance;
                        groundPos = hit.point;
                        found = true;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Decides whether the pelvis is touching or near anything other than the player, and
        /// reports that surface's dynamic friction (1 when no physics material). Three probes run
        /// in turn and stop at the first hit: an overlap sphere of radius 0.6 at the pelvis, 1 m
        /// rays in the fourteen _sphereDirections, then a 0.8 m ray down from the feet.
        /// </summary>
        private bool CheckSupported360(PhysicsRig phys, out float friction)
        {
            int frame = Time.frameCount;
            // Cache check: probed at frame 100, the calls at frames 101 and 102 reuse the result
            // and frame 103 probes again. Several fixed steps in one rendered frame therefore
            // share one probe.
            if (frame - _cachedGroundFrame < GROUND_CHECK_INTERVAL && frame > 0)
            {
                friction = _cachedFriction;
                return _cachedSupported;
            }

            friction = 1f;
            bool supported = false;
            if (phys == null || phys.m_pelvis == null)
            {
                // Missing or broken pelvis data counts as unsupported with normal friction, and is
                // cached like any other result.
                _cachedSupported = false; _cachedFriction = 1f; _cachedGroundFrame = frame;
                return false;
            }
            Vector3 sphereCenter = phys.m_pelvis.position;
            if (!IsFinitePos(sphereCenter))
            {
                _cachedSupported = false; _cachedFriction = 1f; _cachedGroundFrame = frame;
                return false;
            }
            Transform playerRoot = phys.transform.root;

            // The shared buffer holds eight colliders, so only up to eight overlaps are examined.
            // The first one outside the player's hierarchy decides both support and friction.
            int numFound = Physics.OverlapSphereNonAlloc(sphereCenter, 0.6f, _colliderBuffer, _groundLayerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < numFound; i++)
            {
                Collider col = _colliderBuffer[i];
                if (col == null || col.transform.root == playerRoot) continue;
                supported = true;
                if (col.sharedMaterial != null) friction = col.sharedMaterial.dynamicFriction;
                break;
            }

            if (!supported)
            {
                for (int i = 0; i < _sphereDirections.Length; i++)
                {
                    var hits = Physics.RaycastAll(sphereCenter, _sphereDirections[i], 1.0f, _groundLayerMask, QueryTriggerInteraction.Ignore);
                    for (int h = 0; h < hits.Length; h++)
                    {
                        if (hits[h].collider != null && hits[h].collider.transform.root != playerRoot)
                        {
                            supported = true;
                            if (hits[h].collider.sharedMaterial != null) friction = hits[h].collider.sharedMaterial.dynamicFriction;
                            break;
                        }
                    }
                    if (supported) break;
                }
            }

            if (!supported && phys.feet != null)
            {
                Vector3 feetPos = phys.feet.transform.position;
                var hits = Physics.RaycastAll(feetPos, Vector3.down, 0.8f, _groundLayerMask, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits.Length; h++)
                {
                    if (hits[h].collider != null && hits[h].collider.transform.root != playerRoot)
                    {
                        supported = true;
                        if (hits[h].collider.sharedMaterial != null) friction = hits[h].collider.sharedMaterial.dynamicFriction;
                        break;
                    }
                }
            }

            _cachedSupported = supported;
            _cachedFriction = friction;
            _cachedGroundFrame = frame;
            return supported;
        }

        /// <summary>
        /// Stricter ground test used only for the fall trigger. It casts 1.2 m straight down from
        /// the pelvis, then 1 m along four downward diagonals, and ignores walls, which
        /// CheckSupported360 would count.
        /// </summary>
        private bool CheckGroundBelow(PhysicsRig phys)
        {
            if (phys == null || phys.m_pelvis == null) return false;
            Vector3 start = phys.m_pelvis.position;
            if (!IsFinitePos(start)) return false;
            Transform pRoot = phys.transform.root;
            var hits = Physics.RaycastAll(start, Vector3.down, 1.2f, _groundLayerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits.Length; i++) if (hits[i].collider != null && hits[i].collider.transform.root != pRoot) return true;
            Vector3[] dirs = { new Vector3(0.5f, -1f, 0f).normalized, new Vector3(-0.5f, -1f, 0f).normalized, new Vector3(0f, -1f, 0.5f).normalized, new Vector3(0f, -1f, -0.5f).normalized };
            for (int i = 0; i < dirs.Length; i++)
            {
                hits = Physics.RaycastAll(start, dirs[i], 1.0f, _groundLayerMask, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits.Length; h++) if (hits[h].collider != null && hits[h].collider.transform.root != pRoot) return true;
            }
            return false;
        }

        /// <summary>
        /// A hand's attached object counts when it or any ancestor has "nimbus" in its name.
        /// HandleAutoRagdoll then skips all automatic ragdolls.
        /// </summary>
        private bool IsHoldingNimbus(PhysicsRig phys)
        {
            try
            {
                if (phys.leftHand != null && IsNimbusObject(phys.leftHand.m_CurrentAttachedGO)) return true;
                if (phys.rightHand != null && IsNimbusObject(phys.rightHand.m_CurrentAttachedGO)) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Walks from the attached object up through every parent, comparing names
        /// case-insensitively.
        /// </summary>
        internal static bool IsNimbusObject(GameObject attachedGO)
        {
            if (attachedGO == null) return false;
            for (Transform t = attachedGO.transform; t != null; t = t.parent)
            {
                if (t.name.IndexOf("nimbus", System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest active NPC that has a PuppetMaster, or null. Squared distances are
        /// compared, which gives the same order as real distances without square roots.
        /// </summary>
        private static AIBrain GetClosestBrain(Il2CppArrayBase<AIBrain> brains, Vector3 playerPos)
        {
            AIBrain closest = null;
            float minDist = float.MaxValue;
            if (brains == null) return null;
            for (int i = 0; i < brains.Length; i++)
            {
                AIBrain brain = brains[i];
                if (brain == null || brain.puppetMaster == null) continue;
                if (!brain.gameObject.activeInHierarchy) continue;
                float d = Vector3.SqrMagnitude(playerPos - brain.transform.position);
                if (d < minDist) { minDist = d; closest = brain; }
            }
            return closest;
        }

        /// <summary>
        /// Cuts muscle weight to zero so the PuppetMaster lets the body go limp. It then disables
        /// every Behaviour under the NPC's root, inactive ones included, whose type name contains
        /// "Animator". The weight is saved only if none is stored yet, so a repeat call keeps the
        /// real value.
        /// </summary>
        private static void RagdollBrain(AIBrain brain)
        {
            if (brain == null || brain.puppetMaster == null) return;
            PuppetMaster pm = brain.puppetMaster;
            int id = pm.GetInstanceID();
            if (!_savedWeights.ContainsKey(id)) _savedWeights[id] = pm.muscleWeight;
            pm.muscleWeight = 0f;
            var animators = brain.transform.root.GetComponentsInChildren<Behaviour>(true);
            if (animators != null) for (int i = 0; i < animators.Length; i++)
            {
                var b = animators[i];
                if (b != null && b.GetType().Name.Contains("Animator")) b.enabled = false;
            }
        }

        /// <summary>
        /// Undoes RagdollBrain: restores the saved muscle weight, or uses 1 when none was saved,
        /// and re-enables the same Animator-named behaviours.
        /// </summary>
        private static void RestoreBrain(AIBrain brain)
        {
            if (brain == null || brain.puppetMaster == null) return;
            PuppetMaster pm = brain.puppetMaster;
            int id = pm.GetInstanceID();
            if (_savedWeights.TryGetValue(id, out float w)) { pm.muscleWeight = w; _savedWeights.Remove(id); }
            else pm.muscleWeight = 1f;
            var animators = brain.transform.root.GetComponentsInChildren<Behaviour>(true);
            if (animators != null) for (int i = 0; i < animators.Length; i++)
            {
                var b = animators[i];
                if (b != null && b.GetType().Name.Contains("Animator")) b.enabled = true;
            }
        }

        // ==========================================
        // NPC TOOLS
        // ==========================================
        private static void RagdollNearestNPC()
        {
            // Uses the player's pelvis position as the reference point. Any exception is logged as
            // a warning instead of reaching BoneMenu.
            try
            {
                if (BoneLib.Player.RigManager == null || BoneLib.Player.RigManager.physicsRig == null) return;
                Vector3 playerPos = BoneLib.Player.RigManager.physicsRig.m_pelvis.position;
                var brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
                AIBrain closest = GetClosestBrain(brains, playerPos);
                if (closest != null)
                {
                    RagdollBrain(closest);
                    BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification { Title = "NPC", Message = "Ragdolled!", Type = NotificationType.Success, PopupLength = 2f });
                }
                else BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification { Title = "NPC", Message = "No NPCs found.", Type = NotificationType.Warning, PopupLength = 2f });
            }
            catch (Exception ex) { MelonLogger.Warning("RagdollNearestNPC: " + ex.Message); }
        }

        private static void RestoreNearestNPC()
        {
            try
            {
                if (BoneLib.Player.RigManager == null || BoneLib.Player.RigManager.physicsRig == null) return;
                Vector3 playerPos = BoneLib.Player.RigManager.physicsRig.m_pelvis.position;
                var brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
                AIBrain closest = GetClosestBrain(brains, playerPos);
                if (closest != null)
                {
                    RestoreBrain(closest);
                    BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification { Title = "NPC", Message = "Restored!", Type = NotificationType.Success, PopupLength = 2f });
                }
                else BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification { Title = "NPC", Message = "No NPCs found.", Type = NotificationType.Warning, PopupLength = 2f });
            }
            catch (Exception ex) { MelonLogger.Warning("RestoreNearestNPC: " + ex.Message); }
        }

        private static void RagdollAllNPCs()
        {
            try
            {
                // Counts and ragdolls only active NPCs with a PuppetMaster, so the notification
                // reports how many actually changed.
                var brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
                if (brains == null || brains.Length == 0) { BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification { Title = "NPC", Message = "No NPCs.", Type = NotificationType.Warning, PopupLength = 2f }); return; }
                int count = 0;
                for (int i = 0; i < brains.Length; i++) { var b = brains[i]; if (b != null && b.puppetMaster != null && b.gameObject.activeInHierarchy) { RagdollBrain(b); count++; } }
                BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification { Title = "NPC", Message = $"Ragdolled {count}!", Type = NotificationType.Success, PopupLength = 2f });
            }
            catch (Exception ex) { MelonLogger.Warning("RagdollAllNPCs: " + ex.Message); }
        }

        private static void RestoreAllNPCs()
        {
            try
            {
                var brains = UnityEngine.Object.FindObjectsOfType<AIBrain>();
                if (brains == null || brains.Length == 0) return;
                int count = 0;
                // Unlike the ragdoll-all loop this does not skip inactive NPCs. Clearing
                // _savedWeights afterwards also drops entries for NPCs that no longer exist.
                for (int i = 0; i < brains.Length; i++) { var b = brains[i]; if (b != null && b.puppetMaster != null) { RestoreBrain(b); count++; } }
                _savedWeights.Clear();
                BoneLib.Notifications.Notifier.Send(new BoneLib.Notifications.Notification { Title = "NPC", Message = $"Restored {count}!", Type = NotificationType.Success, PopupLength = 2f });
            }
            catch (Exception ex) { MelonLogger.Warning("RestoreAllNPCs: " + ex.Message); }
        }

        // ==========================================
        // INPUT
        // ==========================================
        private bool CheckJumpInput()
        {
            // Space and joystick button 0 are checked before the VR controllers, so a jump from
            // any source can trigger a stand-up.
            if (Input.GetKeyDown(KeyCode.Space)) return true;
            if (Input.GetKeyDown(KeyCode.JoystickButton0)) return true;
            try
            {
                if (BoneLib.Player.RightController != null && BoneLib.Player.RightController.GetAButtonDown()) return true;
                if (BoneLib.Player.LeftController != null && BoneLib.Player.LeftController.GetAButtonDown()) return true;
            }
            catch { }
            return false;
        }

        private bool CheckRagdollInput()
        {
            // The keyboard key triggers a ragdoll whatever the input mode or controller side.
            if (Input.GetKeyDown(PrefKeyboardKey.Value)) return true;
            bool input = false;
            try
            {
                BaseController r = BoneLib.Player.RightController, l = BoneLib.Player.LeftController;
                if (PrefInputMode.Value == InputMode.ThumbstickPress)
                {
                    // With side Both, either thumbstick click counts.
                    if ((PrefSide.Value == ControllerSide.Right || PrefSide.Value == ControllerSide.Both) && r != null) input |= r.GetThumbStickDown();
                    if ((PrefSide.Value == ControllerSide.Left || PrefSide.Value == ControllerSide.Both) && l != null) input |= l.GetThumbStickDown();
                }
                else if (PrefInputMode.Value == InputMode.DoubleTapB)
                {
                    bool bDown = false;
                    if ((PrefSide.Value == ControllerSide.Right || PrefSide.Value == ControllerSide.Both) && r != null) bDown |= r.GetBButtonDown();
                    if ((PrefSide.Value == ControllerSide.Left || PrefSide.Value == ControllerSide.Both) && l != null) bDown |= l.GetBButtonDown();
                    float now = Time.unscaledTime;
                    // A second B press within 0.35 s of the first returns true. Any second press,
                    // in time or not, disarms the sequence. Example: presses at 10.00 and 10.20
                    // give 0.20 <= 0.35, so the player ragdolls. unscaledTime keeps the window the
                    // same during slow motion.
                    if (bDown && _doubleTapReady) { if (now - _lastInputTime <= 0.35f) input = true; _doubleTapReady = false; _lastInputTime = 0f; }
                    else if (bDown) { _lastInputTime = now; _doubleTapReady = true; }
                    else if (now - _lastInputTime > 0.35f) { _doubleTapReady = false; _lastInputTime = 0f; }
                }
            }
            catch { }
            return input;
        }

        // ==========================================
        // UPDATE
        // ==========================================
        public override void OnUpdate()
        {
            // OnUpdate handles input and stand-up decisions only; physics triggers run in
            // OnFixedUpdate. Every guard returns before any buffered input is read.
            if (!PrefEnabled.Value || !_levelLoaded) return;
            if (!IsLocalPlayer()) return;
            if (BoneLib.Player.RigManager == null) return;
            RigManager rig = BoneLib.Player.RigManager;
            PhysicsRig phys = rig.physicsRig;
            if (phys == null) return;

            if (CheckRagdollInput()) _ragdollBuffered = true;
            if (CheckJumpInput()) _jumpBuffered = true;

            // The state is read from the rig each frame, so ragdolls started by the game or other
            // code are handled too.
            bool isRagdolled = IsRagdolled(phys);
            IsPlayerRagdolled = isRagdolled;

            // Escape path: after ForceStandTime in ragdoll, any ragdoll or jump press stands the
            // player up even if dead or downed, unless seated. It runs before HandleRespawn and
            // the _isDead check so neither can block it.
            if (isRagdolled && rig.activeSeat == null && (_ragdollBuffered || _jumpBuffered))
            {
                float ragTime = Time.time - _ragdollStartTime;
                if (ragTime >= PrefForceStandTime.Value)
                {
                    _ragdollBuffered = false;
                    _jumpBuffered = false;
                    _isDead = false;
                    _isDowned = false;
                    UnragdollRig(rig);
                    return;
                }
            }

            // Runs before the _isDead return so that a dead player whose health comes back can
            // still recover.
            HandleRespawn(rig, phys, isRagdolled);

            // A dead player's buffered presses stay latched and are handled once _isDead clears.
            if (_isDead) return;

            // The ragdoll press wins over a jump in the same frame. A jump only tries to stand and
            // never starts a ragdoll.
            if (_ragdollBuffered)
            {
                _ragdollBuffered = false;
                ProcessRagdollInput(rig, phys, isRagdolled);
            }
            else if (_jumpBuffered && isRagdolled)
            {
                _jumpBuffered = false;
                if (CanUnragdoll(phys)) UnragdollRig(rig);
            }
            else
            {
                // A jump press while standing is discarded so it cannot trigger a stand-up in a
                // later ragdoll.
                if (_jumpBuffered) _jumpBuffered = false;

                // Mounted on a seat/vehicle → don't stand up even if supported
                if (rig.activeSeat != null) return;

                // Downed players stand up by themselves once DownedDuration has passed, still
                // subject to CanUnragdoll.
                if (_isDowned)
                {
                    if (Time.time - _downedStartTime >= PrefDownedDuration.Value)
                    {
                        if (CanUnragdoll(phys)) UnragdollRig(rig);
                    }
                }
            }
        }

        /// <summary>
        /// Late in every frame, while ArmControl limpness is built and no restore ramp is running,
        /// the scaled drives are written again from the saved originals. The camera alignment runs
        /// after that.
        /// </summary>
        public override void OnLateUpdate()
        {
            if (!PrefEnabled.Value || !_levelLoaded) return;
            if (IsPlayerRagdolled && PrefMode.Value == RagdollMode.ArmControl && _limpBuilt && !_restoring)
            {
                var phys = BoneLib.Player.PhysicsRig;
                if (phys != null && phys.m_pelvis != null)
                {
                    if (IsFinitePos(phys.m_pelvis.position)) ReapplyLimp();
                }
            }
            if (PrefRagdollViewEnabled.Value) ApplyRagdollView();
        }

        /// <summary>
        /// Moves the controller rig root so the tracked headset lines up with the physics head. The
        /// view then follows the ragdoll's head in position and rotation. It is skipped when
        /// paused, for remote players, when not ragdolled and when seated.
        /// </summary>
        private void ApplyRagdollView()
        {
            try
            {
                RigManager rig = BoneLib.Player.RigManager;
                if (rig == null) return;
                if (Time.timeScale <= 0f) return;
                if (!IsLocalPlayer()) return;

                PhysicsRig phys = rig.physicsRig;
                if (phys == null) return;
                if (!(phys.torso.shutdown || !phys.ballLocoEnabled) || rig.activeSeat) return;

                OpenControllerRig controller = rig.controllerRig.TryCast<OpenControllerRig>();
                if (controller == null) return;

                Transform trackedHead = controller.m_head.transform;
                Transform controllerRoot = controller.transform;
                Transform physHead = phys.m_head;
                if (trackedHead == null || physHead == null) return;
                if (!IsFinitePos(physHead.position)) return;
                if (!IsFinitePos(trackedHead.position)) return;

                // The root is first reset to identity, so the tracked head's world rotation equals
                // its rotation relative to the root. The next rotation, physics head times the
                // inverse of that, then brings the tracked head exactly onto the physics head.
                controllerRoot.localPosition = Vector3.zero;
                controllerRoot.localRotation = Quaternion.identity;
                controllerRoot.rotation = Quaternion.identity;
                controllerRoot.rotation = physHead.rotation * Quaternion.Inverse(trackedHead.rotation);
                // A translation by the remaining offset puts the tracked head on the physics
                // head's position.
                controllerRoot.position += physHead.position - trackedHead.position;
            }
            catch { }
        }

        /// <summary>
        /// Ends the downed or dead state once health is back to at least 90 percent of max (for
        /// example 90 of 100). It stands the player up if still ragdolled and starts a three-second
        /// grace for damage and auto-ragdoll.
        /// </summary>
        private void HandleRespawn(RigManager rig, PhysicsRig phys, bool isRagdolled)
        {
            if (rig.health == null) return;
            bool needsRecover = _isDead || _isDowned;
            bool healthyNow = rig.health.curr_Health >= rig.health.max_Health * 0.9f;

            if (needsRecover && healthyNow)
            {
                // Waits four seconds after death so the game's own death handling is not cut short
                // by full health.
                if (_isDead && Time.time - _deathTime < 4.0f) return;

                _isDead = false; _isDowned = false; _unragdollTime = 0f;
                _safeDamageTime = Time.time + 3f;
                _safeRagdollTime = Time.time + 3f;
                // Seeds both velocity entries with the current velocity so the first acceleration
                // after recovery is near zero and does not look like a crash.
                if (phys != null) { _lastVelocity = phys.wholeBodyVelocity; _prevVelocity = phys.wholeBodyVelocity; }
                if (isRagdolled) UnragdollRig(rig);
            }
        }

        /// <summary>
        /// Handles a ragdoll press. Seated with Fast Exit on, it leaves the seat and ragdolls if
        /// the cooldown allows. Seated otherwise, it ignores the press. Ragdolled, it stands if
        /// CanUnragdoll allows. Standing, it ragdolls once _nextRagdollTime has passed.
        /// </summary>
        private void ProcessRagdollInput(RigManager rig, PhysicsRig phys, bool isRagdolled)
        {
            if (rig.activeSeat != null && PrefFastExit.Value)
            {
                // EgressRig is called before ExecuteRagdoll so the body leaves the seat before it
                // goes limp. A failure to leave still lets the ragdoll run.
                try { rig.activeSeat.EgressRig(true); } catch { }
                if (Time.time >= _nextRagdollTime) ExecuteRagdoll(rig);
                return;
            }

            if (rig.activeSeat != null)
            {
                return;
            }

            if (isRagdolled)
            {
                if (CanUnragdoll(phys)) UnragdollRig(rig);
            }
            else if (Time.time >= _nextRagdollTime)
            {
                ExecuteRagdoll(rig);
            }
        }

        // ==========================================
        // FIXED UPDATE
        // ==========================================
        public override void OnFixedUpdate()
        {
            // Physics-rate work: transition tracking, the post-stand fix, grip breaking, limpness,
            // damage and auto-ragdoll detection all run at the fixed step.
            if (!PrefEnabled.Value || !_levelLoaded) return;
            if (!IsLocalPlayer()) return;
            if (BoneLib.Player.RigManager == null) return;
            RigManager rig = BoneLib.Player.RigManager;
            PhysicsRig phys = rig.physicsRig;
            if (phys == null) return;

            // Runs before the seat check so a torso restore ramp still finishes while the player
            // is seated.
            UpdateRestoreRamp();
            // While mounted/seated, do NOTHING — no ragdoll, no arm mod, no grip break — but keep
            // the velocity history fresh so leaving the seat is not read as a crash.
            if (rig.activeSeat != null)
            {
                Vector3 seatVel = phys.wholeBodyVelocity;
                if (IsFiniteVec(seatVel)) { _prevVelocity = _lastVelocity; _lastVelocity = seatVel; }
                return;
            }
            bool isRagdolled = IsRagdolled(phys);
            IsPlayerRagdolled = isRagdolled;
            // Must run before the ragdolled branch so entering ragdoll records _ragdollStartTime
            // and clears _torsoShutdown before the torso logic reads them.
            HandleRagdollFix(rig, phys, isRagdolled);
            if (PrefGripBreakEnabled.Value && !_isDead) HandleGripBreak(rig, phys, isRagdolled);

            if (isRagdolled)
            {
                // A non-finite velocity returns before the history update, so one bad step cannot
                // poison _lastVelocity.
                Vector3 rawVel = phys.wholeBodyVelocity;
                if (!IsFiniteVec(rawVel))
                {
                    return;
                }
                // Per-step velocity change. Example: moving at (0,0,6) and then (0,0,1) gives an
                // accel of magnitude 5, which is passed to TryApplyImpactDamage below.
                Vector3 accel = rawVel - _lastVelocity;
                if (!IsFiniteVec(accel)) accel = Vector3.zero;
                _prevVelocity = _lastVelocity;
                _lastVelocity = rawVel;

                // Set on every ragdolled step as well as in ExecuteRagdoll, so weak arms also
                // apply to ragdolls started by other code.
                _weakArmsActive = true;
                ApplyFloppyArms();

                if (PrefMode.Value == RagdollMode.ArmControl)
                {
                    // TryShutdownTorso runs once per ragdoll, while the limp drives and head
                    // assist run on every step.
                    if (!_torsoShutdown)
                    {
                        TryShutdownTorso(phys);
                        _torsoShutdown = true;
                    }
                    ApplyTorsoLimp(phys);
                    AssistHeadRotation(rig, phys);
                }

                if (!_isDead)
                {
                    TryApplyImpactDamage(rig, accel.magnitude);
                    if (PrefDragEnabled.Value) HandleDrag(phys);
                    // Freeze Timer: while unsupported or faster than UnragdollMaxVelocity, the
                    // stand-up unlock is pushed to now + cooldown, but never past start +
                    // MaxRagdollTime. Example: start 10, cooldown 1.5, max 8, moving at t = 17
                    // gives min(18.5, 18) = 18.
                    if (PrefPreventUnragdollMoving.Value)
                    {
                        float ragTime = Time.time - _ragdollStartTime;
                        if (ragTime < PrefMaxRagdollTime.Value)
                        {
                            bool onGround = CheckSupported360(phys, out _);
                            float vel = rawVel.magnitude;
                            if (!onGround || vel > PrefUnragdollMaxVelocity.Value)
                            {
                                float desiredExtend = Time.time + PrefRagdollCooldown.Value;
                                float hardCap = _ragdollStartTime + PrefMaxRagdollTime.Value;
                                _unragdollTime = Mathf.Min(desiredExtend, hardCap);
                            }
                        }
                    }
                }
            }
            else if (!_isDead)
            {
                // Auto-ragdoll reads _lastVelocity before it is overwritten below. Reversing these
                // steps would make every acceleration zero.
                if (Time.time >= _nextRagdollTime) HandleAutoRagdoll(rig, phys);
                // Keep velocity history fresh even when not ragdolled or cooling down (avoids crashy accel on first ragdoll frame)
                _prevVelocity = _lastVelocity;
                Vector3 v = phys.wholeBodyVelocity;
                if (IsFiniteVec(v)) _lastVelocity = v;
            }
        }

        /// <summary>
        /// ArmControl only: a damped torque turns the ragdoll head toward the headset's rotation.
        /// With weak arms the ragdoll does not simply ignore where the player looks.
        /// </summary>
        private void AssistHeadRotation(RigManager rig, PhysicsRig phys)
        {
            if (PrefMode.Value != RagdollMode.ArmControl) return;
            if (phys == null || phys.m_head == null) return;

            if (_headRbOwner != phys.m_head)
            {
                _headRbOwner = phys.m_head;
                _headRb = GetRb(phys.m_head);
            }
            Rigidbody headRb = _headRb;
            if (headRb == null || headRb.isKinematic) return;

            Transform controllerHead = null;
            try { if (rig.ControllerRig != null) controllerHead = rig.ControllerRig.m_head; } catch { }
            if (controllerHead == null) return;

            // Without weak arms strength is 1, which returns at once. Otherwise it is raised to at
            // least 0.1 so even arm strength 0 keeps a small pull.
            float strength = Mathf.Clamp01(PrefWeakArms.Value ? PrefArmStrength.Value : 1f);
            if (strength >= 0.999f) return;       // full strength → let ragdoll move the head freely
            strength = Mathf.Max(strength, 0.1f); // keep a little assist so the face doesn't skyward-lock

            Vector3 ragPos = phys.m_head.position;
            Vector3 trackedHeadPos = controllerHead.position;
            if (!IsFinitePos(ragPos) || !IsFinitePos(trackedHeadPos)) return;

            // Rotation that takes the physics head onto the tracked head. ToAngleAxis gives 0 to
            // 360 degrees, so angles above 180 are mapped to the equal negative turn and clamped
            // to plus or minus 75.
            Quaternion delta = controllerHead.rotation * Quaternion.Inverse(phys.m_head.rotation);
            delta.ToAngleAxis(out float angle, out Vector3 axis);
            if (float.IsNaN(angle) || float.IsInfinity(angle)) return;
            if (!IsFiniteVec(axis)) return;
            if (axis.sqrMagnitude < 0.0001f) return;
            if (angle > 180f) angle -= 360f;
            angle = Mathf.Clamp(angle, -75f, 75f);

            const float kBase = 35f;
            // Spring term. Example: 30 degrees at strength 0.25 gives 0.524 rad * 35 * 0.25, about
            // 4.6, under the cap of 15.
            Vector3 torque = axis.normalized * (angle * Mathf.Deg2Rad * kBase * strength);
            torque = Vector3.ClampMagnitude(torque, 15f);

            Vector3 angVel = headRb.angularVelocity;
            if (!IsFiniteVec(angVel)) return;
            angVel = Vector3.ClampMagnitude(angVel, 20f);
            // The current spin, clamped to 20, is subtracted four times as damping so the head
            // settles instead of swinging. Acceleration mode makes the result independent of head
            // mass.
            Vector3 pdTorque = torque - angVel * 4f;
            if (!IsFiniteVec(pdTorque)) return;
            headRb.AddTorque(pdTorque, ForceMode.Acceleration);
        }

        /// <summary>
        /// Finds the rigidbody moving a transform: on the transform, then on an ancestor, then on a
        /// child. Returns null if none is found or anything throws.
        /// </summary>
        private static Rigidbody GetRb(Transform t)
        {
            if (t == null) return null;
            try
            {
                Rigidbody rb = t.GetComponent<Rigidbody>();
                if (rb != null) return rb;
                rb = t.GetComponentInParent<Rigidbody>();
                if (rb != null) return rb;
                rb = t.GetComponentInChildren<Rigidbody>();
                return rb;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs on every non-seated step, ragdolled or not, so the arm reach of each hand keeps
        /// being learned. The break distance is GripBreakDistance * avatar scale * max(0.1,
        /// GripStrength), for example 0.85 * 1 * 1 = 0.85 m from the chest (or the pelvis when
        /// there is no chest).
        /// </summary>
        private void HandleGripBreak(RigManager rig, PhysicsRig phys, bool isRagdolled)
        {
            try
            {
                // If a hand is farther from the chest than its normal arm length
                // (when ragdolled), the held item slips out.
                Transform anchor = phys.m_chest != null ? phys.m_chest : phys.m_pelvis;
                if (anchor == null) return;
                float playerScale = GetPlayerScale(rig);
                float dist = PrefGripBreakDistance.Value * playerScale * Mathf.Max(0.1f, PrefGripStrength.Value);
                Vector3 anchorPos = anchor.position;
                if (!IsFinitePos(anchorPos)) return;
                CheckHandGrip(phys.leftHand, anchorPos, dist, isRagdolled, ref _leftGripStrain, ref _leftArmReach);
                CheckHandGrip(phys.rightHand, anchorPos, dist, isRagdolled, ref _rightGripStrain, ref _rightArmReach);
            }
            catch { }
        }

        /// <summary>
        /// Empty hands only grow the learned reach. Holding hands break their grip when, while
        /// ragdolled, they stay beyond max(baseDist, reach * 1.35) for GripBreakTime. Strain builds
        /// at one fixed step per step beyond that limit and drains twice as fast inside it.
        /// </summary>
        private void CheckHandGrip(Hand hand, Vector3 anchorPos, float baseDist, bool isRagdolled, ref float strain, ref float reach)
        {
            try
            {
                if (hand == null) { strain = 0f; return; }
                Vector3 handPos = hand.transform.position;
                if (!IsFinitePos(handPos)) { strain = 0f; return; }
                float currDist = Vector3.Distance(handPos, anchorPos);
                if (float.IsNaN(currDist) || float.IsInfinity(currDist)) { strain = 0f; return; }

                if (!hand.HasAttachedObject())
                {
                    // Empty hand: remember how far it naturally reaches
                    strain = 0f;
                    // Reach only grows, up to the widest empty-hand distance seen since the level
                    // loaded.
                    if (currDist > reach) reach = currDist;
                    return;
                }

                // Grips only break while ragdolled.
                if (!isRagdolled)
                {
                    strain = 0f;
                    return;
                }

                // While ragdolled the arms overextend past their normal reach.
                // Give the break a generous buffer beyond the captured reach so
                // normal ragdoll arm-sway doesn't drop the held item.
                float effectiveDist = Mathf.Max(baseDist, reach * ARM_REACH_MARGIN);

                // Example: reach 0.7 gives an effective distance of max(0.85, 0.945) = 0.945 m.
                // With a 0.02 s step and a 0.25 s break time, about 13 steps in a row past that
                // distance drop the item.
                if (currDist > effectiveDist)
                {
                    strain += Time.fixedDeltaTime;
                    if (strain >= PrefGripBreakTime.Value)
                    {
                        ForceDrop(hand);
                        strain = 0f;
                    }
                }
                else
                {
                    strain = Mathf.Max(0f, strain - Time.fixedDeltaTime * 2f);
                }
            }
            catch { strain = 0f; }
        }

        /// <summary>
        /// Ragdolled means the torso is shut down or ball locomotion is off. An exception counts as
        /// standing.
        /// </summary>
        private bool IsRagdolled(PhysicsRig phys)
        {
            try
            {
                if (phys == null) return false;
                bool tOff = phys.torso != null && phys.torso.shutdown;
                bool lOff = !phys.ballLocoEnabled;
                return tOff || lOff;
            }
            catch { return false; }
        }

        /// <summary>
        /// The force-stand check comes before the _isDead check, so after ForceStandTime even a
        /// dead player may stand. Otherwise a dead player must wait for HandleRespawn.
        /// MaxRagdollTime is the later hard cap for everyone else.
        /// </summary>
        private bool CanUnragdoll(PhysicsRig phys)
        {
            float ragTime = Time.time - _ragdollStartTime;
            if (ragTime >= PrefForceStandTime.Value) return true;
            if (_isDead) return false;
            if (ragTime >= PrefMaxRagdollTime.Value) return true; // HARD CAP: always allow stand up
            return Time.time >= _unragdollTime;
        }

        /// <summary>
        /// Watches for ragdoll transitions. Entering records the start time. Leaving restores the
        /// torso drives and the arm strength, and may arm the post-stand fix. With no transition,
        /// an armed fix is advanced one step.
        /// </summary>
        private void HandleRagdollFix(RigManager rig, PhysicsRig phys, bool isRagdolled)
        {
            if (_wasRagdolled == isRagdolled)
            {
                if (_fixPending) ProcessFix(rig, phys);
            }
            else
            {
                if (!_wasRagdolled && isRagdolled)
                {
                    _ragdollStartTime = Time.time;
                    _fixPending = false;
                    _framesSinceUnragdoll = 0;
                    _torsoShutdown = false;
                }
                else if (_wasRagdolled && !isRagdolled)
                {
                    RestoreTorsoJoints();
                    _torsoShutdown = false;
                    _weakArmsActive = false;
                    ApplyFloppyArms();
                    // If UnragdollRig already armed the fix it is not re-armed, so this covers
                    // stand-ups by other means. With Velocity Fix on, the fix is skipped when the
                    // body moves faster than the limit.
                    if (!_fixPending && PrefFixEnabled.Value)
                    {
                        float velMagnitude = phys.wholeBodyVelocity.magnitude;
                        bool wasHighVel = velMagnitude > PrefFixVelLimit.Value;
                        bool doFix = !PrefFixVel.Value || !wasHighVel;

                        if (doFix)
                        {
                            // Avatar height, with 1.8 m when unknown. Example: 1.8 m searches 2.7
                            // m down for ground, and with none found uses a point 0.81 m below the
                            // pelvis.
                            float h = (rig.avatar != null && rig.avatar.height > 0.1f) ? rig.avatar.height : 1.8f;
                            Vector3 pPos = phys.m_pelvis != null ? phys.m_pelvis.position : phys.transform.position;
                            if (!IsFinitePos(pPos))
                            {
                                _fixPending = false;
                                // An invalid pelvis still records the new state before returning,
                                // or the leaving transition would be seen again on the next step.
                                _wasRagdolled = isRagdolled;
                                return;
                            }
                            if (FindGround(pPos, h * 1.5f, phys.transform.root, out Vector3 gPos))
                            {
                                _savedPelvisPos = gPos;
                            }
                            else
                            {
                                float standingHeightOffset = h * 0.45f;
                                _savedPelvisPos = (pPos - new Vector3(0, standingHeightOffset, 0));
                            }
                            _savedPelvisY = _savedPelvisPos.y;
                            _fixPending = true;
                            _framesSinceUnragdoll = 0;
                        }
                    }
                }
                _wasRagdolled = isRagdolled;
            }
        }

        /// <summary>
        /// Runs on the fixed steps after a stand-up. Steps 1 to 6 zero every rigidbody velocity
        /// and, with the teleport fix, move the rig to the saved ground point. Step 7 disarms the
        /// fix.
        /// </summary>
        private void ProcessFix(RigManager rig, PhysicsRig phys)
        {
            _framesSinceUnragdoll++;
            if (_framesSinceUnragdoll >= 1 && _framesSinceUnragdoll <= 6)
            {
                if (PrefFixEnabled.Value)
                {
                    ZeroVelocities(phys);
                    if (PrefFixTeleport.Value && IsFinitePos(_savedPelvisPos))
                    {
                        rig.Teleport(_savedPelvisPos, true);
                    }
                }
            }
            else _fixPending = false;
        }

        /// <summary>
        /// Stops every non-kinematic rigidbody in the physics rig, linear and angular, so leftover
        /// ragdoll momentum does not carry into standing.
        /// </summary>
        private void ZeroVelocities(PhysicsRig phys)
        {
            if (phys == null) return;
            try
            {
                var rbs = phys.GetComponentsInChildren<Rigidbody>();
                for (int i = 0; i < rbs.Length; i++)
                {
                    var rb = rbs[i];
                    if (rb != null && !rb.isKinematic)
                    {
                        rb.velocity = Vector3.zero;
                        rb.angularVelocity = Vector3.zero;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Scale factor for thresholds: avatar height / 1.8, clamped to 0.2 to 5. Example: a 0.9 m
        /// avatar gives 0.5, which halves the fall, impact, launch, slip and wall thresholds and
        /// the grip distance.
        /// </summary>
        private float GetPlayerScale(RigManager rig)
        {
            if (!PrefDynamicSizeScaling.Value) return 1.0f;
            if (rig != null && rig.avatar != null && rig.avatar.height > 0.1f)
            {
                return Mathf.Clamp(rig.avatar.height / 1.8f, 0.2f, 5.0f);
            }
            return 1.0f;
        }

        /// <summary>
        /// Checks, in order, fall, impact, launch, sharp turn, slip and wall crash, and ragdolls on
        /// the first that passes, applying impact damage for the violent ones. Thresholds scale
        /// with avatar size, and _lastVelocity and _prevVelocity still hold the previous one and
        /// two steps here.
        /// </summary>
        private void HandleAutoRagdoll(RigManager rig, PhysicsRig phys)
        {
            if (Time.time < _safeRagdollTime) return;
            if (IsHoldingNimbus(phys)) return;

            Vector3 rawVel = phys.wholeBodyVelocity;
            if (!IsFiniteVec(rawVel)) return;
            Vector3 accel = rawVel - _lastVelocity;
            if (!IsFiniteVec(accel)) accel = Vector3.zero;
            float fallV = rawVel.y;
            float velocityChange = accel.magnitude;

            bool onGround = CheckGroundBelow(phys);
            bool isSupported = CheckSupported360(phys, out float friction);

            float playerScale = GetPlayerScale(rig);
            float fallThreshold = PrefFallThresh.Value * playerScale;
            float impactThreshold = PrefImpactThresh.Value * playerScale;
            float launchThreshold = PrefLaunchThresh.Value * playerScale;
            float wallPushThresh = PrefWallPushVelocity.Value * playerScale;
            float slipThreshold = PrefSlipVelocity.Value * playerScale;

            // Fall: no ground below and falling faster than the threshold. With defaults at scale
            // 1, a vertical speed below -9 with nothing within 1.2 m of the pelvis ragdolls.
            if (PrefFallEnabled.Value && !onGround && fallV < -fallThreshold)
            {
                ExecuteRagdoll(rig);
                TryApplyImpactDamage(rig, velocityChange);
                return;
            }

            // Change over two steps, catching a stop or turn too spread out to pass the
            // single-step impact test.
            Vector3 accelOverTwoSteps = rawVel - _prevVelocity;
            if (!IsFiniteVec(accelOverTwoSteps)) accelOverTwoSteps = Vector3.zero;
            float decelDelta = accelOverTwoSteps.magnitude;

            // Steps with less than 0.3 change are skipped here so sensor noise cannot fire impact
            // or launch.
            if (velocityChange > 0.3f)
            {
                if (PrefImpactEnabled.Value && _lastVelocity.sqrMagnitude > 0.01f)
                {
                    // Impact: the acceleration points against the previous motion (dot below
                    // -0.05) and exceeds the threshold. Example: moving 6 forward and then 1
                    // forward is a change of 5 against the motion, above the default 3.5.
                    float dot = Vector3.Dot(accel.normalized, _lastVelocity.normalized);
                    if (dot < -0.05f && velocityChange > impactThreshold)
                    {
                        ExecuteRagdoll(rig);
                        TryApplyImpactDamage(rig, velocityChange);
                        return;
                    }
                }
                if (PrefLaunchEnabled.Value && rawVel.sqrMagnitude > 0.01f)
                {
                    // Launch: the acceleration points along the new motion (dot above 0.4) or has
                    // a raw upward part above 0.4, and exceeds the launch threshold, 6 by default.
                    float dotLaunch = Vector3.Dot(accel.normalized, rawVel.normalized);
                    if ((dotLaunch > 0.4f || accel.y > 0.4f) && velocityChange > launchThreshold)
                    {
                        ExecuteRagdoll(rig);
                        TryApplyImpactDamage(rig, velocityChange);
                        return;
                    }
                }
            }

            // Sharp turn: a two-step change above 1.3 times the impact threshold (4.55 by
            // default), from a previous speed above about 0.71, with the direction turned by more
            // than 80 degrees.
            if (PrefImpactEnabled.Value && decelDelta > impactThreshold * 1.3f && _lastVelocity.sqrMagnitude > 0.5f)
            {
                float angle = Vector3.Angle(_lastVelocity, rawVel);
                if (angle > 80f) { ExecuteRagdoll(rig); TryApplyImpactDamage(rig, decelDelta); return; }
            }

            // Slip: supported by a surface whose friction is below SlipFriction (0.25 by default),
            // while sliding horizontally faster than the slip speed or landing hard (vertical
            // accel above 3 and falling faster than 1.5, both scaled).
            if (PrefSlipEnabled.Value && isSupported)
            {
                Vector3 horizVel = rawVel; horizVel.y = 0;
                bool wasFalling = Mathf.Abs(accel.y) > (3f * playerScale) && fallV < -(1.5f * playerScale);
                if ((friction < PrefSlipFriction.Value && horizVel.magnitude > slipThreshold) || (friction < PrefSlipFriction.Value && wasFalling))
                {
                    ExecuteRagdoll(rig); return;
                }
            }

            if (PrefWallPushEnabled.Value)
            {
                bool isCollidingWall = false;
                try
                {
                    bool lHit = false, rHit = false;
                    // A hand counts as hitting a wall when its physHand reports _colliding. A read
                    // failure just leaves both false.
                    if (phys.leftHand != null && phys.leftHand.physHand != null) lHit = phys.leftHand.physHand._colliding;
                    if (phys.rightHand != null && phys.rightHand.physHand != null) rHit = phys.rightHand.physHand._colliding;
                    isCollidingWall = lHit || rHit;
                }
                catch { }

                Vector3 vel = rawVel; vel.y = 0;
                Vector3 prev = _lastVelocity; prev.y = 0;
                float deltaHoriz = (vel - prev).magnitude;

                // Three wall cases. A hand touches something while unsupported and moving fast. A
                // hand touches something while horizontal speed changes by more than 1.2 from
                // above the threshold. Or horizontal speed changes by more than 3 with no contact
                // at all.
                if (isCollidingWall && !isSupported && vel.magnitude > wallPushThresh) { ExecuteRagdoll(rig); TryApplyImpactDamage(rig, vel.magnitude); }
                else if (isCollidingWall && deltaHoriz > 1.2f * playerScale && prev.magnitude > wallPushThresh) { ExecuteRagdoll(rig); TryApplyImpactDamage(rig, deltaHoriz); }
                else if (deltaHoriz > 3f * playerScale && prev.magnitude > wallPushThresh) { ExecuteRagdoll(rig); TryApplyImpactDamage(rig, deltaHoriz); }
            }
        }

        /// <summary>
        /// Damage is velocityDelta * (multiplier / scale) - threshold * scale. Example at scale 1
        /// with defaults 5 and 20: a delta of 6 gives 30 - 20 = 10 damage, and a delta of 4 gives
        /// none. Skipped during grace, when dead, for deltas under 1 and within 0.5 s of the last
        /// hit.
        /// </summary>
        private void TryApplyImpactDamage(RigManager rig, float velocityDelta)
        {
            if (!PrefImpactDamageEnabled.Value) return;
            if (rig == null || rig.health == null) return;
            if (_isDead) return;
            if (Time.time < _safeDamageTime) return;
            if (velocityDelta < 1f) return;
            if (float.IsNaN(velocityDelta) || float.IsInfinity(velocityDelta)) return;
            if (Time.time - _lastImpactDamageTime < IMPACT_DAMAGE_IMMUNITY) return;

            float playerScale = GetPlayerScale(rig);
            float multiplier = PrefImpactDamageMultiplier.Value / playerScale;
            float threshold = PrefImpactDamageThreshold.Value * playerScale;
            float impactForce = velocityDelta * multiplier;
            float damage = impactForce - threshold;

            if (damage > 0f && !float.IsNaN(damage) && !float.IsInfinity(damage))
            {
                try
                {
                    // The immunity time is set only after the damage call succeeds, so a failed
                    // call does not block the next hit.
                    rig.health.TAKEDAMAGE(damage);
                    _lastImpactDamageTime = Time.time;
                }
                catch (Exception ex) { LoggerInstance.Warning("ImpactDamage: " + ex.Message); }
            }
        }

        /// <summary>
        /// Crawling: stick or WASD input pushes the ragdoll along the ground relative to where the
        /// headset faces. The push goes to the pelvis in full, the chest at 0.8 and each hand at
        /// 0.4, each capped by DragMaxForce.
        /// </summary>
        private void HandleDrag(PhysicsRig phys)
        {
            // Left thumbstick (or WASD / arrow keys) pulls the body along the ground.
            Vector2 input = Vector2.zero;
            try
            {
                var leftCtrl = BoneLib.Player.LeftController;
                if (leftCtrl != null)
                {
                    input = leftCtrl.GetThumbStickAxis();
                }
            }
            catch { }
            // Keyboard fallback if no controller
            if (input.magnitude <= 0.1f)
            {
                if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) input.y += 1f;
                if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) input.y -= 1f;
                if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) input.x += 1f;
                if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) input.x -= 1f;
                // Two keys at once give (1,1), which is normalized to about 0.707 each, so
                // diagonals are not faster.
                if (input.sqrMagnitude > 1f) input = input.normalized;
            }
            if (input.magnitude <= 0.1f) return; // deadzone

            try
            {
                Rigidbody pelvisRb = null;
                if (phys.m_pelvis != null) pelvisRb = phys.m_pelvis.GetComponent<Rigidbody>();
                if (pelvisRb == null || pelvisRb.isKinematic) return;

                Vector3 currentVel = phys.wholeBodyVelocity;
                if (!IsFiniteVec(currentVel)) return;
                // No push is added once the body moves faster than 8, so holding the input cannot
                // build up endless speed.
                if (currentVel.magnitude > 8f) return;

                Rigidbody chestRb = null, leftHandRb = null, rightHandRb = null;
                if (phys.m_chest != null) chestRb = phys.m_chest.GetComponent<Rigidbody>();
                if (phys.leftHand != null) leftHandRb = phys.leftHand.GetComponent<Rigidbody>();
                if (phys.rightHand != null) rightHandRb = phys.rightHand.GetComponent<Rigidbody>();

                // Direction in player-relative space: forward/back/left/right (input.y = forward/back, input.x = strafe)
                Transform headXf = null;
                if (BoneLib.Player.RigManager != null && BoneLib.Player.RigManager.ControllerRig != null) headXf = BoneLib.Player.RigManager.ControllerRig.m_head;
                Vector3 forward = headXf != null ? headXf.forward : Vector3.forward;
                Vector3 right = headXf != null ? headXf.right : Vector3.right;
                forward.y = 0; forward.Normalize(); right.y = 0; right.Normalize();
                // Looking nearly straight up or down flattens the forward vector to almost zero.
                // World axes are then used instead.
                if (forward.sqrMagnitude < 0.01f) { forward = Vector3.forward; right = Vector3.right; }
                Vector3 dragDir = (forward * input.y + right * input.x).normalized;

                bool onGround = CheckSupported360(phys, out float _);
                // Defaults give 3 * 15 = 45, under the default cap of 50, so the cap only limits
                // strengths above about 3.33. In the air the force drops to a fifth.
                float forceMult = PrefDragStrength.Value * 15.0f;
                if (!onGround) forceMult *= 0.2f;
                if (!onGround) { dragDir.y = Mathf.Min(dragDir.y, 0f); } // can only push forward/back/left/right, not launch up
                Vector3 force = dragDir * forceMult;

                float maxF = PrefDragMaxForce.Value;
                ApplyForceClamped(pelvisRb, force, maxF);
                if (chestRb != null && !chestRb.isKinematic) ApplyForceClamped(chestRb, force * 0.8f, maxF);
                if (leftHandRb != null && !leftHandRb.isKinematic) ApplyForceClamped(leftHandRb, force * 0.4f, maxF);
                if (rightHandRb != null && !rightHandRb.isKinematic) ApplyForceClamped(rightHandRb, force * 0.4f, maxF);
            }
            catch (Exception ex) { LoggerInstance.Warning("HandleDrag: " + ex.Message); }
        }

        /// <summary>
        /// Shortens the force to maxForce while keeping its direction, and does nothing for
        /// non-finite or non-positive caps. Acceleration mode makes the push independent of each
        /// rigidbody's mass.
        /// </summary>
        private void ApplyForceClamped(Rigidbody rb, Vector3 force, float maxForce)
        {
            if (rb == null) return;
            if (!IsFiniteVec(force)) return;
            if (float.IsNaN(maxForce) || float.IsInfinity(maxForce) || maxForce <= 0f) return;
            if (force.magnitude > maxForce) force = force.normalized * maxForce;
            if (!IsFiniteVec(force)) return; // normalizing can still yield NaN for pathological input
            rb.AddForce(force, ForceMode.Acceleration);
        }

        /// <summary>
        /// While ragdolled, damage can push the stand-up unlock forward within the MaxRagdollTime
        /// cap. While standing, it decides between the two-tap ragdoll, a heavy-hit ragdoll and the
        /// downed or death logic.
        /// </summary>
        private void OnPlayerDamageReceived(RigManager rigManager, float damage)
        {
            if (!PrefEnabled.Value) return;
            if (_isDead) return;
            if (rigManager == null || rigManager.physicsRig == null) return;
            if (float.IsNaN(damage) || float.IsInfinity(damage)) return;

            PhysicsRig phys = rigManager.physicsRig;
            bool ragdolled = IsRagdolled(phys);

            if (ragdolled)
            {
                if (PrefResetCooldownOnDamage.Value)
                {
                    float desiredExtend = Time.time + PrefRagdollCooldown.Value;
                    float hardCap = _ragdollStartTime + PrefMaxRagdollTime.Value;
                    _unragdollTime = Mathf.Min(desiredExtend, hardCap);
                }
            }
            else
            {
                if (PrefTwoTapDamage.Value)
                {
                    // Example with a 4 s window: hits at 10 and 12 make the count 2 and the player
                    // ragdolls. A hit at 15 instead would restart the count at 1.
                    if (Time.time - _lastDamageTime < PrefTwoTapTimeWindow.Value) _damageHits++; else _damageHits = 1;
                    _lastDamageTime = Time.time;
                    if (_damageHits >= 2) { _damageHits = 0; ExecuteRagdoll(rigManager); return; }
                }
                // A single hit of 30 or more ragdolls at once.
                if (damage >= 30f)
                {
                    ExecuteRagdoll(rigManager);
                }
                else
                {
                    // The downed logic runs only when Downed is enabled and the hit left health at
                    // zero or below.
                    if (!PrefDownedEnabled.Value) return;
                    try { if (rigManager.health != null && rigManager.health.curr_Health <= 0f) HandleDownedOrDeath(rigManager); }
                    catch (Exception ex) { LoggerInstance.Warning("Damage: " + ex.Message); }
                }
            }
        }

        /// <summary>
        /// The first lethal hit makes the player downed. Health is set to a quarter of max after
        /// calling a method of that name on the health object by reflection, if it exists, and the
        /// player is ragdolled. A lethal hit while already downed marks them dead and calls Dying
        /// with 5.
        /// </summary>
        private void HandleDownedOrDeath(RigManager rigManager)
        {
            if (_isDowned) { _isDead = true; _deathTime = Time.time; try { if (rigManager.health != null) rigManager.health.Dying(5.0f); } catch { } }
            else if (!_isDead)
            {
                _isDowned = true; _downedStartTime = Time.time;
                try { TryInvokeLifeSavingDamageDealt(rigManager.health); if (rigManager.health != null) rigManager.health.curr_Health = rigManager.health.max_Health * 0.25f; } catch { }
                ExecuteRagdoll(rigManager);
            }
        }

        /// <summary>
        /// Marks the player dead whatever the downed state. Staying ragdolled sets the unlock time
        /// to the maximum, so only HandleRespawn or the force-stand path can end it. Otherwise the
        /// rig is stood up at once.
        /// </summary>
        private void OnPlayerDeath(RigManager rigManager)
        {
            if (!PrefEnabled.Value) return;
            _isDowned = false; _isDead = true; _deathTime = Time.time;
            if (PrefStayRagdolledOnDeath.Value)
            {
                if (rigManager != null && rigManager.physicsRig != null && !IsRagdolled(rigManager.physicsRig))
                    ExecuteRagdoll(rigManager);
                _unragdollTime = float.MaxValue;
            }
            else
            {
                if (rigManager != null) UnragdollRig(rigManager);
            }
        }

        // ==========================================
        // RAGDOLL / UNRAGDOLL
        // ==========================================
        private void ExecuteRagdoll(RigManager rig)
        {
            // Drops held items first if enabled, then ragdolls the rig the way the mode asks. Sets
            // the one-second ragdoll cooldown and the stand-up unlock time, and clears any pending
            // post-stand fix.
            if (rig == null) return;
            try
            {
                PhysicsRig phys = rig.physicsRig;
                if (phys == null) return;
                if (PrefDropItems.Value) { ForceDrop(phys.leftHand); ForceDrop(phys.rightHand); }
                // Limp shuts the whole rig down before ragdolling. ArmControl ragdolls and then
                // turns off ball locomotion and both legs, leaving the arms driven.
                if (PrefMode.Value == RagdollMode.Limp) phys.ShutdownRig();
                phys.RagdollRig();
                if (PrefMode.Value == RagdollMode.ArmControl)
                {
                    phys.DisableBallLoco(); phys.PhysicalLegs();
                    if (phys.legLf != null) phys.legLf.ShutdownLimb(); if (phys.legRt != null) phys.legRt.ShutdownLimb();
                }
                _weakArmsActive = true;
                ApplyFloppyArms();
                // _nextRagdollTime is one second ahead, so a repeat press or another trigger
                // cannot re-ragdoll during that second.
                _ragdollStartTime = Time.time; _nextRagdollTime = Time.time + 1.0f;
                // Stand-up unlocks after the cooldown, but never later than the hard cap.
                float desiredExtend = Time.time + PrefRagdollCooldown.Value;
                float hardCap = _ragdollStartTime + PrefMaxRagdollTime.Value;
                _unragdollTime = Mathf.Min(desiredExtend, hardCap);
                _fixPending = false; _framesSinceUnragdoll = 0; _torsoShutdown = false;
            }
            catch (Exception ex) { LoggerInstance.Warning("ExecuteRagdoll: " + ex.Message); }
        }

        /// <summary>
        /// Releases whatever the hand holds. A Grip receiver is force-detached; any other receiver
        /// is handled by detaching the hand. Does nothing for an empty hand.
        /// </summary>
        private void ForceDrop(Hand hand)
        {
            try
            {
                if (hand == null || !hand.HasAttachedObject()) return;
                var receiver = hand.AttachedReceiver;
                if (receiver == null) return;

                var grip = receiver.TryCast<Grip>();
                if (grip != null)
                {
                    // Force detach the grip from the hand
                    grip.ForceDetach(true);
                }
                else
                {
                    // Fallback: just detach the hand
                    hand.DetachObject();
                }
            }
            catch { }
        }

        /// <summary>
        /// Stands the rig up at a point found below the pelvis: the ground within 1.5 heights, or
        /// 0.45 height lower. Turns the rig back on, restores the torso drives and places the knee
        /// and feet there. It may zero velocities, teleport and arm the post-stand fix, then clears
        /// the downed and dead flags.
        /// </summary>
        private void UnragdollRig(RigManager rig)
        {
            if (rig == null) return;
            try
            {
                PhysicsRig phys = rig.physicsRig;
                if (phys == null) return;

                float h = (rig.avatar != null && rig.avatar.height > 0.1f) ? rig.avatar.height : 1.8f;
                Vector3 currPos = phys.m_pelvis != null ? phys.m_pelvis.position : phys.transform.position;
                Quaternion currRot = phys.m_pelvis != null ? phys.m_pelvis.rotation : Quaternion.identity;

                if (!IsFinitePos(currPos))
                {
                    LoggerInstance.Warning("UnragdollRig: pelvis position invalid, skipping teleport");
                    // With a broken pelvis position the rig is only turned back on, with no
                    // placement or teleport, and the flags and timers are still reset.
                    try { phys.TurnOnRig(); phys.UnRagdollRig(); if (!phys.ballLocoEnabled) phys.EnableBallLoco(); } catch { }
                    _weakArmsActive = false;
                    _nextRagdollTime = Time.time + 1.0f;
                    _unragdollTime = 0f;
                    _isDowned = false;
                    _isDead = false;
                    return;
                }

                Vector3 newPos = currPos;
                if (FindGround(currPos, h * 1.5f, phys.transform.root, out Vector3 groundPos))
                {
                    newPos = groundPos;
                }
                else
                {
                    float standingHeightOffset = h * 0.45f;
                    newPos = (currPos - new Vector3(0, standingHeightOffset, 0));
                }

                if (!IsFinitePos(newPos)) newPos = currPos; // final safety net

                float velForStand = phys.wholeBodyVelocity.magnitude;
                // The fix applies when enabled and, with Velocity Fix on, only at speeds up to the
                // limit (5 by default). A player flung out of a ragdoll keeps their momentum.
                bool doubleStandFix = PrefFixEnabled.Value && (!PrefFixVel.Value || velForStand <= PrefFixVelLimit.Value);
                if (doubleStandFix) ZeroVelocities(phys);

                phys.TurnOnRig();
                phys.UnRagdollRig();
                // Starts the torso restore ramp. HandleRagdollFix's later call does nothing while
                // the ramp runs.
                RestoreTorsoJoints();
                _torsoShutdown = false;

                if (!phys.ballLocoEnabled) phys.EnableBallLoco();
                if (phys.knee != null && phys.feet != null)
                {
                    // The knee goes a quarter height above the stand point and the feet on it,
                    // both with the pelvis rotation, so the legs start under the body. Example:
                    // 1.8 m gives a knee 0.45 m up.
                    var kneePos = newPos + new Vector3(0, h * 0.25f, 0);
                    phys.knee.transform.SetPositionAndRotation(kneePos, currRot);
                    phys.feet.transform.SetPositionAndRotation(newPos, currRot);
                }

                if (doubleStandFix && PrefFixTeleport.Value && IsFinitePos(newPos))
                {
                    rig.Teleport(newPos, true);
                    ZeroVelocities(phys);
                }

                _weakArmsActive = false;
                ApplyFloppyArms();

                _nextRagdollTime = Time.time + 1.0f;
                _unragdollTime = 0f;
                if (doubleStandFix)
                {
                    // Arming the fix here keeps HandleRagdollFix from computing its own point on
                    // the next step, and makes ProcessFix hold the rig at newPos for six steps.
                    _fixPending = true;
                    _savedPelvisPos = newPos;
                    _savedPelvisY = newPos.y;
                    _framesSinceUnragdoll = 0;
                }
                else
                {
                    _fixPending = false;
                }
                _isDowned = false;
                _isDead = false;
            }
            catch (Exception ex) { LoggerInstance.Warning("UnragdollRig: " + ex.Message); }
        }

        // ==========================================
        // FLOPPY ARMS
        // ==========================================
        private void ApplyFloppyArms()
        {
            // Sets the force multiplier of each hand, the head and the neck. A floppy arm gets 0.
            // During an ArmControl ragdoll with weak arms, the hands, head and neck get the
            // clamped arm strength. Everything else gets 1. Menu callbacks call this at any time,
            // so it must be correct outside ragdoll.
            try
            {
                if (BoneLib.Player.PhysicsRig == null) return;
                PhysicsRig p = BoneLib.Player.PhysicsRig;

                bool weak = _weakArmsActive && PrefWeakArms.Value && PrefMode.Value == RagdollMode.ArmControl;
                float handMul = weak ? Mathf.Clamp01(PrefArmStrength.Value) : 1f;

                if (p.leftHand != null && p.leftHand.physHand != null) p.leftHand.physHand._forceMultiplier = PrefFloppyLeftArm.Value ? 0f : handMul;
                if (p.rightHand != null && p.rightHand.physHand != null) p.rightHand.physHand._forceMultiplier = PrefFloppyRightArm.Value ? 0f : handMul;

                float limbMul = weak ? Mathf.Clamp01(PrefArmStrength.Value) : 1f;
                SetLimbForceMultiplier(p.m_head, limbMul);
                // The neck transform is found by reflection on several member names and is skipped
                // when none exists.
                SetLimbForceMultiplier(GetNeckTransform(p), limbMul);
            }
            catch (Exception ex) { LoggerInstance.Warning("ApplyFloppyArms: " + ex.Message); }
        }

        /// <summary>
        /// Caps a drive's spring at k and its damper at max(2, k * 0.05), never raising either
        /// above the original. Example: k = 30 with an original of 3000/50 gives 30/2. Drives with
        /// no spring are left as they are.
        /// </summary>
        private static JointDrive ScaleDrive(JointDrive d, float k)
        {
            if (d.positionSpring <= 0f) return d;
            if (float.IsNaN(k) || float.IsInfinity(k)) return d;
            float s = Mathf.Min(d.positionSpring, k);
            float dp = Mathf.Min(d.positionDamper, Mathf.Max(2f, k * 0.05f));
            if (float.IsNaN(s) || float.IsInfinity(s)) s = d.positionSpring;
            if (float.IsNaN(dp) || float.IsInfinity(dp)) dp = d.positionDamper;
            d.positionSpring = s;
            d.positionDamper = dp;
            return d;
        }

        /// <summary>
        /// Blends a drive from its limp value (t = 0) back to the original (t = 1). Example: limp
        /// spring 30, original 3000, t = 0.5 gives 30 * sqrt(100) = 300. The damper is blended
        /// linearly.
        /// </summary>
        private static JointDrive LerpDrive(JointDrive o, float k, float t)
        {
            if (o.positionSpring <= 0f) return o;
            if (float.IsNaN(k) || float.IsInfinity(k)) return o;
            JointDrive limp = ScaleDrive(o, k);
            // Log-space interpolation so the ramp is smooth over the FULL range —
            // tiny k (e.g. 0) can't get 'stuck' near limp with a linear spring lerp.
            float ls = Mathf.Max(limp.positionSpring, 1f);
            float hs = Mathf.Max(o.positionSpring, ls);
            float s = ls * Mathf.Pow(hs / ls, Mathf.Clamp01(t));
            float d = Mathf.Lerp(limp.positionDamper, o.positionDamper, Mathf.Clamp01(t));
            if (float.IsNaN(s) || float.IsInfinity(s)) s = o.positionSpring;
            if (float.IsNaN(d) || float.IsInfinity(d)) d = o.positionDamper;
            limp.positionSpring = s;
            limp.positionDamper = d;
            return limp;
        }

        /// <summary>
        /// If a restore ramp is still running when ragdolling again, the originals are put back
        /// first. BuildLimp then saves the real drives and not half-ramped values.
        /// </summary>
        private void ApplyTorsoLimp(PhysicsRig phys)
        {
            if (phys == null) return;
            if (_restoring) FinishRestoreInstant();
            if (!_limpBuilt) BuildLimp(phys);
            ReapplyLimp();
        }

        /// <summary>
        /// Builds a slash-separated path of up to 12 ancestors below root, for the log lines only.
        /// </summary>
        private static string JointPath(Transform t, Transform root)
        {
            string path = t.name;
            Transform p = t.parent;
            int guard = 0;
            while (p != null && p != root && guard++ < 12)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }
            return path;
        }

        /// <summary>
        /// "armature" is removed before matching so bone names containing it do not match "arm".
        /// </summary>
        private static bool NameHas(string name, params string[] parts)
        {
            string n = name.ToLowerInvariant().Replace("armature", "");
            for (int i = 0; i < parts.Length; i++) if (n.Contains(parts[i])) return true;
            return false;
        }

        /// <summary>
        /// Saves the drives of head and torso joints and picks each one's spring cap. Torso joints
        /// get TorsoStiffness * 1000 (30 by default). Head joints get ArmStrength * 1500 with weak
        /// arms, or float.MaxValue, which leaves them unchanged. Joints under either hand or with
        /// arm or leg names are skipped first, and any joint that is neither head nor torso is
        /// skipped.
        /// </summary>
        private void BuildLimp(PhysicsRig phys)
        {
            _origDrives.Clear(); _driveJoints.Clear(); _driveK.Clear();
            // Set before the scan, so a failure or an empty result does not rerun the scan every
            // frame.
            _limpBuilt = true;
            float kTorso = Mathf.Clamp01(PrefTorsoStiffness.Value) * 1000f;
            float kHead = PrefWeakArms.Value ? Mathf.Clamp01(PrefArmStrength.Value) * 1500f : float.MaxValue;
            int count = 0;
            try
            {
                var joints = phys.GetComponentsInChildren<ConfigurableJoint>(true);
                if (joints == null) return;
                for (int i = 0; i < joints.Length; i++)
                {
                    var cj = joints[i];
                    if (cj == null) continue;
                    Transform t = cj.transform;
                    string path = JointPath(t, phys.transform);

                    bool isArm = (phys.leftHand != null && t.IsChildOf(phys.leftHand.transform))
                              || (phys.rightHand != null && t.IsChildOf(phys.rightHand.transform))
                              || NameHas(t.name, "hand", "arm", "elbow", "wrist", "shoulder", "clav", "finger", "thumb");
                    bool isLeg = NameHas(t.name, "leg", "knee", "foot", "feet", "thigh", "calf", "ankle", "toe");
                    if (isArm || isLeg) continue;

                    bool isHead = (phys.m_head != null && t.IsChildOf(phys.m_head))
                               || NameHas(t.name, "head", "neck", "skull");
                    // Torso matching is by name only. A joint must contain one of these words to
                    // be softened.
                    bool isTorso = NameHas(t.name, "spine", "chest", "torso", "back", "upper");

                    float k;
                    if (isHead) k = kHead;
                    else if (isTorso) k = kTorso;
                    else continue;

                    float ax = cj.angularXDrive.positionSpring;
                    float ayz = cj.angularYZDrive.positionSpring;
                    if (float.IsNaN(ax) || float.IsInfinity(ax)) continue;
                    if (float.IsNaN(ayz) || float.IsInfinity(ayz)) continue;

                    int id = cj.GetInstanceID();
                    // Originals are stored by instance ID, so FinishRestoreInstant can write back
                    // exactly what was there before.
                    _origDrives[id] = new DriveSet { ax = cj.angularXDrive, ayz = cj.angularYZDrive, slerp = cj.slerpDrive };
                    _driveJoints[id] = cj; _driveK[id] = k;
                    count++;
                    LoggerInstance.Msg($"[Limp] {(isHead ? "HEAD" : "TORSO")} k={k:F2} joint={path}");
                }
            }
            catch (Exception ex) { LoggerInstance.Warning("BuildLimp: " + ex.Message); }
            if (count == 0) LoggerInstance.Warning("[Limp] No matching joints found! Use menu 'Dump Joints To Log' and send me the log.");
        }

        /// <summary>
        /// Writes the capped drives from the saved originals, not the current values, so applying
        /// it every step and again in LateUpdate never compounds the reduction.
        /// </summary>
        private void ReapplyLimp()
        {
            foreach (var kv in _driveJoints)
            {
                try
                {
                    var cj = kv.Value;
                    if (cj == null) { continue; }
                    if (!_origDrives.TryGetValue(kv.Key, out var o))
                    {
                        continue;
                    }
                    float k = _driveK[kv.Key];
                    if (float.IsNaN(k) || float.IsInfinity(k)) { continue; }
                    cj.angularXDrive = ScaleDrive(o.ax, k);
                    cj.angularYZDrive = ScaleDrive(o.ayz, k);
                    cj.slerpDrive = ScaleDrive(o.slerp, k);
                }
                catch { }
            }
        }

        /// <summary>
        /// Diagnostic dump: each joint's path, drive springs and rotation drive mode, then every
        /// Transform field and property of the PhysicsRig type.
        /// </summary>
        private void DumpJoints()
        {
            try
            {
                PhysicsRig phys = BoneLib.Player.PhysicsRig;
                if (phys == null) { LoggerInstance.Warning("Dump: no PhysicsRig"); return; }
                var joints = phys.GetComponentsInChildren<ConfigurableJoint>(true);
                LoggerInstance.Msg($"=== JOINT DUMP ({joints.Length}) ===");
                for (int i = 0; i < joints.Length; i++)
                {
                    var cj = joints[i];
                    if (cj == null) continue;
                    LoggerInstance.Msg($"{JointPath(cj.transform, phys.transform)} | X:{cj.angularXDrive.positionSpring:F0} YZ:{cj.angularYZDrive.positionSpring:F0} Slerp:{cj.slerpDrive.positionSpring:F0} mode:{cj.rotationDriveMode}");
                }
                // Also dump Transform fields/properties of the PhysicsRig, for discovery
                LoggerInstance.Msg("=== PhysicsRig Transform members ===");
                var t = phys.GetType();
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if (f.FieldType == typeof(Transform)) LoggerInstance.Msg("field " + f.Name);
                foreach (var p in t.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                    if (p.PropertyType == typeof(Transform)) LoggerInstance.Msg("prop " + p.Name);
                LoggerInstance.Msg("=== END DUMP ===");
            }
            catch (Exception ex) { LoggerInstance.Warning("DumpJoints: " + ex.Message); }
        }

        /// <summary>
        /// Starts the 0.5 s blend back to the original drives instead of snapping, and does nothing
        /// if a blend is already running. With no joints built it only clears the tables.
        /// </summary>
        private void RestoreTorsoJoints()
        {
            if (_restoring) return;              // mid-ramp is fine
            if (_driveJoints.Count == 0) { _origDrives.Clear(); _driveK.Clear(); _limpBuilt = false; return; } // nothing built — idempotent
            _restoring = true;
            _restoreStart = Time.time;
            _limpBuilt = false;
        }

        private void UpdateRestoreRamp()
        {
            if (!_restoring) return;
            // Real-time progress of the ramp. Example: 0.25 s after it starts, t = 0.5. Reaching 1
            // writes the exact originals and clears everything.
            float t = Mathf.Clamp01((Time.time - _restoreStart) / RESTORE_TIME);
            if (t >= 1f) { FinishRestoreInstant(); return; }
            foreach (var kv in _driveJoints)
            {
                try
                {
                    var cj = kv.Value;
                    if (cj == null) { continue; }
                    if (!_origDrives.TryGetValue(kv.Key, out var o))
                    {
                        continue;
                    }
                    float k = _driveK[kv.Key];
                    cj.angularXDrive = LerpDrive(o.ax, k, t);
                    cj.angularYZDrive = LerpDrive(o.ayz, k, t);
                    cj.slerpDrive = LerpDrive(o.slerp, k, t);
                }
                catch { }
            }
        }

        /// <summary>
        /// Puts every saved joint back to its original drives and clears the limp tables. It ends a
        /// ramp early when a new ragdoll starts, and ends it normally when the ramp completes.
        /// </summary>
        private void FinishRestoreInstant()
        {
            foreach (var kv in _driveJoints)
            {
                try
                {
                    var cj = kv.Value;
                    if (cj == null) { continue; }
                    if (!_origDrives.TryGetValue(kv.Key, out var o))
                    {
                        continue;
                    }
                    cj.angularXDrive = o.ax;
                    cj.angularYZDrive = o.ayz;
                    cj.slerpDrive = o.slerp;
                }
                catch { }
            }
            _origDrives.Clear(); _driveJoints.Clear(); _driveK.Clear();
            _limpBuilt = false;
            _restoring = false;
        }

        /// <summary>
        /// Returns the first non-null Transform found by trying each name as an instance field and
        /// then as a property of the PhysicsRig, public or not. Failed lookups are skipped, so the
        /// name lists can cover several spellings.
        /// </summary>
        private static Transform GetPhysTransform(PhysicsRig phys, params string[] names)
        {
            if (phys == null) return null;
            var type = phys.GetType();
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    var f = type.GetField(names[i], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f != null && f.FieldType == typeof(Transform))
                    {
                        var val = f.GetValue(phys) as Transform;
                        if (val != null) return val;
                    }
                    var p = type.GetProperty(names[i], System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (p != null && p.PropertyType == typeof(Transform))
                    {
                        var val = p.GetValue(phys) as Transform;
                        if (val != null) return val;
                    }
                }
                catch { }
            }
            return null;
        }

        // Shuts down the torso and any spine/chest limbs while ragdolled. Idempotent.
        private void TryShutdownTorso(PhysicsRig phys)
        {
            if (phys == null) return;
            try { if (phys.torso != null) phys.torso.shutdown = true; } catch { }
            // Several spellings are tried, and each one that resolves has every parameterless
            // ShutdownLimb method on its components called through reflection.
            var limbNames = new[] { "m_spine", "m_chest", "m_upperChest", "m_upperchest", "m_Spine", "m_Chest", "m_UpperChest", "m_Upperchest", "spine", "chest", "upperChest", "upperchest" };
            for (int i = 0; i < limbNames.Length; i++)
            {
                var t = GetPhysTransform(phys, limbNames[i]);
                if (t == null) continue;
                var mbs = t.GetComponents<MonoBehaviour>();
                for (int j = 0; j < mbs.Length; j++)
                {
                    var mb = mbs[j];
                    if (mb == null) continue;
                    try
                    {
                        var mi = mb.GetType().GetMethod("ShutdownLimb", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                        if (mi != null) mi.Invoke(mb, null);
                    }
                    catch { }
                }
            }
        }

        private static Transform GetNeckTransform(PhysicsRig phys)
        {
            return GetPhysTransform(phys, "m_neck", "m_Neck", "neck");
        }

        /// <summary>
        /// Sets a float _forceMultiplier field, found by reflection, on every MonoBehaviour of the
        /// limb that has one. Limbs without such a field are left alone.
        /// </summary>
        private static void SetLimbForceMultiplier(Transform limb, float value)
        {
            if (limb == null) return;
            try
            {
                var mbs = limb.GetComponents<MonoBehaviour>();
                for (int i = 0; i < mbs.Length; i++)
                {
                    var mb = mbs[i];
                    if (mb == null) continue;
                    var t = mb.GetType();
                    var f = t.GetField("_forceMultiplier", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                    if (f != null && f.FieldType == typeof(float)) { f.SetValue(mb, value); }
                }
            }
            catch { }
        }

        /// <summary>
        /// Calls a parameterless method of this exact name on the health object if it exists, and
        /// ignores its absence or any exception.
        /// </summary>
        private static void TryInvokeLifeSavingDamageDealt(object health)
        {
            try { if (health == null) return; var mi = health.GetType().GetMethod("LifeSavingDamgeDealt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic); if (mi != null) mi.Invoke(health, null); }
            catch { }
        }
    }
}
