// The example host: the part of the program that loads the mod (the game with MelonLoader and BoneLib), and no more.
// It loads the mod from its [MelonInfo], builds a level (ground, the player's rig), raises the level-loaded hook and
// runs frames of 0.02 s, driven by typed commands, one a line (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using Fusion;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using UnityEngine;

public sealed class ExampleHost : IDisposable
{
    private readonly MelonMod _mod;
    /// <summary>
    /// Keys given by the key command: Frame takes them out of held after the mod's updates, so they
    /// count as held for one frame only, while keys given by hold stay held until release.
    /// </summary>
    private readonly HashSet<KeyCode> _tapped = new HashSet<KeyCode>();
    /// <summary>
    /// NPCs in the order they were added; position plus one gives both their object name (NPC1,
    /// NPC2) and their label in Status.
    /// </summary>
    private readonly List<AIBrain> _npcs = new List<AIBrain>();
    /// <summary>
    /// Kept so that the friction command can change the ground material's dynamic friction later.
    /// </summary>
    private BoxCollider _ground;
    /// <summary>
    /// The spine bone has no field on PhysicsRig, so it is kept here for Status to read its joint
    /// spring.
    /// </summary>
    private Transform _spine;

    public RigManager Rig { get; private set; }
    public PhysicsRig Body => Rig.physicsRig;

    /// <summary>
    /// Reads commands from standard input until input ends or quit returns false; leaving the using
    /// block disposes the host and so deinitialises the mod.
    /// </summary>
    public static void Main()
    {
        using var host = new ExampleHost();
        string line;
        while ((line = Console.ReadLine()) != null && host.Execute(line)) { }
    }

    // Starts from an empty level, menu and input, loads the mod and the level.
    public ExampleHost()
    {
        // Level, menu root, clock and input are static, so each host resets them rather than
        // inherit what an earlier host in the same process left.
        GameObject.ClearLevel();
        Page.Root = new Page("Root", Color.white);
        Time.time = Time.unscaledTime = 0f;
        Time.frameCount = 0;
        Input.pressed.Clear();
        Input.held.Clear();
        // The level comes first so that the rig already exists when the mod initialises and when
        // the level-loaded hook runs.
        BuildLevel();

        // The mod class is the type named in the assembly's MelonInfo attribute, created through
        // its parameterless constructor.
        var info = Assembly.Load("UltimateRagdoll").GetCustomAttribute<MelonInfoAttribute>();
        _mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        // Info must be set before OnInitializeMelon, because setting it is what creates
        // LoggerInstance and names the static logger.
        _mod.Info = info;
        _mod.OnInitializeMelon();
        // Raised after initialisation so that handlers the mod subscribed there see the first
        // level.
        Hooking.OnLevelLoaded?.Invoke(new LevelInfo { title = "Example" });
    }

    public void Dispose() => _mod.OnDeinitializeMelon();

    private void BuildLevel()
    {
        // Size 1 centred at y -0.5 puts the ground's top face at y 0, where the feet node stands.
        _ground = new GameObject("Ground").AddComponent<BoxCollider>();
        _ground.center = new Vector3(0f, -0.5f, 0f);
        _ground.size = new Vector3(200f, 1f, 200f);
        _ground.sharedMaterial = new PhysicMaterial { dynamicFriction = 0.6f };

        Rig = new GameObject("RigManager").AddComponent<RigManager>();
        Rig.avatar = new Avatar { height = 1.8f };
        Rig.health = Rig.gameObject.AddComponent<Health>();
        Rig.health.max_Health = Rig.health.curr_Health = 100f;

        // Bones with spring 0 (pelvis, legs, hands) get a rigidbody but no joint; Limb goes on the
        // torso, chest, neck, head and legs, and Status reads limbs from the head and neck and
        // joints from the spine, chest and head.
        PhysicsRig body = Rig.physicsRig = Node("PhysicsRig", Rig.transform, 0f, 0f, 0f).gameObject.AddComponent<PhysicsRig>();
        Transform pelvis = body.m_pelvis = Bone("Pelvis", body.transform, 0f, 0.95f, 0f, 0f);
        _spine = Bone("Spine", pelvis, 0f, 1.15f, 0f, 5000f);
        Transform chest = body.m_chest = Bone("Chest", _spine, 0f, 1.35f, 0f, 5000f);
        Transform neck = body.m_neck = Bone("Neck", chest, 0f, 1.55f, 0f, 2000f);
        body.m_head = Bone("Head", neck, 0f, 1.7f, 0f, 2000f);
        body.torso = pelvis.gameObject.AddComponent<Limb>();
        foreach (Transform t in new[] { chest, neck, body.m_head }) t.gameObject.AddComponent<Limb>();
        body.leftHand = MakeHand("Hand_L", Bone("UpperArm_L", chest, -0.2f, 1.45f, 0f, 3000f), -0.25f);
        body.rightHand = MakeHand("Hand_R", Bone("UpperArm_R", chest, 0.2f, 1.45f, 0f, 3000f), 0.25f);
        body.legLf = Bone("Leg_L", pelvis, -0.1f, 0.5f, 0f, 0f).gameObject.AddComponent<Limb>();
        body.legRt = Bone("Leg_R", pelvis, 0.1f, 0.5f, 0f, 0f).gameObject.AddComponent<Limb>();
        body.knee = Node("Knee", body.transform, 0f, 0.45f, 0f).gameObject;
        body.feet = Node("Feet", body.transform, 0f, 0f, 0f).gameObject;
        Node("Footsteps", body.transform, 0f, 0f, 0f).gameObject.AddComponent<FootstepSFX>();

        // The controller rig is a separate tree from the physics rig: move shifts only the physics
        // rig, and look turns only this head.
        ControllerRig controllers = Rig.controllerRig = Node("OpenControllerRig", Rig.transform, 0f, 0f, 0f).gameObject.AddComponent<OpenControllerRig>();
        controllers.m_head = Node("Head", controllers.transform, 0f, 1.7f, 0f);
        controllers.leftController = Node("LeftController", controllers.transform, -0.25f, 1.05f, 0.1f).gameObject.AddComponent<BaseController>();
        controllers.rightController = Node("RightController", controllers.transform, 0.25f, 1.05f, 0.1f).gameObject.AddComponent<BaseController>();
    }

