// The host's part, as BepInEx and the game do it, on the stand-in (stubs/): lays out the plug-in folder, adds the
// devices, loads the plug-in, builds the game's world (singletons, ground, item, creature and player prefabs, the
// local player) and runs the engine's frame loop until the `quit` command.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using Lanvevex.Tools;
using StandIn;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using Object = UnityEngine.Object;

namespace Lanvevex.Host
{
    public static class World
    {
        /// <summary>
        /// Run paces frames with its own arithmetic in whole milliseconds (frame * 1000 / 60), so
        /// it does not read this constant.
        /// </summary>
        public const float FrameTime = 1f / 60f;
        /// <summary>
        /// Index 0 is the thumb: PlayerPrefab places the first finger closer to the hand and
        /// further forward than the other four.
        /// </summary>
        static readonly string[] FingerNames = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
        /// <summary>
        /// The inactive root that Build sets up; Prefab parents every prefab under it, so it must
        /// be set before the first Prefab, Item or Creature call.
        /// </summary>
        static Transform _prefabs;

        /// <summary>
        /// Writes both data files when neither is in the folder (remove or truncate one to see the plug-in refuse
        /// it), loads the plug-in from the folder, then builds the world and spawns the local player.
        /// </summary>
        public static Player Start(string pluginDir)
        {
            // The full path makes both the copied dll's path and the Location that Chainloader
            // records absolute.
            pluginDir = Path.GetFullPath(pluginDir);
            Directory.CreateDirectory(pluginDir);
            // Both files are written only when both are missing. If one is present, nothing is
            // written, so a removed or truncated file stays that way.
            if (!File.Exists(Path.Combine(pluginDir, "lanvevex_data.bin")) && !File.Exists(Path.Combine(pluginDir, "lanvevex_anims_all.bin")))
                DataWriter.WriteAll(pluginDir);
            string dll = Path.Combine(pluginDir, "Lanvevex.dll");
            // Copies the host's own assembly, which holds Plugin, to Lanvevex.dll and overwrites
            // any earlier copy. Load then records this path as the plug-in's Location.
            File.Copy(typeof(Plugin).Assembly.Location, dll, true);
            // This must come before Load, because the BaseUnityPlugin constructor builds the
            // plug-in's .cfg path from Paths.ConfigPath.
            BepInEx.Paths.ConfigPath = Path.Combine(pluginDir, "config");
            Devices.Add(pluginDir);
            // Load registers the PluginInfo and then adds the plug-in to the manager object. The
            // world is only built afterwards by Build.
            Chainloader.Load<Plugin>(dll);
            return Build();
        }

        /// <summary>Frames of 1/60 s, paced to real time unless fast, until `quit`; standard input's lines come before each.</summary>
        public static void Run(bool fast)
        {
            var clock = Stopwatch.StartNew();
            Devices.Listen();
            // Frames are numbered from 1, and QuitRequested is checked before each frame, so a
            // quit during a frame ends the loop before the next one starts.
            for (long frame = 1; !Engine.QuitRequested; frame++)
            {
                Devices.Pump();
                Engine.Frame(FrameTime);
                // This is the target time minus the elapsed time, in ms. For frame 60 the target
                // is 60000/60 = 1000 ms; at 980 ms elapsed the loop sleeps 20. When behind, ahead
                // ≤ 0, and frames run without sleeping until they catch up. Frame 1's target is 16
                // ms because of integer division.
                int ahead = (int)(frame * 1000 / 60 - clock.ElapsedMilliseconds);
                if (!fast && ahead > 0) Thread.Sleep(ahead);
            }
        }

