/*
 * Checks the debug commands one job at a time by sending lines through the shared host world and
 * reading back what results.log gained. Do wraps host.Run with an end marker built from the class
 * name, a counter and the current frame count; the final log command writes it, so each call
 * returns only once its own batch has run. Some assertions read the text, and others probe the
 * scene directly: the player's bones and position, the camera, colliders, mesh renderers, EnvMan
 * and Time. Because every test shares one world, each one ends by undoing what it changed: removed
 * items, cleared creatures, destroyed ramps and restored settings.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Lanvevex;
using Lanvevex.Host;
using StandIn;
using UnityEngine;
using Xunit;

namespace PluginTests
{
    /// <summary>The debug commands (jobs P14, P16–P20) through commands.txt, read back from results.log.</summary>
    [Collection("host")]
    public class CommandTests(HostWorld host)
    {
        /// <summary>
        /// xUnit makes a new instance of the class for each test, so this counter starts again in
        /// every test; the frame count in the marker keeps markers from different tests apart.
        /// </summary>
        int _n;

        /// <summary>Runs the lines and every frame until they are all done; returns what results.log gained.</summary>
        string Do(params string[] lines)
        {
            // For example, the third call in a test started at frame 412 waits for "done
            // CommandTests 3 412", which no earlier batch could have written.
            string end = $"done {GetType().Name} {++_n} {Time.frameCount}";
            // The marker is both the text Run waits for and the argument of the last log command;
            // carriage returns are stripped so regexes can match on \n alone.
            return host.Run(end, [.. lines, "log " + end]).Replace("\r", "");
        }

        /// <summary>
        /// Vp is the local player that the commands act on.
        /// </summary>
        static Player Vp => Player.m_localPlayer;

        static void DestroyRamps()
        {
            // FindObjectsOfTypeAll also finds inactive ramps. Destroy takes effect only at the end
            // of the frame, so one frame is run afterwards before later raycasts or counts look at
            // the scene.
            foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.name == "eh_test_ramp")) Object.Destroy(o);
            Engine.Frame(World.FrameTime);
        }

        [Fact]
        public void P14_Animation()
        {
            var thigh = Vp.GetComponentsInChildren<Transform>().First(t => t.name == "LeftUpLeg");
            // The host's skeleton rests with every local rotation at identity.
            float Swing() => 2f * Mathf.Acos(Mathf.Min(1f, Mathf.Abs(thigh.localRotation.w))) * Mathf.Rad2Deg;
            // A tiny stick push lets the legs settle into idle before the rest angle is sampled.
            Do("stick 0 0 0.1", "wait 0.5");
            float idle = Swing();
            // The trace starts before the full forward push, and the 0.4 s wait gets the body
            // moving before the 40-frame sample.
            Do("ytrace start", "stick 0 1 1.2", "wait 0.4");
            float lo = 999f, hi = 0f;
            for (int i = 0; i < 40; i++)
            {
                Engine.Frame(World.FrameTime);
                lo = Mathf.Min(lo, Swing());
                hi = Mathf.Max(hi, Swing());
            }
            // The trace stop returns the trace lines, and clipfeet is checked on a real clip and
            // an unknown one.
            string trace = Do("wait 1", "ytrace stop", "clipfeet a000_020000", "clipfeet nosuch");
            // The chooser goes from idle to the walk and run clips; the legs swing with them, away from the rest pose.
            Assert.Matches(@"speed [0-2]\.\d .* hips \d\.\d{3} drawn .* clip a000_020000 ", trace);
            Assert.Matches(@"speed [4-9]\.\d .* hips \d\.\d{3} drawn .* clip a000_020100 ", trace);
            // The thigh must swing over more than 10° during the sample and reach more than 10°
            // past its idle angle.
            Assert.True(hi - lo > 10f && hi > idle + 10f, $"thigh {lo:0}-{hi:0}°, idle {idle:0}°");
            Assert.Matches(@"clipfeet a000_020000: feet \(.+\) / \(.+\), apart 0\.[3-9]\d m, pelvis y 0\.9\d", trace);
            Assert.Contains("clipfeet: no nosuch", trace);
        }

        [Fact]
        public void P16_CameraFacingLockOnTeleport()
        {
            string log = Do("tp 2 0 3", "face 90", "wait 0.1", "status");
            Assert.Contains("status: pos (2.00, 0.00, 3.00) yaw 90 ", log);
            // The sim's x is mirrored, so a position x of 2 appears as -2.
            Assert.Contains("| sim pos -2.00,0.00,3.00 ", log);
            log = Do("look 45 20", "turn 180", "wait 0.1", "status", "ytrace start", "wait 0.05", "ytrace stop");
            Assert.Contains("status: pos (2.00, 0.00, 3.00) yaw 180 ", log);
            // The trace writes the heading of 180 as -180, which is the same heading, and the
            // camera and look both hold the 45° set by look.
            Assert.Matches(@"yaw -180 cam 45 look 45 .* rot 180\.0", log);

            Do("cam 0 2 -4", "wait 0.1");
            Assert.False(GameCamera.instance.enabled);
            // With a camera offset set, GameCamera is off and the main camera sits at that offset
            // in the player's local space.
            Assert.True(Vector3.Distance(Camera.main.transform.position, Vp.transform.TransformPoint(new Vector3(0f, 2f, -4f))) < 0.01f);
            Do("cam off", "camdist 6", "wait 0.1");
            Assert.True(GameCamera.instance.enabled);
            // After cam off, GameCamera drives the camera again and keeps it 6 m from the eye
            // point, checked to two decimals.
            Assert.Equal(6f, Vector3.Distance(Camera.main.transform.position, Vp.GetEyePoint()), 2);
            // Moving sideways without a right stick, the pad camera turns after a 3 s idle toward the motion.
            float yaw = Camera.main.transform.eulerAngles.y;
            Do("camdist 4", "padcam true", "stick 1 0 4", "wait 4.2", "padcam false");
            // Wraps the change in yaw into -180 to 180: from 350° to 10°, (10 − 350 + 540) % 360 −
            // 180 = 20.
            float turned = (Camera.main.transform.eulerAngles.y - yaw + 540f) % 360f - 180f;
            Assert.True(Mathf.Abs(turned) > 10f, $"turned {turned:0}°");

            log = Do("tp 0 0 0", "face 0", "target TrainingDummy 4", "goto TrainingDummy", "goto Nothing", "press LockOn", "wait 0.3", "status");
            // goto stands 1.5 m beyond the dummy on the far side and faces back toward it, at 180.
            Assert.Matches(@"goto: TrainingDummy\(Clone\) at \(-?0\.0, -?0\.0, 4\.0\), standing at \(-?0\.0, 0\.\d, 5\.5\) facing 180", log);
            Assert.Contains("goto: no Nothing near", log);
            Assert.Contains("| lock TrainingDummy(Clone) |", log);
            // Clearing the dummy drops the lock, as the next status shows.
            Assert.Contains("| lock none |", Do("clear TrainingDummy", "wait 0.3", "tp 0 0 0", "face 0", "status"));
        }

        [Fact]
        public void P17_WorldAndSpawning()
        {
            // "spawn" makes an ordinary boar at 4 m with 100 hp; "target" makes one at 2 m with
            // 100000 hp, and unknown names are reported for both.
            string log = Do("face 0", "spawn Boar 4", "spawn Nothing", "target Boar 2", "target Nothing", "near 5");
            Assert.Matches(@"spawn: Boar at \(.+\)\n", log);
            Assert.Contains("spawn: Nothing not found", log);
            Assert.Contains("target: Nothing not found", log);
            Assert.Matches(@"near: Boar\(Clone\) 4\.0 m .* enemy True, dead False, layer character, hp 100\.0,", log);
            Assert.Matches(@"near: Boar\(Clone\) 2\.0 m .* hp 100000\.0,", log);
            // The boar made by target has its AI switched off.
            Assert.False(Character.GetAllCharacters().First(c => c.GetMaxHealth() == 100000f).GetComponent<BaseAI>().enabled);
            log = Do("clear Boar", "wait 0.05", "near 5");
            // One clear removes both boars and logs one line for each.
            Assert.Equal(2, Regex.Matches(log, @"clear: Boar\(Clone\)").Count);
            Assert.DoesNotContain("near: Boar", log);

            log = Do("spawn fire_pit 3", "interact fire", "cleanup fire_pit", "wait 0.05", "interact fire");
            Assert.Matches(@"interact: fire fire_pit\(Clone\) at \(.+\)\n", log);
            // After cleanup removes the fire pit, interact no longer finds anything.
            Assert.Matches(@"cleanup: fire_pit\(Clone\) at .* creator 0 → removed", log);
            Assert.Contains("interact: fire none", log);

            var at = Vp.transform.position;
            Assert.Matches(@"ramp: 20° from \(.+\) toward yaw 0\n", Do("ramp 20"));
            // A ray cast straight down from 20 m above a point 6 m ahead must land on the ramp,
            // and its normal must lean 20° from up, within 1°.
            Assert.True(Physics.Raycast(at + new Vector3(0f, 20f, 6f), Vector3.down, out var hit, 40f, -1) && hit.collider.name == "eh_test_ramp");
            Assert.Equal(20f, Vector3.Angle(hit.normal, Vector3.up), 1);
            Assert.Contains("ramp: bumpy 15° from", Do("ramp 15 bumpy"));
            // Both ramps exist at this point; the predicate must match exactly one collider by
            // name and vertex count.
            Assert.Single(Resources.FindObjectsOfTypeAll<MeshCollider>(), m => m.name == "eh_test_ramp" && m.sharedMesh.vertices.Length == 78);
            DestroyRamps();

            // "noon" is checked below as the debug time of day set to 0.5, and timescale as
            // Time.timeScale.
            log = Do("solid SwordIron 2 model", "solid Nothing 2", "noon", "timescale 0.5");
            Assert.Contains("solid: SwordIron made", log);
            Assert.Contains("solid: Nothing none", log);
            Assert.Contains(Resources.FindObjectsOfTypeAll<MeshRenderer>(), r => r.name == "model" && r.enabled && r.transform.root.name == "LanvevexVisual");
            Assert.True(EnvMan.instance.m_debugTimeOfDay && EnvMan.instance.m_debugTime == 0.5f);
            Assert.Equal(0.5f, Time.timeScale);
            // Time scale and the debug time of day go back to normal so later tests run at real
            // time.
            Do("timescale 1");
            EnvMan.instance.m_debugTimeOfDay = false;
        }

        [Fact]
        public void P18_RecordingAndTracing()
        {
            // The cape is equipped first so capeprobe has a cloth to measure.
            Do("give CapeDeerHide", "equip CapeDeerHide", "wait 0.1");
            // All recorders start together around one 0.6 s walk and stop together; shot then
            // saves a picture into the host's shots folder.
            string log = Do("frames walk", "ytrace start", "smooth start", "deform start", "probe start walk", "capeprobe start", "stick 0 1 0.6", "wait 0.8",
                            "frames stop", "ytrace stop", "smooth stop", "deform stop", "probe stop 3", "capeprobe stop", "shot walk");
            // The frame count must be between 40 and 99, with a 16.7 ms mean and worst frame and
            // no frame over 25 ms.
            Assert.Matches(@"frames: walk [4-9]\d frames, mean 16\.7 ms, worst 16\.7 ms, over 25 ms 0, peak particles \d+, now \d+, gcs \d+", log);
            // At least 40 trace lines, each naming a clip and a weight of 1.00.
            Assert.Matches(@"ytrace:\n([\d.]+ body .* clip a000_\d+ .* weight 1\.00 vstate .*\n){40,}", log);
            Assert.Matches(@"smooth: [2-9]\d frames, speed [1-9]\.\d\d m/s, frame-to-frame spread [\d.]+%, worst [\d.]+x mean", log);
            // The deform report must be exactly twelve name=count pairs on one line.
            Assert.Matches(@"deform: (\w+=\d+ ){11}\w+=\d+\n", log);
            Assert.Matches(@"probe: \w+ [\d.]+ cm .*\n(.*\n)*.*probe: \d+ frames, \d+ deeper than 0\.5 cm", log);
            Assert.Matches(@"capeprobe: [4-9]\d frames, 0 with the cape over 10 cm in front of the chest; worst: \w+ -0\.\d\d", log);
            Assert.Contains("shot: walk | on |", log);
            Assert.True(File.Exists(Path.Combine(host.Dir, "shots", "walk.png")));
            // A stop without a start reports nothing.
            Assert.DoesNotMatch("ytrace:|smooth:|deform:|probe:|capeprobe:|frames:", Do("ytrace stop", "smooth stop", "deform stop", "probe stop", "capeprobe stop", "frames stop"));
            Do("remove CapeDeerHide");
        }

        [Fact]
        public void P19_Inspection()
        {
            // One batch sets up a target boar, a fire pit and the cape, then runs every inspection
            // command, so the assertions below all read the same log text.
            string log = Do("face 0", "target Boar 3", "spawn fire_pit 5", "give CapeDeerHide", "equip CapeDeerHide", "wait 0.1",
                            "status", "effects", "near 4", "creatures 4", "landings", "mv Longsword", "shaft", "se GP", "bosses", "parryfx",
                            "comps", "compsof RightHand", "prefabs fire", "inspect SwordIron", "inspect Boar", "inspect Nothing", "find Terrain",
                            "colliders Boar", "particles fire_pit(Clone)", "cloth", "clothset gravity 2", "dumpvis", "duals", "leftaxes up back");
            Assert.Matches(@"status: pos .* health 100/100 stamina \d+/100 \| sim skill", log);
            Assert.Contains("effects: $item_swordiron: shared trigger[]", log);
            Assert.Matches(@"near: Boar\(Clone\) 3\.0 m .* hp 100000\.0,", log);
            Assert.Contains("near: guard held? sim guarding False", log);
            Assert.Matches(@"creature: Boar\(Clone\) hp 100000\.0/100000 mass 1 height 1\.6 stagger factor [\d.]+ staggering False boss False", log);
            Assert.Contains("creature: unarmed heavy", log);
            // Exactly nine landings lines must match, each one either a move summary or an air
            // entry.
            Assert.Equal(9, Regex.Matches(log, @"landings: (\w+ total \d+ move \d+ light \d+ hits [\d -]+ src a\d+_\d+|air (light|heavy|paired) \d+-\d+ src a\d+_\d+)\n").Count);
            Assert.Matches(@"mv 1H: Light1 [\d.]+/[\d.]+@\d+, Light2 ", log);
            Assert.Matches(@"mv 2H: Light1 [\d.]+/[\d.]+@\d+, ", log);
            Assert.Matches(@"shaft: \$item_swordiron \(Longsword\) axis .* range [\d.]+-[\d.]+ \| ", log);
            Assert.Contains("se: GP_Eikthyr (StatusEffect) ttl 300 start", log);
            Assert.Contains("bosses: Eikthyr\n", log);
            Assert.Contains("parryfx: vfx_perfectblock enabled True sound False particles True", log);
            Assert.Contains("parryfx: sfx_perfectblock enabled True sound True particles False", log);
            Assert.Matches(@"comps: Animator on Visual \(parent Player\(Clone\)\) enabled True avatar .* human init True", log);
            Assert.Contains("comps: MagicaCloth2.MagicaCloth on CapeCloth enabled True", log);
            Assert.Matches(@"compsof: RightHand under RightForeArm: Transform x\d+, MeshFilter x1, MeshRenderer x1", log);
            Assert.Contains("prefabs: fire_pit\n", log);
            Assert.Contains("inspect: SwordIron status - x", log);
            Assert.Matches(@"inspect: SwordIron primary anim .* range [\d.]+ ", log);
            Assert.Contains("inspect: SwordIron child attach/model mesh", log);
            Assert.Contains("inspect: Boar death  hit ", log);
            Assert.Contains("inspect: no Nothing", log);
            Assert.Contains("find: Terrain at (0.00, 0.00, 0.00) active True renderers 0", log);
            Assert.Matches(@"colliders: Boar\(Clone\) capsule r 0\.50 h 1\.60 layer character trigger False enabled True", log);
            Assert.Matches(@"particles: fire_pit\(Clone\)/flames at .* n 0 speed .* shape \w+ True .* space Local", log);
            Assert.Matches(@"cloth: CapeCloth team \d+: runs as Normal \(set Normal\), this frame 1 steps, frame time 0\.0167", log);
            Assert.Contains("cloth: CapeCloth under attach(Clone) type BoneCloth roots cape_root mode Point", log);
            // The cloth command also writes the cloth's settings as JSON into the host folder.
            Assert.Contains("\"rootBones\":[\"cape_root\"]", File.ReadAllText(Path.Combine(host.Dir, "cloth-CapeDeerHide-CapeCloth.json")));
            Assert.Contains("clothset: CapeCloth gravity = 2", log);
            Assert.Matches(@"dumpvis m_rightItemInstance: attach\(Clone\)\(lp .* \[model\(.* mesh \(0\.06, 1\.00, 0\.02\)\)\]", log);
            Assert.Contains("dumpvis m_leftItemInstance: none", log);
            Assert.Contains("duals: PlayerUnarmed [$item_playerunarmed, ], FistFenrirClaw [$item_fistfenrirclaw, ], SwordDualBlackmetal [$item_sworddualblackmetal, dual_sword]", log);
            // leftaxes sets Controller's static blade and shield axes, which the last command of
            // the batch set to up and back.
            Assert.True(Controller.LeftBladeAxis == Vector3.up && Controller.ShieldFaceAxis == Vector3.back);

            log = Do("ramp 45", "steep 12 40 50", "steep 12 60 70");
            // With bounds 40 50 the scan finds the 45° ramp, and with 60 70 it finds nothing.
            Assert.Matches(@"steep: [1-9]\d* points; 45° at .* on eh_test_ramp, uphill yaw \d+", log);
            Assert.Matches(@"steep cells: .* x\d+ \(45° at ", log);
            Assert.Contains("steep: 0 points; \n", log);
            DestroyRamps();
            // Puts the axes back and removes what this test made so later tests start from the
            // usual state.
            Do("leftaxes down forward", "remove CapeDeerHide", "clear Boar", "cleanup fire_pit");
        }

        [Fact]
        public void P20_VanillaMovesAndPlayerState()
        {
            // The game's own moves run while the takeover is off.
            try { Vanilla(); }
            finally
            {
                // Runs even when an assertion in Vanilla fails, so the takeover is back on, the
                // inventory is closed, god mode is off and eitr is full for the tests that follow.
                Do("setting Enabled true", "setting EventLog false", "hitdebug off", "inventory close", "god false", "wait 0.1");
                Vp.m_eitr = Vp.m_maxEitr;
            }
        }

        void Vanilla()
        {
            // With the takeover off, the game's own emote, drive, dodge, jump and attack commands
            // are used.
            string log = Do("setting Enabled false", "wait 0.1", "face 0", "emote wave", "emote sit loop", "wait 0.1", "vdrive 0 1 0.5 run", "wait 0.6", "status");
            Assert.Contains("emote wave: True", log);
            Assert.Contains("emote sit: True", log);
            // The z before the dodge is the reference for the forward move checked below.
            float z = Vp.transform.position.z;
            // dodgehit runs twice: mid-dodge it must report invincible True, and after the 0.8 s
            // wait False.
            log = Do("ytrace start", "vdodge 0.2", "wait 0.05", "dodgehit", "wait 0.8", "ytrace stop", "dodgehit", "vjump", "wait 0.1", "status");
            Assert.Contains("dodgehit: invincible True", log);
            Assert.Contains("dodgehit: invincible False", log);
            Assert.Matches(@"[\d.]+ body .* vanilla dodge True inv True", log);
            Assert.True(Vp.transform.position.z > z + 1f && Vp.transform.position.y > 0.3f);
            // The primary attack must start and the secondary must not, both with the iron sword;
            // "skill Run 50" shows up as a run skill of 0.50, and it is set back to 0 straight
            // after.
            log = Do("wait 1", "vattack", "vattack secondary", "power", "skill Run 50", "vanilla", "skill Run 0");
            Assert.Contains("vattack: True ($item_swordiron)", log);
            Assert.Contains("vattack: False ($item_swordiron)", log);
            Assert.Contains("power: GP_Eikthyr used True", log);
            Assert.True(Vp.GetSEMan().HaveStatusEffect("GP_Eikthyr".GetStableHashCode()));
            Assert.Contains("vanilla: walk 1.6 jog 4 run 7 crouch 2 jumpForce 8 fwd 2 gravity -9.81 drag 0 run skill 0.50 jump skill 0.00", log);
            // The first 30-point hit lands in god mode and does nothing, and the second takes
            // health to 70/100; heal and stamina 20 then set the second status.
            log = Do("wait 1", "god true", "hitme 30", "god false", "hitme 30", "status", "heal", "stamina 20", "status");
            Assert.Matches(@"status: .* health 70/100 ", log);
            Assert.Matches(@"status: .* health 100/100 stamina 20/100 ", log);
            Vp.m_eitr = 50f;
            Assert.Contains("adrenaline: 7.0/50", Do("eitr 10", "setting Enabled true", "wait 0.1", "adrenaline 7"));
            // m_eitr was set to 50, so after "eitr 10" it must be 60.
            Assert.Equal(60f, Vp.m_eitr);

            // With EventLog on, hitdebug reports each attack window that hits nobody.
            log = Do("setting EventLog true", "hitdebug on", "press LightAttack", "wait 1", "hitdebug off", "setting EventLog false");
            // Each attack window that hits nobody gets its own line under hitdebug.
            Assert.Matches(@"  window \d+ f=[\d.]+: nobody near", log);
            log = Do("hide", "wait 0.1", "dumpvis", "show", "wait 0.1", "dumpvis");
            // After hide, the right-hand weapon is none and is found on the back; after show, it
            // is back in the right hand.
            Assert.Matches(@"dumpvis m_rightItemInstance: none\n.*\n.*dumpvis m_rightBackItemInstance: attach\(Clone\)(.*\n)+.*dumpvis m_rightItemInstance: attach\(Clone\)", log);
            Do("inventory open", "wait 0.05");
            Assert.True(InventoryGui.IsVisible());
            Do("inventory close", "wait 0.05", "adrenaline 0", "face 0");
            Assert.False(InventoryGui.IsVisible());
        }
    }
}