    private static Transform Node(string name, Transform parent, float x, float y, float z)
    {
        Transform t = new GameObject(name).transform;
        t.parent = parent;
        // Position is set after parenting and is a world position, so every coordinate passed to
        // Node is a level coordinate whatever the parent.
        t.position = new Vector3(x, y, z);
        return t;
    }

    // A body part with a rigidbody, and a joint whose drives have this spring when it is above zero.
    private static Transform Bone(string name, Transform parent, float x, float y, float z, float spring)
    {
        Transform t = Node(name, parent, x, y, z);
        t.gameObject.AddComponent<Rigidbody>();
        if (spring > 0f)
        {
            var joint = t.gameObject.AddComponent<ConfigurableJoint>();
            // The damper is a twentieth of the spring: 5000 gives 250, 3000 gives 150, 2000 gives
            // 100; the same drive goes on all three angular drives.
            var drive = new JointDrive { positionSpring = spring, positionDamper = spring / 20f };
            joint.angularXDrive = joint.angularYZDrive = joint.slerpDrive = drive;
        }
        return t;
    }

    /// <summary>
    /// The hand is placed at the height and depth of its controller, with x of -0.25 or 0.25, and
    /// gets no joint.
    /// </summary>
    private static Hand MakeHand(string name, Transform arm, float x)
    {
        Transform t = Bone(name, arm, x, 1.05f, 0.1f, 0f);
        Hand hand = t.gameObject.AddComponent<Hand>();
        hand.physHand = t.gameObject.AddComponent<PhysHand>();
        return hand;
    }