        static Player Build()
        {
            // ZNet's Awake reads the s_client, s_port and s_address values that Program sets
            // before Start. Prefab and Item later use ZNetScene.instance and ObjectDB.instance,
            // which those components' Awake sets, so these components come first.
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<Game>();
            main.AddComponent<MonoUpdaters>();
            main.AddComponent<EnvMan>();
            main.AddComponent<AudioMan>();
            var gui = new GameObject("GUI");
            AdrenalineBar(gui.AddComponent<Hud>());
            gui.AddComponent<MessageHud>();
            gui.AddComponent<InventoryGui>();
            var cam = new GameObject("Main Camera");
            cam.AddComponent<Camera>();
            cam.AddComponent<GameCamera>();

            var ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
            var box = ground.AddComponent<BoxCollider>();
            // A 1000 × 1 × 1000 box centred at y = -0.5, so its top face is the ground at y = 0.
            box.size = new Vector3(1000f, 1f, 1000f);
            box.center = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<Heightmap>();

            // Prefabs live under an inactive root, so they never wake; copies of them do.
            var prefabs = new GameObject("_Prefabs");
            // The root is deactivated before any prefab is parented under it.
            prefabs.SetActive(false);
            _prefabs = prefabs.transform;
            // Kept so that PlayerPrefab can set it as the player's unarmed weapon.
            var unarmed = Item("PlayerUnarmed", ItemType.OneHandedWeapon, Skills.SkillType.Unarmed, 0f);
            Item("SwordIron", ItemType.OneHandedWeapon, Skills.SkillType.Swords, 0.9f);
            Item("Club", ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 0.7f);
            Item("AxeBronze", ItemType.OneHandedWeapon, Skills.SkillType.Axes, 0.6f);
            Item("AtgeirBronze", ItemType.TwoHandedWeapon, Skills.SkillType.Polearms, 1.9f);
            Item("SpearFlint", ItemType.OneHandedWeapon, Skills.SkillType.Spears, 1.8f);
            Item("KnifeCopper", ItemType.OneHandedWeapon, Skills.SkillType.Knives, 0.3f);
            Item("THSwordKrom", ItemType.TwoHandedWeapon, Skills.SkillType.Swords, 1.4f);
            Item("SledgeStagbreaker", ItemType.TwoHandedWeapon, Skills.SkillType.Clubs, 1.2f);
            Item("Battleaxe", ItemType.TwoHandedWeapon, Skills.SkillType.Axes, 1.2f);
            Item("FistFenrirClaw", ItemType.TwoHandedWeapon, Skills.SkillType.Unarmed, 0.25f);
            Item("SwordDualBlackmetal", ItemType.TwoHandedWeapon, Skills.SkillType.Swords, 0.9f, "dual_sword");
            // Scythes and Throwing have no named SkillType here; their skill value is the absolute
            // stable hash of the skill's name, cast to the enum.
            Item("ScytheBlackmetal", ItemType.TwoHandedWeapon, (Skills.SkillType)System.Math.Abs("Scythes".GetStableHashCode()), 1.5f);
            Item("AxeThrowingBlackmetal", ItemType.OneHandedWeapon, (Skills.SkillType)System.Math.Abs("Throwing".GetStableHashCode()), 0.5f);
            Item("ShieldWood", ItemType.Shield, Skills.SkillType.Blocking, 0.6f);
            // Of all the items, only ShieldBanded gets a block power.
            Item("ShieldBanded", ItemType.Shield, Skills.SkillType.Blocking, 0.7f).m_itemData.m_shared.m_blockPower = 36f;
            Item("Torch", ItemType.Torch, Skills.SkillType.Clubs, 0.6f);
            Item("MaceSilver", ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 0.8f);
            Effects(Item("SwordDyrnwyn", ItemType.OneHandedWeapon, Skills.SkillType.Swords, 1.1f));
            // The dummy gets no BaseAI.
            Creature("TrainingDummy", Character.Faction.TrainingDummy, false);
            Creature("Boar", Character.Faction.ForestMonsters, true);
            var prefab = PlayerPrefab(unarmed);
            // Extras runs after PlayerPrefab because it fills the player prefab's perfect-block
            // effect list.
            Extras(prefab.GetComponent<Player>());

            // The game spawns the local player from its prefab, then equips what the profile holds.
            var player = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            Player.m_localPlayer = player;
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordIron"), 1);
            // Equips the first item in the inventory after the sword is added.
            player.EquipItem(player.GetInventory().GetAllItems()[0]);
            player.m_guardianPower = "GP_Eikthyr";
            return player;
        }

