/*
 * Drives the visuals and sounds of one indoor enemy of either the Regenerator pool (with an iron
 * variant) or the Armadura pool. Character builds the model, and the constructor attaches extra
 * pieces to it. Regenerators get limb part pairs, regrowth tendrils and five weak-point marks;
 * Armadura gets a helmetless mesh copy and a hidden parasite with four tendrils. Present runs once
 * per frame with the replicated state, age and anatomy bitmask, and the previous* fields carry the
 * last call's values so each sound fires once per crossing. Contact tests a player's capsule
 * against the weapon bone or the parasite's bones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace RE4Ganados;

public sealed class IndoorPresentation
{
    readonly GanadoPool pool;
    readonly GameObject root;
    readonly Re4Rig rig;
    readonly OriginalMotion motion, parasiteMotion;
    GameObject parasite;
    /// <summary>
    /// Seven limbs, each with two objects: index 0 is shown while the limb's lost bit is clear, and
    /// index 1 is shown once it is set.
    /// </summary>
    readonly GameObject[][] pieces = new GameObject[7][];
    readonly GameObject[] weak = new GameObject[5];
    readonly OriginalMotion[] weakMotion = new OriginalMotion[5];
    readonly List<(GameObject o, OriginalMotion m)> tendrils = [];
    /// <summary>
    /// The limb value indexes lostAt, and branch offsets the animation phase; only limbs 0 to 5 get
    /// tendrils, so losing limb 6 grows none.
    /// </summary>
    readonly List<(GameObject o, OriginalMotion m, int limb, int branch)> regeneration = [];
    /// <summary>
    /// Time from anatomyAt at which each limb's lost bit first appeared; its tendrils show from
    /// five seconds after that.
    /// </summary>
    readonly double[] lostAt = new double[7];
    /// <summary>
    /// Per-spine ease values for bones 46 to 59, used as the Lerp factor between unit scale and the
    /// spine's target scale.
    /// </summary>
    readonly float[] spines = new float[14];
    readonly uint spineSeed;
    readonly bool iron;
    bool spinesOut;
    readonly AudioSource sound;
    Mesh noHelmet;
    /// <summary>
    /// An age of -0.001 makes frame 0 count as newly crossed: floor(-0.001 * 30) + 1 = -1 + 1 = 0.
    /// </summary>
    double previousStart = -1, previousAge = -0.001;
    string previousRole = "";
    /// <summary>
    /// uint.MaxValue marks "no anatomy seen yet", so the first Present sets limb visibility without
    /// bursts or sounds.
    /// </summary>
    uint oldAnatomy = uint.MaxValue;
    readonly SkinnedMeshRenderer skin;
    double breathAt;
    float previousFrame;
    /// <summary>
    /// Smoothed parasite yaw in degrees; it starts at 0 and only moves toward values clamped to
    /// -90..90.
    /// </summary>
    float coreNeck;
    GanadoState previous;
    int previousCore;
    /// <summary>
    /// previousCoreAge is the core clip age at the last unheld frame; the timed core cues fire when
    /// a time lies between it and the new age.
    /// </summary>
    double previousCoreStart = -1, previousCoreAge = -1, coreVoiceAt;
    bool deathEffect;
    /// <summary>
    /// One infrared material shared by every instance and kept across scene loads.
    /// </summary>
    static Material infrared;
    /// <summary>
    /// Position of rig bone 26, the bone Contact sweeps as the weapon; null when Bone returns null.
    /// </summary>
    public Vector3? WeaponOrigin => rig.Bone(26)?.position;
    /// <summary>
    /// Builds the player's capsule from the CharacterController, then tests either the parasite's
    /// bones 16 to 21 (core) or points along the weapon bone, returning on the first hit.
    /// </summary>
    public bool Contact(PlayerControllerB player, bool core, int state, double age, Vector3? oldWeapon = null)
    {
        // ProjectileRules works on System.Numerics vectors, so Unity positions are converted
        // first.
        System.Numerics.Vector3 N(Vector3 v) => new(v.x, v.y, v.z);
        if (player.thisController == null)
            return false;
        float scale = root.transform.lossyScale.y;
        if (core)
        {
            if (parasite == null || !parasite.activeSelf || parasiteMotion == null)
                return false;
            // Posing the core from the given state and age means the test uses that pose rather
            // than whatever was last drawn; CoreNeck then adds the yaw as Present does.
            parasiteMotion.SampleRole(ArmaduraCore.Clip(state), age, ArmaduraCore.Loop(state), -1);
            CoreNeck();
        }
        CharacterController collider = player.thisController;
        Vector3 center = collider.transform.TransformPoint(collider.center);
        Vector3 lossyScale = collider.transform.lossyScale;
        // Radius is scaled by the larger horizontal scale. For example, radius 0.5 at scale (2, 1,
        // 1) gives 1.
        float radius = collider.radius * Mathf.Max(Mathf.Abs(lossyScale.x), Mathf.Abs(lossyScale.z));
        // Half the distance between the capsule's sphere centres, clamped at 0. For height 2,
        // radius 0.5 and unit scale it is 0.5, so the ends sit 0.5 above and below centre.
        Vector3 axis = collider.transform.up * Mathf.Max(0, collider.height * Mathf.Abs(lossyScale.y) * 0.5f - radius);
        // Core hits test a single point with 0.5 * scale of margin. Weapon hits sweep from
        // oldWeapon, when given, to each sample with 0.4 * scale of margin.
        bool Hit(Vector3 point) => ProjectileRules.CapsuleContact(N(core ? point : oldWeapon ?? point), N(point), N(center - axis), N(center + axis), radius + (core ? .5f : .4f) * scale, out _);
        if (core)
        {
            Re4Rig coreRig = parasite.GetComponent<Re4Rig>();
            for (int bone = 16; bone <= 21; bone++)
            {
                Transform part = coreRig.Bone(bone);
                // Only bones no higher than 2.5 model-scaled units above the root can touch a
                // player.
                if (part != null && part.position.y <= root.transform.position.y + 2.5f * scale && Hit(part.position))
                    return true;
            }
        }
        else
        {
            Transform weapon = rig.Bone(26);
            if (weapon == null)
                return false;
            // Samples lie at local z 0, -0.5 and -1.0, plus -1.5 when no axe child is present.
            int samples = root.transform.Find("armadura_axe") != null ? 3 : 4;
            for (int sample = 0; sample < samples; sample++)
                if (Hit(weapon.TransformPoint(new Vector3(0, 0, -.5f * sample))))
                    return true;
        }
        return false;
    }
    /// <summary>
    /// Layers the coreNeck yaw onto the freshly sampled parasite pose; Contact and Present call it
    /// right after each parasite sample.
    /// </summary>
    void CoreNeck()
    {
        if (parasite == null)
            return;
        Re4Rig coreRig = parasite.GetComponent<Re4Rig>();
        // Each of the two bones takes half the yaw, so together they turn the full coreNeck angle.
        // The rig is flattened, so each turn carries the bones below it, as PlagaTracking does.
        foreach (int bone in new[] { 1, 2 })
            PlagaTracking.Turn(coreRig, bone, Quaternion.Euler(0, coreNeck * .5f, 0), true);
    }
    /// <summary>
    /// Instantiates and at once destroys every model whose file name starts with iron_maiden,
    /// regenerator or armadura, including their tendril, weak and parasite models, so only the side
    /// effects of Assets.Model remain.
    /// </summary>
    public static void Preload()
    {
        string[] models = Directory.GetFiles(Path.Combine(Plugin.AssetPath, "models"), "*.r4m");
        foreach (string path in models.Where(p => Path.GetFileName(p).StartsWith("iron_maiden", StringComparison.Ordinal) || Path.GetFileName(p).StartsWith("regenerator", StringComparison.Ordinal) || Path.GetFileName(p).StartsWith("armadura", StringComparison.Ordinal)))
            UnityEngine.Object.Destroy(Assets.Model(Path.GetFileNameWithoutExtension(path)));
    }
    public static GameObject SharedPart(GameObject root, string name) => Assets.SharedPart(root, name);
    public static GameObject Character(GanadoPool pool, ulong id) => Character(pool, id, false);
    /// <summary>
    /// Loads the pool's model and adds its shared parts. For Regenerators the parts are renamed to
    /// one naming scheme whether iron or not, which is the name the constructor looks up.
    /// </summary>
    public static GameObject Character(GanadoPool pool, ulong id, bool iron)
    {
        GameObject model = Assets.Model(pool == GanadoPool.Regenerator ? iron ? "iron_maiden" : "regenerator" : "armadura");
        if (pool == GanadoPool.Regenerator)
        {
            model.name = "regenerator";
            if (iron)
                model.AddComponent<IronMaidenIdentity>();
        }

        if (pool == GanadoPool.Regenerator)
            for (int limb = 0; limb < 7; limb++)
                for (int intact = 0; intact < 2; intact++)
                {
                    // Seven limbs times two states give fourteen parts, and only the intact one
                    // (index 0) starts active.
                    string shared = $"{(iron ? "iron_maiden" : "regenerator")}_part_{limb}_{intact}";
                    GameObject child = SharedPart(model, shared);
                    child.name = $"regenerator_part_{limb}_{intact}";
                    child.SetActive(intact == 0);
                }
        else
        {
            SharedPart(model, "armadura_chainmail");
            // Odd ids carry the axe and even ids the sword; Contact reads this choice back through
            // the armadura_axe child.
            SharedPart(model, (id & 1) != 0 ? "armadura_axe" : "armadura_sword");
        }
        model.transform.localScale = Vector3.one * IndoorRules.Scale(pool);
        // The model is turned 180 degrees about y.
        model.transform.localRotation = Quaternion.Euler(0, 180, 0);
        return model;
    }
    /// <summary>
    /// Builds the infrared material once and caches it in the static field. Each property is set
    /// only if the shader has it, so any of the three fallback shaders works.
    /// </summary>
    static Material Infrared()
    {
        if (infrared != null)
            return infrared;
        Shader shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("HDRP/Lit") ?? Shader.Find("Unlit/Color");
        var material = new Material(shader) { renderQueue = 3000 };
        void Float(string key, float value)
        {
            if (material.HasProperty(key))
                material.SetFloat(key, value);
        }
        void Color(string key, UnityEngine.Color value)
        {
            if (material.HasProperty(key))
                material.SetColor(key, value);
        }
        try
        {
            Float("_SurfaceType", 1);
            Float("_BlendMode", 0);
            Float("_ZWrite", 0);
            Float("_CullMode", 0);
            Float("_DoubleSidedEnable", 1);
            // Unlit colour components above 1 make the mark over-bright under HDR.
            Color("_UnlitColor", new UnityEngine.Color(8, 8, 8, .9f));
            Color("_BaseColor", UnityEngine.Color.red);
            Color("_Color", UnityEngine.Color.red);
            Color("_EmissiveColor", UnityEngine.Color.red * 4f);
            if (shader.name.StartsWith("HDRP/"))
                HDMaterial.ValidateMaterial(material);
            // The weak point can be inside the visible body, so it always passes the depth test.
            foreach (string key in new[] { "_ZTest", "_ZTestMode", "_ZTestTransparent", "_ZTestDepthEqualForOpaque" })
                Float(key, 8);
            // Re-applied after validation so the final queue is 3000 whatever validation set.
            material.renderQueue = 3000;
            UnityEngine.Object.DontDestroyOnLoad(material);
            return infrared = material;
        }
        catch
        {
            // On failure the partial material is destroyed and the cache stays null, so the next
            // call tries again.
            UnityEngine.Object.Destroy(material);
            throw;
        }
    }
    /// <summary>
    /// WeakBones and WeakOffsets are index-aligned: mark i hangs on bone WeakBones[i] at
    /// WeakOffsets[i] and shows while anatomy bit i is set.
    /// </summary>
    public static readonly int[] WeakBones = [3, 2, 45, 0, 2];
    public static readonly Vector3[] WeakOffsets = [new(-.129f, -.059f, -.146f), new(.121f, -.03f, -.234f), new(-.13f, .043f, -.214f), new(.138f, -.065f, -.19f), new(.097f, -.065f, .182f)];
    public IndoorPresentation(GanadoPool pool, GameObject root, OriginalMotion motion, ulong id)
    {
        this.pool = pool;
        this.root = root;
        // Folds the 64-bit id into 32 bits by xoring its halves. For example, id 0x1_00000003
        // gives 3 ^ 1 = 2.
        spineSeed = unchecked((uint)(id ^ (id >> 32)));
        iron = root.GetComponent<IronMaidenIdentity>() != null;
        this.motion = motion;
        rig = root.GetComponent<Re4Rig>();
        skin = root.GetComponent<SkinnedMeshRenderer>();
        sound = root.AddComponent<AudioSource>();
        sound.playOnAwake = false;
        sound.spatialBlend = 1;
        sound.minDistance = 2;
        sound.maxDistance = 30;
        sound.dopplerLevel = 0;
        // The first breath comes one second after creation.
        breathAt = Plugin.Now + 1;
        if (pool == GanadoPool.Regenerator)
        {
            for (int i = 0; i < 7; i++)
            {
                pieces[i] = new GameObject[2];
                for (int intact = 0; intact < 2; intact++)
                    pieces[i][intact] = root.transform.Find($"regenerator_part_{i}_{intact}").gameObject;
            }
            // Bone for each tendril limb 0 to 5.
            int[] parents = [1, 4, 7, 13, 19, 23];
            for (int limb = 0; limb < 6; limb++)
                for (int branch = 0; branch < 3; branch++)
                {
                    GameObject tendril = Assets.Model("regenerator_tendril");
                    tendril.transform.SetParent(rig.Bone(parents[limb]), false);
                    // Limb 0 fans its branches 0.12 to each side and 0.15 up, limbs 1, 4 and 5
                    // spread them slightly, and limbs 2 and 3 stack all three at the bone.
                    tendril.transform.localPosition = limb switch
                    {
                        0 => branch switch { 0 => Vector3.zero, 1 => new Vector3(-.12f, .15f, 0), _ => new Vector3(.12f, .15f, 0) },
                        1 => branch == 0 ? new Vector3(0, 0, -.05f) : new Vector3(branch == 1 ? -.05f : .05f, 0, 0),
                        < 4 => Vector3.zero,
                        _ => branch == 0 ? new Vector3(0, 0, -.02f) : new Vector3(branch == 1 ? -.02f : .02f, 0, 0)
                    };
                    // Limb 2 turns 90 degrees, limb 3 turns -90, limbs 0 and 1 stay unturned, and
                    // limbs 4 and 5 flip 180 about z.
                    tendril.transform.localRotation = Quaternion.Euler(0, 0, limb switch { 2 => 90, 3 => -90, < 4 => 0, _ => 180 });
                    tendril.SetActive(false);
                    regeneration.Add((tendril, new OriginalMotion(tendril.GetComponent<Re4Rig>()), limb, branch));
                }
            for (int i = 0; i < 5; i++)
            {
                GameObject mark = Assets.Model("regenerator_weak");
                mark.transform.SetParent(rig.Bone(WeakBones[i]), false);
                mark.transform.localPosition = WeakOffsets[i];
                mark.transform.localRotation = Quaternion.Euler(i == 0 ? -27 : i is 2 or 3 ? 10 : 0, 0, 0);
                foreach (Renderer renderer in mark.GetComponentsInChildren<Renderer>())
                    renderer.sharedMaterials = renderer.sharedMaterials.Select(_ => Infrared()).ToArray();
                weak[i] = mark;
                weakMotion[i] = new OriginalMotion(mark.GetComponent<Re4Rig>());
                mark.SetActive(false);
            }
        }
        else
        {
            // Drop every triangle whose three vertices are mostly weighted to the head bones.
            var weights = skin.sharedMesh.boneWeights;
            noHelmet = UnityEngine.Object.Instantiate(skin.sharedMesh);
            // A vertex counts as head when its first three weights on rig ids 3 or 4 sum to more
            // than 0.5. For example, 0.4 on id 3 and 0.2 on id 4 give 0.6; the fourth weight is
            // not read.
            bool Head(int vertex)
            {
                bool Bone(int index)
                {
                    // Mesh bone indices outside rig.Ids count as non-head.
                    if (index < 0 || index >= rig.Ids.Length)
                        return false;
                    int id = rig.Ids[index];
                    return id is 3 or 4;
                }
                var weight = weights[vertex];
                return (Bone(weight.boneIndex0) ? weight.weight0 : 0)
                    + (Bone(weight.boneIndex1) ? weight.weight1 : 0)
                    + (Bone(weight.boneIndex2) ? weight.weight2 : 0) > .5f;
            }
            for (int sub = 0; sub < noHelmet.subMeshCount; sub++)
            {
                // Triangles come from the original mesh so their indices match the weights array
                // read above.
                int[] triangles = skin.sharedMesh.GetTriangles(sub);
                var kept = new List<int>();
                for (int triangle = 0; triangle < triangles.Length; triangle += 3)
                {
                    // A triangle is dropped only when all three of its vertices are head vertices.
                    if (!Head(triangles[triangle]) || !Head(triangles[triangle + 1]) || !Head(triangles[triangle + 2]))
                    {
                        kept.Add(triangles[triangle]);
                        kept.Add(triangles[triangle + 1]);
                        kept.Add(triangles[triangle + 2]);
                    }
                }
                noHelmet.SetTriangles(kept, sub);
            }
            // The parasite sits 0.2 above bone 2 and stays hidden until the Exposed bit appears.
            parasite = Assets.Model("armadura_parasite");
            parasite.transform.SetParent(rig.Bone(2), false);
            parasite.transform.localPosition = Vector3.up * .2f;
            parasiteMotion = new OriginalMotion(parasite.GetComponent<Re4Rig>());
            parasite.SetActive(false);
            var parasiteRig = parasite.GetComponent<Re4Rig>();
            for (int i = 0; i < 4; i++)
            {
                GameObject tendril = Assets.Model("armadura_tendril");
                // The four tendrils hang on parasite bones 22 to 25.
                tendril.transform.SetParent(parasiteRig.Bone(22 + i), false);
                tendril.transform.localRotation = Quaternion.Euler(i == 0 ? -38 : 0, 0, i == 1 ? 35 : i == 2 ? -30 : 0);
                tendrils.Add((tendril, new OriginalMotion(tendril.GetComponent<Re4Rig>())));
            }
        }
    }
    /// <summary>
    /// Null while the parasite is missing or hidden.
    /// </summary>
    public SkinnedMeshRenderer ParasiteSkin => parasite != null && parasite.activeSelf ? parasite.GetComponent<SkinnedMeshRenderer>() : null;
    public Vector3 GrabHand => rig.Bone(10).position;
    public Vector3 WeakPoint(int index) => weak[index].transform.position;
    string Bank => pool == GanadoPool.Regenerator ? "regenerator_" : "armadura_";
    void Sound(int cue)
    {
        // Cues map to two-digit lowercase hex names; for example, cue 0x1c on a Regenerator plays
        // regenerator_1c. A cue with no file on disk is silently skipped.
        if (File.Exists(Path.Combine(Plugin.AssetPath, "audio", Bank + cue.ToString("x2") + ".wav")))
            sound.PlayOneShot(GanadoAudio.Clip(Bank + cue.ToString("x2")), Plugin.Instance.AudioVolume);
    }
    /// <summary>
    /// The steps run in this order: pose, state-change sounds, anatomy changes, pool extras,
    /// frame-crossed sounds, breath, death and spines. The previous* fields are stored last because
    /// every earlier step compares against them.
    /// </summary>
    public void Present(GanadoState state, double age, int variant, double started, uint anatomy, double anatomyAt, float frame, int coreState = 0, double coreStarted = 0, Vector3? coreTarget = null)
    {
        string role = IndoorRules.Role(state, variant, iron);
        // A frozen Armadura samples one fixed frame, plays no frame sounds, and uses started
        // instead of the clock for parasite timing.
        bool held = state == GanadoState.ArmorFrozen;
        if (held)
            motion.SampleRole(role, age, false, frame);
        else
            motion.PlayRole(state, age, variant, started, -1, role);
        if (state != previous || previousStart != started)
        {
            // Going from impale to fatal impale with the same start time counts as the same clip
            // continuing.
            bool briefFatalResume = previous == GanadoState.RegImpale && state == GanadoState.RegImpaleFatal && previousStart == started;
            previous = state;
            previousStart = started;
            // The fatal state repeats the same native clip. Preserve its age so
            // only newly crossed frames play the finishing sounds.
            if (!briefFatalResume)
                previousAge = age < .5 ? -.001 : age;
            if (!briefFatalResume && age < .5)
            {
                if (state is GanadoState.RegHold or GanadoState.RegCrawlHold) Sound(0xe);
                if (state is GanadoState.RegImpale or GanadoState.RegImpaleFatal) Sound(0x35);
                if (state is GanadoState.RegFlinch or GanadoState.RegWeakHit) Sound(0x1c);
                if (state == GanadoState.ArmorHead) Sound(0x11);
                // Death plays cue 0x25 on a Regenerator and cue 4 on Armadura.
                if (GanadoRules.Dead(state)) Sound(pool == GanadoPool.Regenerator ? 0x25 : 4);
            }
        }
        if (anatomy != oldAnatomy)
        {
            if (pool == GanadoPool.Regenerator)
            {
                for (int i = 0; i < 7; i++)
                {
                    // Bits 8 to 14 mark lost limbs 0 to 6; lostAt is set only when a bit newly
                    // appears or on the first call.
                    bool lost = (anatomy & (1 << (8 + i))) != 0;
                    if (lost && (oldAnatomy == uint.MaxValue || (oldAnatomy & (1 << (8 + i))) == 0))
                        lostAt[i] = anatomyAt;
                    pieces[i][0].SetActive(!lost);
                    pieces[i][1].SetActive(lost);
                }
                // The mask 0x7f00 keeps newly lost limbs only. For example, old 0x0100 and new
                // 0x0300 leave 0x0200, so the burst and sound play.
                if (oldAnatomy != uint.MaxValue && (anatomy & 0x7f00u & ~oldAnatomy) != 0)
                {
                    Sound(0x18);
                    HeadLossEffects.Burst(root.transform.position + Vector3.up * 1.4f);
                }
            }
            else if ((anatomy & IndoorRules.Exposed) != 0)
            {
                // The helmetless mesh and the parasite are switched on when Exposed appears;
                // effects are skipped on the first call.
                if (noHelmet != null)
                    skin.sharedMesh = noHelmet;
                parasite.SetActive(true);
                if (oldAnatomy != uint.MaxValue)
                {
                    HeadLossEffects.Burst(rig.Bone(3).position);
                    Sound(7);
                    Sound(0x36);
                }
            }
            oldAnatomy = anatomy;
        }
        if (pool == GanadoPool.Regenerator)
        {
            foreach ((GameObject o, OriginalMotion m, int limb, int branch) in regeneration)
            {
                double elapsed = (Plugin.Now - lostAt[limb]);
                bool on = !GanadoRules.Dead(state) && (anatomy & (1 << (8 + limb))) != 0 && elapsed >= 5;
                o.SetActive(on);
                if (on)
                    m.SampleRole("regenerator_08f", elapsed - 5 + branch * MotionBank.Duration("regenerator_08f") / 4, true);
            }
            var player = GameNetworkManager.Instance?.localPlayerController;
            // Weak points are shown only to a local player who has thermal vision, only while
            // alive, and each one also needs its anatomy bit and a clear line from the camera.
            bool thermal = player != null && GameplayBridge.Thermal(player.actualClientId) && !GanadoRules.Dead(state);
            for (int i = 0; i < 5; i++)
            {
                bool show = thermal && (anatomy & (1 << i)) != 0 && !Physics.Linecast(player.gameplayCamera.transform.position, weak[i].transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
                weak[i].SetActive(show);
                if (show)
                    weakMotion[i].SampleRole("regenerator_083", Plugin.Now, true);
            }
        }
        else if (parasiteMotion != null && (anatomy & IndoorRules.Exposed) != 0)
        {
            // The parasite's scale is 1 - 0.9^(since * 30): 0 at exposure and about 0.958 one
            // second later.
            double since = Math.Max(0, (held ? started : Plugin.Now) - anatomyAt);
            double coreSince = Math.Max(0, (held ? started : Plugin.Now) - coreStarted);
            if (!held && coreTarget != null)
            {
                Vector3 toCore = coreTarget.Value - root.transform.position;
                toCore.y = 0;
                Vector3 forward = -root.transform.forward;
                // Signed horizontal angle from -root.forward to the target, clamped to plus or
                // minus 90 degrees.
                float yaw = Mathf.Clamp(Mathf.Atan2(Vector3.Cross(forward, toCore).y, Vector3.Dot(forward, toCore)) * Mathf.Rad2Deg, -90, 90);
                // The factor 1 - 0.9^(dt * 30) is 0.1 per frame at 30 fps and scales with frame
                // time.
                coreNeck = Mathf.Lerp(coreNeck, yaw, 1 - Mathf.Pow(.9f, Time.deltaTime * 30));
            }
            string coreClip = ArmaduraCore.Clip(coreState);
            parasiteMotion.SampleRole(coreClip, coreSince, ArmaduraCore.Loop(coreState));
            CoreNeck();
            if (previousCore != coreState || previousCoreStart != coreStarted)
            {
                previousCore = coreState;
                previousCoreStart = coreStarted;
                previousCoreAge = coreSince < .5 ? -.001 : coreSince;
                // A core state whose low four bits are 5 starts with cue 0x1e, but only when
                // joined within the first half second.
                if (!held && coreSince < .5 && (coreState & 0xf) == 5)
                    Sound(0x1e);
            }
            if (!held)
            {
                if ((coreState & 0xf) == 5)
                {
                    // Two timed cues: one at Delay/30 seconds (for example, a Delay of 15 gives
                    // 0.5 s) and one at 1.5 s, each played when that time lies between the last
                    // and current core age.
                    foreach ((double time, int cue) in new[] { (ArmaduraCore.Delay(coreState) / 30d, 0x1f), (1.5, 0x20) })
                        if (previousCoreAge < time && coreSince >= time)
                            Sound(cue);
                }
                // States whose low five bits equal 0x11 repeat cue 0x21 every 15 to 19 frames,
                // since Random.Range on ints excludes 20.
                if ((coreState & 0x1f) == 0x11 && Plugin.Now >= coreVoiceAt)
                {
                    Sound(0x21);
                    coreVoiceAt = Plugin.Now + UnityEngine.Random.Range(15, 20) / 30d;
                }
                previousCoreAge = coreSince;
            }
            parasite.transform.localScale = Vector3.one * (float)(1 - Math.Pow(.9, since * 30));
            for (int i = 0; i < tendrils.Count; i++)
                tendrils[i].m.SampleRole("armadura_04a", (held ? started : Plugin.Now) + i * MotionBank.Duration("armadura_04a") / 4, true);
        }
        // Plays authored locomotion sounds for frames passed since the last call, only while the
        // role is unchanged, since frames of another clip would not line up.
        if (!held && IndoorRules.Locomotion(state) && previousRole == role && MotionBank.Sequences.TryGetValue(role, out MotionSequence source))
        {
            float current = motion.CurrentFrame;
            for (int j = 0; j < source.Count; j++)
            {
                float authored = source.Frames[j];
                // Handles looping: if the frame went from 28 back to 2, authored frames above 28
                // or at or below 2 count.
                bool crossed = current >= previousFrame ? authored > previousFrame && authored <= current : authored > previousFrame || authored <= current;
                if (crossed && source.Sounds[j] > 0)
                    Sound(pool == GanadoPool.Armadura && source.Sounds[j] is 1 or 2 ? 0 : source.Sounds[j] - 1);
            }
        }
        if (!held && !IndoorRules.Locomotion(state) && MotionBank.Sequences.TryGetValue(role, out MotionSequence action))
        {
            // Walks the 30 fps frames after previousAge through age, clamped to the clip. For
            // example, 0.1 to 0.2 plays frames 4 to 6.
            int firstFrame = Math.Max(0, (int)Math.Floor(previousAge * 30) + 1);
            int lastFrame = Math.Min(action.Count - 1, (int)Math.Floor(age * 30));
            for (int i = firstFrame; i <= lastFrame; i++)
                if (action.Sounds[i] > 0)
                    Sound(action.Sounds[i] - 1);
        }
        if (!GanadoRules.Dead(state) && !held && Plugin.Now >= breathAt)
        {
            // Regenerators breathe cue 0x1f every 3 s; Armadura only reschedules every 5 s and
            // plays nothing.
            breathAt = Plugin.Now + (pool == GanadoPool.Regenerator ? 3 : 5);
            if (pool == GanadoPool.Regenerator) Sound(0x1f);
        }
        if (GanadoRules.Dead(state))
        {
            // The deathEffect flag limits the shatter to once per instance.
            if (pool == GanadoPool.Armadura && !deathEffect)
            {
                deathEffect = true;
                ShatterArmor();
            }
            // The body is hidden 3 s after the death clip ends.
            if (age > MotionBank.Duration(role) + 3)
                root.SetActive(false);
        }
        if (iron)
            PresentSpines(state, age, role);
        previousAge = age;
        previousFrame = motion.CurrentFrame;
        previousRole = role;
    }
    void PresentSpines(GanadoState state, double age, string role)
    {
        // Spines extend during a burst clip's active frames, during a RegThreat clip's active
        // frames, for the first 1.5 s of impale, and throughout fatal impale.
        bool imminent = state is GanadoState.RegImpale or GanadoState.RegImpaleFatal;
        bool burst = IronMaidenRules.Burst(state) && MotionBank.Sequences.TryGetValue(role, out MotionSequence burstMotion) && burstMotion.Active(age, 1);
        bool impaled = state == GanadoState.RegThreat && MotionBank.Sequences.TryGetValue(role, out MotionSequence impaleMotion) && impaleMotion.Active(age, 1);
        bool extended = burst || impaled || imminent && (state == GanadoState.RegImpaleFatal || age < 1.5);
        // Mode selects the target scale set: 2 for a burst, 1 for impale, and 0 otherwise.
        int mode = burst ? 2 : imminent ? 1 : 0;
        int group = 0;
        if (GanadoRules.Dead(state) && age < MotionBank.Duration(role) || (state == GanadoState.RegWeakHit || role is "regenerator_048" or "regenerator_049") && age < 2)
        {
            // While dying, weakened or knocked back, draw a deterministic pose per
            // frame from the spine seed so a resumed lifetime shows the same poses.
            uint frame = (uint)Math.Floor(age * 30);
            // Hashing seed and frame together means the same instance at the same age always gives
            // the same draw.
            uint value = unchecked((spineSeed ^ frame) * 747796405u + 2891336453u);
            int draw = (int)(value % 6);
            extended = draw < 5;
            // Draws 0 to 4 extend and 5 retracts. For example, draw 3 extends with mode 0 and
            // group 2, so only spines 6 to 8 move.
            mode = draw == 2 ? 2 : draw == 1 ? 1 : 0;
            group = draw == 3 ? 2 : draw == 4 ? 1 : 0;
            // Clearing spinesOut means an extended pose after this window replays the extend
            // sound.
            spinesOut = false;
        }
        else if (extended != spinesOut)
        {
            spinesOut = extended;
            // Extend and retract sounds play only on a change outside the random window.
            Sound(extended ? 0x32 : 0x33);
        }
        for (int i = 0; i < 14; i++)
        {
            Transform spine = rig.Bone(46 + i);
            // Missing spine bones are skipped, and their ease value stays as it was.
            if (spine == null)
                continue;
            // Group 0 moves all fourteen spines, group 1 only spines 3 to 5, and group 2 only
            // spines 6 to 8.
            spines[i] = IronMaidenRules.SpineEase(spines[i], extended && (group == 0 || group == 1 && i >= 3 && i <= 5 || group == 2 && i >= 6 && i <= 8), Time.deltaTime);
            spine.localScale = new Vector3(Mathf.Lerp(1, IronMaidenRules.SpineScale(i, mode, 0), spines[i]),
                Mathf.Lerp(1, IronMaidenRules.SpineScale(i, mode, 1), spines[i]),
                Mathf.Lerp(1, IronMaidenRules.SpineScale(i, mode, 2), spines[i]));
        }
    }
    // Splits the baked armour mesh by dominant bone into short-lived physics pieces.
    void ShatterArmor()
    {
        var baked = new Mesh();
        // Baking captures the current posed vertices, so the pieces start where the armour stands.
        skin.BakeMesh(baked);
        UnityEngine.Vector3[] vertices = baked.vertices;
        var weights = skin.sharedMesh.boneWeights;
        var partsByBone = new Dictionary<int, List<(int a, int b, int c, int sub)>>();
        for (int sub = 0; sub < baked.subMeshCount; sub++)
        {
            int[] triangles = baked.GetTriangles(sub);
            for (int triangle = 0; triangle < triangles.Length; triangle += 3)
            {
                // The piece for each triangle is chosen by boneIndex0 of its first vertex.
                int bone = weights[triangles[triangle]].boneIndex0;
                if (!partsByBone.TryGetValue(bone, out var tris))
                    partsByBone[bone] = tris = [];
                tris.Add((triangles[triangle], triangles[triangle + 1], triangles[triangle + 2], sub));
            }
        }
        var colliders = new List<Collider>();
        foreach (var part in partsByBone.Values)
        {
            var piece = new GameObject("Armadura fallen armor");
            piece.transform.SetPositionAndRotation(root.transform.position, root.transform.rotation);
            piece.transform.localScale = root.transform.lossyScale;
            // Each shard copies the whole baked vertex set and keeps only its own triangles, so
            // indices stay valid.
            var shard = UnityEngine.Object.Instantiate(baked);
            shard.subMeshCount = baked.subMeshCount;
            for (int sub = 0; sub < shard.subMeshCount; sub++)
                shard.SetTriangles(part.Where(t => t.sub == sub).SelectMany(t => new[] { t.a, t.b, t.c }).ToArray(), sub);
            int[] indices = part.SelectMany(t => new[] { t.a, t.b, t.c }).Distinct().ToArray();
            // Bounds cover only the vertices this shard uses; indices is never empty because every
            // part holds at least one triangle.
            var bounds = new Bounds(vertices[indices[0]], Vector3.zero);
            foreach (int vertex in indices)
                bounds.Encapsulate(vertices[vertex]);
            shard.bounds = bounds;
            piece.AddComponent<MeshFilter>().sharedMesh = shard;
            piece.AddComponent<MeshRenderer>().sharedMaterials = skin.sharedMaterials;
            var shape = piece.AddComponent<BoxCollider>();
            shape.center = shard.bounds.center;
            // The collider is at least 0.035 on each side, so flat pieces still have volume.
            shape.size = Vector3.Max(shard.bounds.size, Vector3.one * .035f);
            var body = piece.AddComponent<Rigidbody>();
            body.mass = .3f;
            body.velocity = Vector3.up * .5f;
            // The pieces ignore one another and collide only with the world.
            foreach (Collider other in colliders)
                Physics.IgnoreCollision(shape, other);
            colliders.Add(shape);
            // The shard mesh and its object are destroyed after 5 s.
            UnityEngine.Object.Destroy(shard, 5);
            UnityEngine.Object.Destroy(piece, 5);
        }
        // The live body and every skinned child are hidden once the pieces stand in for them.
        skin.enabled = false;
        foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>())
            renderer.enabled = false;
        UnityEngine.Object.Destroy(baked);
    }
}

/// <summary>
/// Marks the iron variant's model; it holds nothing.
/// </summary>
public sealed class IronMaidenIdentity : MonoBehaviour { }