    // Runs one command line; false when the session ends.
    public bool Execute(string line)
    {
        // Words are split on spaces with empties dropped, so extra spaces do no harm and a blank
        // line does nothing.
        string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return true;
        // A malformed number, a missing word (IndexOutOfRange) or an unknown key name
        // (ArgumentException from Enum.Parse) prints "bad command" and the session goes on; other
        // exceptions are not caught here.
        try
        {
            switch (w[0])
            {
                // A count of zero or less runs no frames.
                case "frames": for (int i = int.Parse(w[1]); i > 0; i--) Frame(); break;
                // key presses and holds for the next frame only; hold presses for one frame and
                // stays held until release.
                case "key": Input.pressed.Add(Key(w[1])); Input.held.Add(Key(w[1])); _tapped.Add(Key(w[1])); break;
                case "hold": Input.pressed.Add(Key(w[1])); Input.held.Add(Key(w[1])); break;
                case "release": Input.held.Remove(Key(w[1])); break;
                case "button": Press(Controller(w[1]), w[2]); break;
                case "stick": Controller(w[1]).thumbStickAxis = new Vector2(Num(w[2]), Num(w[3])); break;
                // Every rigidbody under the physics rig gets the same velocity, so
                // wholeBodyVelocity then reports exactly this vector.
                case "velocity": foreach (Rigidbody rb in Body.GetComponentsInChildren<Rigidbody>()) rb.velocity = Vec(w, 1); break;
                // The offset moves the pelvis onto the point and carries the whole physics rig
                // with it: move 0 2 0 with the pelvis at y 0.95 raises every bone by 1.05.
                case "move": Body.transform.position += Vec(w, 1) - Body.m_pelvis.position; break;
                case "friction": _ground.sharedMaterial.dynamicFriction = Num(w[1]); break;
                case "avatar": Rig.avatar.height = Num(w[1]); break;
                // Sets the head's yaw in degrees about the up axis; it replaces the earlier
                // rotation rather than adding to it.
                case "look": Rig.controllerRig.m_head.localRotation = Quaternion.AngleAxis(Num(w[1]), Vector3.up); break;
                // The rest of the words name a new grip object; AttachObject lets go of any grip
                // the hand already held.
                case "grab": HandOf(w[1]).AttachObject(new GameObject(string.Join(" ", w.Skip(2))).AddComponent<Grip>()); break;
                case "reach": HandOf(w[1]).transform.position = Vec(w, 2); break;
                // Each seat command makes a new seat and seats the rig in it.
                case "seat": new GameObject("Seat").AddComponent<Seat>().IngressRig(Rig); break;
                case "damage": Rig.health.TAKEDAMAGE(Num(w[1])); break;
                case "heal": Rig.health.curr_Health = Rig.health.max_Health; break;
                case "npc": AddNpc(Vec(w, 1)); break;
                case "step": Step(); break;
                case "proxy": SetProxy(w[1] == "on"); break;
                case "level": Hooking.OnLevelLoaded?.Invoke(new LevelInfo { title = string.Join(" ", w.Skip(1)) }); break;
                case "menu": UseMenu(w); break;
                case "status": Console.WriteLine(Status()); break;
                case "quit": return false;
                default: Console.WriteLine($"unknown command: {line}"); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Console.WriteLine($"bad command: {line}");
        }
        return true;
    }

    // One frame, as the engine orders it: fixed update, update, late update; presses last this frame only.
    private void Frame()
    {
        // Each frame advances the clock by one fixed step, and unscaled time follows it, so both
        // read 0.02 × frameCount when the fixed step is 0.02 s.
        Time.frameCount++;
        Time.time += Time.fixedDeltaTime;
        Time.unscaledTime = Time.time;
        _mod.OnFixedUpdate();
        _mod.OnUpdate();
        _mod.OnLateUpdate();
        // Presses are cleared only after late update, so the mod sees a press in all three
        // callbacks of exactly one frame; stick axes are not reset.
        Input.pressed.Clear();
        Input.held.ExceptWith(_tapped);
        _tapped.Clear();
        foreach (BaseController c in new[] { Rig.controllerRig.leftController, Rig.controllerRig.rightController })
            c.aPressed = c.bPressed = c.thumbStickPressed = false;
    }

    /// <summary>
    /// Names must match KeyCode members exactly, case included; an unknown name throws
    /// ArgumentException, which Execute reports.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name);
    /// <summary>
    /// Invariant culture, so a decimal point always reads as a point whatever the machine's locale.
    /// </summary>
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 Vec(string[] w, int at) => new Vector3(Num(w[at]), Num(w[at + 1]), Num(w[at + 2]));
    /// <summary>
    /// At most two decimals with no trailing zeros: 0.95 gives "0.95", 100 gives "100", 2.5 gives
    /// "2.5".
    /// </summary>
    private static string F(float f) => f.ToString("0.##", CultureInfo.InvariantCulture);
    private static string V(Vector3 v) => $"{F(v.x)},{F(v.y)},{F(v.z)}";

    /// <summary>
    /// Any word other than "left" means the right side; HandOf below does the same.
    /// </summary>
    private BaseController Controller(string side) => side == "left" ? Rig.controllerRig.leftController : Rig.controllerRig.rightController;
    private Hand HandOf(string side) => side == "left" ? Body.leftHand : Body.rightHand;

    private static void Press(BaseController c, string button)
    {
        // Any button word other than a or b presses the thumbstick.
        if (button == "a") c.aPressed = true;
        else if (button == "b") c.bPressed = true;
        else c.thumbStickPressed = true;
    }

    private void AddNpc(Vector3 at)
    {
        // Named by its 1-based position, so the third NPC is NPC3 and its status pair is npc3.
        var go = new GameObject($"NPC{_npcs.Count + 1}");
        go.transform.position = at;
        AIBrain brain = go.AddComponent<AIBrain>();
        brain.puppetMaster = go.AddComponent<PuppetMaster>();
        go.AddComponent<Animator>();
        go.AddComponent<FootstepSFX>();
        _npcs.Add(brain);
    }

    /// <summary>
    /// Plays a step on every FootstepSFX in the level, the player's and each NPC's, and prints
    /// "silent" when stepsPlayed did not rise, as when a patch skips PlayStep.
    /// </summary>
    private static void Step()
    {
        foreach (FootstepSFX sfx in UnityEngine.Object.FindObjectsOfType<FootstepSFX>())
        {
            int before = sfx.stepsPlayed;
            sfx.PlayStep();
            // The root object's name tells the sources apart: RigManager for the player, NPCn for
            // an NPC.
            Console.WriteLine($"step {sfx.transform.root.name}: {(sfx.stepsPlayed > before ? "played" : "silent")}");
        }
    }

    private void SetProxy(bool on)
    {
        NetworkObject nob = Rig.GetComponent<NetworkObject>();
        // on adds a NetworkObject only when there is none and marks it as a proxy; off destroys
        // any that exists.
        if (on) (nob ?? Rig.gameObject.AddComponent<NetworkObject>()).IsProxy = true;
        else if (nob != null) UnityEngine.Object.Destroy(nob);
    }

    // PATH is page names and the element's name joined by '/' (a name may hold a '/' itself);
    // a last word +N or -N steps a float N increments.
    private static void UseMenu(string[] w)
    {
        int steps = 1, end = w.Length;
        // A last word counts as steps only when it starts with + or - and parses, and only when a
        // path word comes before it: "menu A/B -2" steps by -2, but "menu +3" looks for an element
        // named "+3".
        if (w.Length > 2 && (w[^1][0] == '+' || w[^1][0] == '-') && int.TryParse(w[^1], out int n)) { steps = n; end--; }
        Element element = Page.Root;
        string name = null;
        // Words after the command are joined back with spaces, so element names may contain
        // spaces.
        foreach (string part in string.Join(" ", w, 1, end - 1).Split('/'))
        {
            // Parts build up a name until it matches an element of the current page: for a page
            // holding an element named "A/B", the part A matches nothing, then "A/B" matches;
            // after a match the next part starts a new name.
            name = name == null ? part : name + "/" + part;
            // Once a non-page element is reached, any further part can match nothing and is left
            // over.
            Element found = (element as Page)?.Elements.FirstOrDefault(e => e.ElementName == name);
            if (found != null) { element = found; name = null; }
        }
        // Anything left unmatched is an error; otherwise the element is used with steps, which is
        // 1 unless a +N or -N was given.
        if (name != null) Console.WriteLine("no such menu element");
        else element.Use(steps);
    }

    private string Status()
    {
        // One line of name=value pairs; ragdolled is true when the torso limb is shut down or ball
        // locomotion is off, whichever the mod used.
        PhysicsRig b = Body;
        var pairs = new List<string>
        {
            $"ragdolled={b.torso.shutdown || !b.ballLocoEnabled}",
            $"seated={Rig.activeSeat != null}",
            $"health={F(Rig.health.curr_Health)}/{F(Rig.health.max_Health)}",
            $"velocity={V(b.wholeBodyVelocity)}",
            $"pelvis={V(b.m_pelvis.position)}",
            $"feet={V(b.feet.transform.position)}",
            $"view={V(Rig.controllerRig.transform.position)}",
            $"left={(b.leftHand.m_CurrentAttachedGO != null ? b.leftHand.m_CurrentAttachedGO.name : "none")}",
            $"right={(b.rightHand.m_CurrentAttachedGO != null ? b.rightHand.m_CurrentAttachedGO.name : "none")}",
            $"leftForce={F(b.leftHand.physHand._forceMultiplier)}",
            $"rightForce={F(b.rightHand.physHand._forceMultiplier)}",
            $"headForce={F(b.m_head.GetComponent<Limb>()._forceMultiplier)}",
            $"neckForce={F(b.m_neck.GetComponent<Limb>()._forceMultiplier)}",
            $"spine={F(_spine.GetComponent<ConfigurableJoint>().angularXDrive.positionSpring)}",
            $"chest={F(b.m_chest.GetComponent<ConfigurableJoint>().angularXDrive.positionSpring)}",
            $"head={F(b.m_head.GetComponent<ConfigurableJoint>().angularXDrive.positionSpring)}",
        };
        // Each NPC adds its puppet muscle weight and whether its Animator is enabled, as
        // npc1=1/on.
        for (int i = 0; i < _npcs.Count; i++)
            pairs.Add($"npc{i + 1}={F(_npcs[i].puppetMaster.muscleWeight)}/{(_npcs[i].GetComponent<Animator>().enabled ? "on" : "off")}");
        return string.Join(" ", pairs);
    }
}