        /// <summary>The body's skin round the torso: an oval band on each spine bone, bound to the bones where they rest.</summary>
        static Mesh Torso(SkinnedMeshRenderer body)
        {
            var verts = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var tris = new List<int>();
            var bones = body.bones;
            for (int b = 0; b < bones.Length; b++)
            {
                // Only these four bones get a band. Every other bone is skipped and adds no
                // vertices.
                if (bones[b].name is not ("Hips" or "Spine" or "Spine1" or "Spine2")) continue;
                for (int k = 0; k < 8; k++)
                {
                    // verts.Count is still this bone's first index, because its 16 vertices are
                    // added only in the next loop. Indices 0–7 form the lower ring and 8–15 the
                    // upper ring. Example for the first bone, k = 7: a = 7, next = 0, giving
                    // triangles (7, 15, 8) and (7, 8, 0), which close the band.
                    int a = verts.Count + k, next = verts.Count + (k + 1) % 8;
                    tris.AddRange(new[] { a, a + 8, next + 8, a, next + 8, next });
                }
                for (int i = 0; i < 16; i++)
                {
                    // An oval 0.16 across x and 0.11 deep in z, at 45° steps. i < 8 gives the ring
                    // at the bone (y = 0), and i ≥ 8 repeats the same angles 0.14 higher (i = 8
                    // gives angle 2π, the same as 0).
                    var at = new Vector3(0.16f * Mathf.Cos(i * Mathf.PI / 4f), i < 8 ? 0f : 0.14f, 0.11f * Mathf.Sin(i * Mathf.PI / 4f));
                    // The point is taken from the bone's space to world space, then into the body
                    // renderer's local space, which is where a mesh's vertices live.
                    verts.Add(body.transform.InverseTransformPoint(bones[b].TransformPoint(at)));
                    // Each vertex follows only its own bone. b indexes body.bones, which the bind
                    // poses below share.
                    weights.Add(new BoneWeight { boneIndex0 = b, weight0 = 1f });
                }
            }
            var mesh = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray(), boneWeights = weights.ToArray() };
            // One bind pose per bone, taken from where the bones rest now, so the skin sits as
            // built until a bone moves.
            mesh.bindposes = bones.Select(t => t.worldToLocalMatrix * body.transform.localToWorldMatrix).ToArray();
            mesh.RecalculateNormals();
            return mesh;
        }

        /// <summary>
        /// The rest of what the game's databases hold that the debug commands look at: a boss, a campfire piece with its
        /// flames, a cape that is a bone cloth, the guardian power's status effect, and the player's parry effects.
        /// </summary>
        static void Extras(Player player)
        {
            Creature("Eikthyr", Character.Faction.Boss, true);
            // The flag is set on the registered prefab, so every copy of it is a boss.
            ZNetScene.instance.GetPrefab("Eikthyr").GetComponent<Character>().m_boss = true;

            var fire = Prefab("fire_pit", "piece");
            fire.AddComponent<Piece>();
            fire.AddComponent<Fireplace>();
            var stones = fire.AddComponent<BoxCollider>();
            // A 1.5 × 0.3 × 1.5 ring of stones whose base is at y = 0; the flames sit on its top
            // at 0.3.
            stones.size = new Vector3(1.5f, 0.3f, 1.5f);
            stones.center = new Vector3(0f, 0.15f, 0f);
            var flames = Child(fire.transform, "flames", 0f, 0.3f, 0f).gameObject;
            flames.AddComponent<ParticleSystem>();

            // Length 0 makes Item return right after adding "attach", so the cape has no box
            // model, only its cloth.
            var cape = Item("CapeDeerHide", ItemType.Shoulder, Skills.SkillType.None, 0f).transform.Find("attach");
            var cloth = Child(cape, "CapeCloth").gameObject.AddComponent<MagicaCloth2.MagicaCloth>();
            // The cloth's chain starts 1.45 m up and 0.16 m behind. Each of its two links hangs
            // 0.35 m lower and 0.03 m further back.
            var root = Child(cloth.transform, "cape_root", 0f, 1.45f, -0.16f);
            Child(Child(root, "cape_1", 0f, -0.35f, -0.03f), "cape_2", 0f, -0.35f, -0.03f);
            // Only the chain's root is listed; cape_1 and cape_2 hang below it.
            cloth.SerializeData.rootBones.Add(root);

            var power = ScriptableObject.CreateInstance<StatusEffect>();
            power.name = "GP_Eikthyr";
            power.m_ttl = 300f;
            ObjectDB.instance.m_StatusEffects.Add(power);

            var vfx = Prefab("vfx_perfectblock", "Default");
            vfx.AddComponent<ParticleSystem>();
            var sfx = Prefab("sfx_perfectblock", "Default");
            sfx.AddComponent<AudioSource>();
            sfx.AddComponent<ZSFX>();
            // This replaces the player prefab's perfect-block list with these two prefabs: the
            // particles and the sound.
            player.m_perfectBlockEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = vfx }, new EffectList.EffectData { m_prefab = sfx } };
        }

        /// <summary>The HUD's adrenaline bar as its prefab has it: a root with an animator, the fast and slow bars' images, the count.</summary>
        static void AdrenalineBar(Hud hud)
        {
            // The HUD child is a plain object and gets its RectTransform added here; the other
            // parts hang under it.
            var root = hud.m_adrenalineBarRoot = Child(hud.transform, "AdrenalineBar").gameObject.AddComponent<RectTransform>();
            hud.m_adrenalineAnimator = root.gameObject.AddComponent<Animator>();
            hud.m_adrenalineBarFast = Child(root, "Fast").gameObject.AddComponent<GuiBar>();
            hud.m_adrenalineBarSlow = Child(root, "Slow").gameObject.AddComponent<GuiBar>();
            hud.m_adrenalineBarFast.gameObject.AddComponent<UnityEngine.UI.Image>();
            hud.m_adrenalineBarSlow.gameObject.AddComponent<UnityEngine.UI.Image>();
            hud.m_adrenalineText = Child(root, "Count").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        }

        static GameObject Prefab(string name, string layer)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            // With worldPositionStays false, the prefab keeps its own local values. Registering it
            // in m_prefabs lets GetPrefab and CreateObject find it by name, first match first.
            go.transform.SetParent(_prefabs, false);
            ZNetScene.instance.m_prefabs.Add(go);
            return go;
        }

        static Transform Child(Transform parent, string name, float x = 0f, float y = 0f, float z = 0f)
        {
            // A child takes its parent's layer, so a model under an item stays on the "item"
            // layer.
            var t = new GameObject(name) { layer = parent.gameObject.layer }.transform;
            t.SetParent(parent, false);
            t.localPosition = new Vector3(x, y, z);
            return t;
        }

        /// <summary>An item: its data, and its held model (child "attach") with the blade along +y from the grip, or a shield's board.</summary>
        static ItemDrop Item(string name, ItemType type, Skills.SkillType skill, float length, string animation = "")
        {
            var go = Prefab(name, "item");
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            // For example, "SwordIron" becomes "$item_swordiron".
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_skillType = skill;
            shared.m_damages.m_slash = 20f;
            shared.m_attack.m_attackAnimation = animation;
            ObjectDB.instance.m_items.Add(go);
            var attach = Child(go.transform, "attach");
            // A length of 0 or less (PlayerUnarmed, CapeDeerHide) leaves only the empty "attach"
            // child, with no model.
            if (length <= 0f) return drop;
            var model = Child(attach, "model");
            var mesh = new Mesh();
            // A shield is a length × length board 0.06 thick. A weapon is 0.06 wide and 0.02
            // thick, and its y range is set below.
            var half = type == ItemType.Shield ? new Vector3(length / 2f, length / 2f, 0.03f) : new Vector3(0.03f, 0f, 0.01f);
            // A weapon starts 0.1 below the grip. SwordIron (0.9) spans x −0.03..0.03, y −0.1..0.9
            // and z −0.01..0.01.
            var from = type == ItemType.Shield ? -half : new Vector3(-half.x, -0.1f, -half.z);
            // A shield's boss stands out of its front (+z), so its box isn't centred on its thin axis.
            var to = type == ItemType.Shield ? half + new Vector3(0f, 0f, 0.05f) : new Vector3(half.x, length, half.z);
            var corners = new Vector3[8];
            // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, from either from or to. i = 0
            // is from, and i = 7 is to.
            for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) == 0 ? from.x : to.x, (i & 2) == 0 ? from.y : to.y, (i & 4) == 0 ? from.z : to.z);
            mesh.vertices = corners;
            // The mesh has corners but no triangles, so only its bounds carry the size.
            mesh.RecalculateBounds();
            model.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.gameObject.AddComponent<MeshRenderer>();
            return drop;
        }

        /// <summary>
        /// The game's effect prefabs the weapon skills copy: Dyrnwyn's torch fire, the lightning burst with its
        /// light, the ice blocker, and a sound with its clip.
        /// </summary>
        static void Effects(ItemDrop dyrnwyn)
        {
            Child(Child(dyrnwyn.transform.Find("attach"), "Burny vfx"), "fx_Torch_Basic").gameObject.AddComponent<ParticleSystem>();
            Child(Prefab("fx_himminafl_aoe", "Default").transform, "Point light (1)").gameObject.AddComponent<Light>();
            var ice = Child(Prefab("IceBlocker", "Default").transform, "ice");
            ice.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            ice.gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "ice" };
            Child(ice, "Point light", 0f, 0.5f).gameObject.AddComponent<Light>();
            var sound = Prefab("sfx_dragon_coldball_launch", "Default");
            sound.AddComponent<AudioSource>();
            // 66150 mono samples at 44100 Hz make a 1.5 s clip.
            sound.AddComponent<ZSFX>().m_audioClips = [AudioClip.Create("coldball_launch", 66150, 1, 44100, false)];
        }

        static void Creature(string name, Character.Faction faction, bool ai)
        {
            var go = Prefab(name, "character");
            go.AddComponent<Rigidbody>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.6f;
            // With radius 0.5, height 1.6 and centre 0.8, the capsule spans y 0 to 1.6 from the
            // creature's origin.
            capsule.center = new Vector3(0f, 0.8f, 0f);
            go.AddComponent<ZNetView>();
            // Only creatures made with ai set get a BaseAI.
            if (ai) go.AddComponent<BaseAI>();
            go.AddComponent<Character>().m_faction = faction;
        }

        /// <summary>
        /// The player: body, net view, skills, a visual with an animator over a humanoid skeleton (the game's bone
        /// names, T-pose, 1.8 m) skinned by the body model, the hand and back attach points, and the controls.
        /// </summary>
        static GameObject PlayerPrefab(ItemDrop unarmed)
        {
            var go = Prefab("Player", "character");
            go.AddComponent<Rigidbody>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.radius = 0.3f;
            capsule.height = 1.85f;
            // The centre is half of 1.85, so the capsule's bottom is at the player's origin.
            capsule.center = new Vector3(0f, 0.925f, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<Skills>();

            var visual = Child(go.transform, "Visual");
            var animator = visual.gameObject.AddComponent<Animator>();
            animator.avatar = new Avatar();
            visual.gameObject.AddComponent<CharacterAnimEvent>();
            // The hips are 1 m above the visual. Up the chain: Spine at 1.1, Spine1 at 1.22,
            // Spine2 at 1.36, Neck at 1.52 and Head at 1.62.
            var hips = Child(Child(visual, "Armature"), "Hips", 0f, 1f, 0f);
            var spine2 = Child(Child(Child(hips, "Spine", 0f, 0.1f, 0f), "Spine1", 0f, 0.12f, 0f), "Spine2", 0f, 0.14f, 0f);
            Child(Child(spine2, "Neck", 0f, 0.16f, 0f), "Head", 0f, 0.1f, 0f);
            var hands = new Transform[2];
            var feet = new Transform[2];
            for (int s = 0; s < 2; s++)
            {
                string side = s == 0 ? "Left" : "Right";
                // The sign mirrors the sides: left is built along −x and right along +x.
                float x = s == 0 ? -1f : 1f;
                // The arm points straight out for the T-pose. From Spine2, the shoulder is 0.07
                // out, arm 0.19, forearm 0.46 and hand 0.71.
                var hand = Child(Child(Child(Child(spine2, side + "Shoulder", 0.07f * x, 0.12f, 0f), side + "Arm", 0.12f * x), side + "ForeArm", 0.27f * x), side + "Hand", 0.25f * x);
                for (int f = 0; f < 5; f++)
                {
                    // The thumb sits 0.03 out and 0.04 forward. The other fingers sit 0.09 out,
                    // with z = 0.03 − 0.015·f: index 0.015, middle 0, ring −0.015, pinky −0.03.
                    var joint = Child(hand, side + "Hand" + FingerNames[f] + "1", (f == 0 ? 0.03f : 0.09f) * x, 0f, f == 0 ? 0.04f : 0.03f - 0.015f * f);
                    // Each finger gets joints numbered 2 and 3, each a further 0.03 along x.
                    for (int j = 2; j <= 3; j++) joint = Child(joint, side + "Hand" + FingerNames[f] + j, 0.03f * x);
                }
                hands[s] = Child(hand, side + "Hand_Attach", 0.08f * x);
                // The upper leg is 0.1 out and 0.05 down, the knee 0.43 lower and the foot 0.42
                // lower, so the foot ends 0.1 m above the visual and the toe 0.02 m above it.
                var foot = Child(Child(Child(hips, side + "UpLeg", 0.1f * x, -0.05f, 0f), side + "Leg", 0f, -0.43f, 0f), side + "Foot", 0f, -0.42f, 0f);
                Child(foot, side + "ToeBase", 0f, -0.08f, 0.12f);
                feet[s] = foot;
            }
            Child(spine2, "BackOneHanded_Attach", 0f, 0.1f, -0.15f);
            Child(spine2, "BackTwohanded_Attach", 0f, 0.1f, -0.18f);
            Child(spine2, "BackShield_Attach", 0f, 0.05f, -0.2f);

            var body = Child(visual, "body").gameObject.AddComponent<SkinnedMeshRenderer>();
            // The bones are every transform under the hips, the hips included and inactive ones as
            // well, minus the _Attach points. This must be set before Torso, which reads the array
            // and indexes into it.
            body.bones = hips.GetComponentsInChildren<Transform>(true).Where(t => !t.name.EndsWith("_Attach")).ToArray();
            body.rootBone = hips;
            body.sharedMesh = Torso(body);
            var vis = go.AddComponent<VisEquipment>();
            vis.m_bodyModel = body;
            // hands[1] was built on the Right side and hands[0] on the Left.
            vis.m_rightHand = hands[1];
            vis.m_leftHand = hands[0];
            vis.m_backMelee = spine2.Find("BackOneHanded_Attach");
            vis.m_backTwohandedMelee = spine2.Find("BackTwohanded_Attach");
            vis.m_backShield = spine2.Find("BackShield_Attach");
            // The feet are listed left first, then right, in the order the loop built them.
            go.AddComponent<FootStep>().m_feet.AddRange(feet);
            go.AddComponent<Player>().m_unarmedWeapon = unarmed;
            go.AddComponent<PlayerController>();
            return go;
        }
    }
}
