/*
 * Runs debug commands written as text lines into a file, and records measurements that those
 * commands start and stop. Poll moves the file's lines into a queue. Tick fires due timers, takes
 * one sample for each recording that is switched on, and flushes the controller's event log. It
 * then runs queued lines through Run until the queue is empty or a `wait` line pushes the next run
 * into the future. Run splits a line on spaces, dispatches on the first word and reports through
 * Plugin.Report. Late holds the camera for `cam` and samples `probe`, and the static fields are
 * the state that start and stop commands share with these samplers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;
using UnityEngine.Rendering;
using Valheim.UI;
using Lanvevex.Anim;
using Lanvevex.Sim;
using Object = UnityEngine.Object;

namespace Lanvevex
{
    /// Debug commands read line by line from a file and run one per frame while the local player exists.
    internal static class Commands
    {
        /// <summary>
        /// Commands not yet run, oldest first. Tick peeks before dequeuing, so a line that cannot
        /// run yet stays at the head and keeps the order of the lines behind it.
        /// </summary>
        static readonly Queue<string> Queue = new Queue<string>();
        /// <summary>
        /// Time.time before which Tick runs nothing from the queue; only `wait` sets it. For
        /// example `wait 2` read at Time.time 10 holds the queue until 12. It follows scaled time,
        /// so `timescale` stretches or shortens waits.
        /// </summary>
        static float _waitUntil;

        /// <summary>
        /// Movement vector set by `vdrive`, with y always 0, and reset to null by the timer that
        /// command adds; null means no forced movement. VDodge is held true by `vdodge` until its
        /// own timer clears it.
        /// </summary>
        internal static Vector3? VDrive;
        internal static bool VDriveRun;
        internal static bool VDodge;
        /// <summary>
        /// Switched only by the `padcam` command.
        /// </summary>
        internal static bool AsGamepad;
        /// <summary>
        /// Deferred actions. An entry fires in the first Tick where Time.time has reached its time
        /// and Time.frameCount has reached its frame; every timer added here is given three extra
        /// frames, so even a zero-length one waits at least three frames. For example `press Jump
        /// 0.12` at time 5.00 and frame 100 ends at the first Tick with time ≥ 5.12 and frame ≥
        /// 103.
        /// </summary>
        static readonly List<(float time, int frame, Action fn)> Timers = new List<(float, int, System.Action)>();
        /// <summary>
        /// Inventory entries added by `give`. `remove` without `any` only takes entries found here,
        /// and drops them from the set as they leave the inventory.
        /// </summary>
        static readonly HashSet<ItemDrop.ItemData> Given = new HashSet<ItemDrop.ItemData>();

        /// <summary>
        /// Each batch is read and the file deleted before it is enqueued, so a line runs once per
        /// write of the file. An IOException leaves the file in place and queues nothing, and the
        /// next Poll tries again.
        /// </summary>
        public static void Poll(string path)
        {
            if (!File.Exists(path)) return;
            try
            {
                // Lines are trimmed first, so an indented `#` line is also skipped as a comment
                // and blank lines are dropped; the words of each kept line are split later in Run.
                var lines = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")).ToArray();
                File.Delete(path);
                foreach (var l in lines)
                    Queue.Enqueue(l);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Bone name to the largest twist in degrees seen since `deform start`; null when not
        /// recording, which is what keeps Tick from calling SampleDeform.
        /// </summary>
        static Dictionary<string, float> _deform;

        /// <summary>
        /// Action label to the deepest embedding of the left arm and a text saying where it
        /// happened; null when `probe` is not running, which keeps Late from sampling.
        /// </summary>
        static Dictionary<string, (float worst, string where)> _probe;
        /// <summary>
        /// One mesh reused by every probe sample as the target of BakeMesh, created on first use.
        /// </summary>
        static Mesh _baked;
        /// <summary>
        /// Camera offset in the player's local space for `cam`; null leaves the game's own camera
        /// in charge.
        /// </summary>
        static Vector3? _cam;
        /// <summary>
        /// Horizontal speed of the body per sampled frame while `smooth` runs, in metres per
        /// second.
        /// </summary>
        static List<float> _smooth;
        /// <summary>
        /// One text row per frame while `ytrace` runs; its being non-null is also what Tracing
        /// reports.
        /// </summary>
        static List<string> _ytrace;
        /// <summary>
        /// Unscaled frame durations in seconds while `frames` runs; _framesLabel is the word given
        /// at start and is printed in the report.
        /// </summary>
        static List<float> _frames;
        static string _framesLabel;

        /// <summary>
        /// Order per call: timers, then samplers, then the controller log, then the command queue.
        /// Because timers go first, an override removed by a timer is already gone when commands
        /// queued for the same call run.
        /// </summary>
        public static void Tick()
        {
            // Walks backwards so RemoveAt does not shift an entry that has not been checked yet.
            // The entry is removed before its action runs, and a timer added by that action would
            // land past index i and wait for a later call.
            for (int i = Timers.Count - 1; i >= 0; i--)
                if (Time.time >= Timers[i].time && Time.frameCount >= Timers[i].frame) { var t = Timers[i].fn; Timers.RemoveAt(i); t(); }
            // Each recording samples once per call and only while its collection is non-null, so
            // its start command allocates the collection and its stop command sets it back to
            // null.
            if (_deform != null) SampleDeform();
            if (_cape != null && Player.m_localPlayer != null) SampleCape(Player.m_localPlayer);
            if (_frames != null)
            {
                // Unscaled time is used so `timescale` does not change the measured frame cost.
                _frames.Add(Time.unscaledDeltaTime);
                // Frames longer than 50 ms are reported at once, with the count of generation-0
                // collections, the managed heap in whole megabytes (bytes divided by 1048576) and
                // what the sim is doing: its state, or the current act and its frame.
                if (Time.unscaledDeltaTime > 0.05f)
                {
                    var s = Controller.Local?.Sim;
                    Plugin.Report($"frames: slow {Time.unscaledDeltaTime * 1000:0} ms at {Time.time:0.00}, gc {System.GC.CollectionCount(0)} heap {System.GC.GetTotalMemory(false) / 1048576} MB, {(s == null || s.State != StateKind.Act ? s?.State.ToString() : $"{s.Act.Id} f={s.Act.F:0}")}");
                }
                // Counting particles means finding every ParticleSystem in the scene, so it
                // happens only on every tenth frame; the peak can therefore miss a short burst
                // between two samples.
                if (Time.frameCount % 10 == 0)
                {
                    var total = 0;
                    foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)) total += ps.particleCount;
                    _peakParticles = Mathf.Max(_peakParticles, total);
                }
            }
            // Two row layouts exist: a short one when the controller is missing or not active, and
            // a long one with sim and controller values when it is active and has a sim.
            if (_ytrace != null && Player.m_localPlayer != null)
            {
                var c = Controller.Local;
                // Without the takeover only the body position and the vanilla dodge state are traced.
                if (c?.Active != true)
                {
                    var body = Player.m_localPlayer.transform.position;
                    _ytrace.Add($"{Time.time:0.000} body {body.x:0.00},{body.y:0.000},{body.z:0.00} vanilla dodge {Player.m_localPlayer.InDodge()} inv {Player.m_localPlayer.IsDodgeInvincible()}");
                }
                if (c?.Active == true && c.Sim is { } s)
                {
                    var body = Player.m_localPlayer.transform.position;
                    // Angles held in radians are multiplied by 57.29578 to print degrees, so an
                    // aim pitch of 0.5 prints as 29. Values read through c.Level print empty when
                    // Level is null.
                    _ytrace.Add($"{Time.time:0.000} body {body.x:0.00},{body.y:0.000},{body.z:0.00} sim y {s.Pos.Y:0.000} simx {s.Pos.X:0.000} {s.State} {(s.State == StateKind.Act ? s.Act.Id.ToString() : "")} speed {s.Speed:0.0} slip {c.Level?.Slippage:0.00} n.y {c.Level?.GroundNormal.y:0.00} miss {c.LastMiss.x:0.000},{c.LastMiss.y:0.000},{c.LastMiss.z:0.000} hips {c.HipsY:0.000} drawn {c.DrawnHipsY:0.000} aim {s.AimPitch * 57.29578f:0} shown {c.AimShown * 57.29578f:0.00} chest {c.ChestPitch:0.00} yaw {s.Yaw * 57.29578f:0} cam {GameCamera.instance?.transform.eulerAngles.y:0} look {Quaternion.LookRotation(Player.m_localPlayer.GetLookDir()).eulerAngles.y:0} radial {Hud.InRadial()} head {c.HeadDebug} clip {c.ShownClip} {c.FeetDebug} {c.HandDebug} rot {Player.m_localPlayer.transform.eulerAngles.y:0.0} weight {c.PoseWeight:0.00} vstate {VState()}");
                }
            }
            // Skipped when deltaTime is 0, which avoids a division by zero; _smoothLast is then
            // left unchanged, so that frame's movement is counted in the next sample. For example
            // 0.1 m covered in a 0.02 s frame records 5 m/s.
            if (_smooth != null && Player.m_localPlayer != null && Time.deltaTime > 0f)
            {
                var p = Player.m_localPlayer.transform.position;
                _smooth.Add(new Vector2(p.x - _smoothLast.x, p.z - _smoothLast.z).magnitude / Time.deltaTime);
                _smoothLast = p;
            }
            // The local player is read once for the whole queue loop below.
            var vp = Player.m_localPlayer;
            var local = Controller.Local;
            // The controller's log is emptied on every call whether or not it is printed; EventLog
            // only decides whether the lines reach the report.
            if (local?.Log.Count > 0) { if (Settings.EventLog.Value) foreach (var l in local.Log) Plugin.Report("  " + l); local.Log.Clear(); }
            // Several lines can run in one call: the loop goes on until the queue is empty or a
            // `wait` moves _waitUntil past Time.time, and the check is made again before each
            // line.
            while (Queue.Count > 0 && Time.time >= _waitUntil)
            {
                var line = Queue.Peek();
                // Without a local player only `wait` lines may run; any other line stays at the
                // head and the whole queue waits behind it, including later waits.
                if (vp == null && !line.StartsWith("wait")) return;
                Queue.Dequeue();
                // A failing line is reported with the exception type and message and the loop goes
                // on to the next one, so a missing argument (an IndexOutOfRangeException on a[1])
                // or a number that will not parse does not stop the batch.
                try { Run(line); } catch (Exception e) { Plugin.Report($"{line}: {e.GetType().Name}: {e.Message}"); }
            }
        }

        /// <summary>
        /// Parses with the invariant culture, so "0.5" means one half on any system locale; bad
        /// text throws a FormatException that Tick reports.
        /// </summary>
        static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Describes a transform and its children as nested text: local position, local angles, the
        /// mesh bounds size if there is a MeshFilter, "skinned" for a SkinnedMeshRenderer and "off"
        /// when inactive. Called with depth 0, it expands children down to depth 4, so a root and
        /// four levels below it are shown and deeper children are left out.
        /// </summary>
        static string Tree(Transform t, int depth)
        {
            var mf = t.GetComponent<MeshFilter>();
            var sk = t.GetComponent<SkinnedMeshRenderer>();
            var node = $"{t.name}(lp {t.localPosition:F2} lr {t.localEulerAngles:F0}{(mf != null ? " mesh " + mf.sharedMesh?.bounds.size.ToString("F2") : "")}{(sk != null ? " skinned" : "")}{(t.gameObject.activeSelf ? "" : " off")})";
            if (depth > 3 || t.childCount == 0) return node;
            var kids = new List<string>();
            for (var c = 0; c < t.childCount; c++) kids.Add(Tree(t.GetChild(c), depth + 1));
            return node + " [" + string.Join("; ", kids) + "]";
        }

        /// <summary>
        /// Maps an axis word to a unit vector for `leftaxes`; "right" and any word not listed,
        /// including a misspelt one, give Vector3.right.
        /// </summary>
        static Vector3 Axis(string s) => s switch
        {
            "up" => Vector3.up,
            "down" => Vector3.down,
            "forward" => Vector3.forward,
            "back" => Vector3.back,
            "left" => Vector3.left,
            _ => Vector3.right,
        };

        /// <summary>
        /// Splits on spaces and drops empty entries, so repeated spaces do not create empty
        /// arguments. The command word is compared in lower case but arguments keep their case.
        /// local is the local player's controller, or null without a player; Tick only calls this
        /// for non-wait lines when the player exists.
        /// </summary>
        static void Run(string line)
        {
            var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var vp = Player.m_localPlayer;
            var local = vp ? Controller.For(vp) : null;

            // `wait` sets an absolute deadline from now and replaces any earlier one: `wait 1.5`
            // at time 20 holds the queue until 21.5.
            if (a[0].ToLowerInvariant() == "wait") { _waitUntil = Time.time + F(a[1]); return; }
            switch (a[0].ToLowerInvariant())
            {
                case "status":
                    // Health and stamina read here are the engine's own numbers.
                    Plugin.Report($"status: pos {vp.transform.position:F2} yaw {vp.transform.eulerAngles.y:0} " +
                                  $"health {vp.GetHealth():0}/{vp.GetMaxHealth():0} " +
                                  $"stamina {vp.GetStamina():0}/{vp.GetMaxStamina():0} | {local.SkillDebug()} | {local.Status()}");
                    break;
                case "effects":
                    // With nothing in the right hand, the unarmed weapon's item data is described
                    // instead, and null is passed if the player has no unarmed weapon either.
                    Plugin.Report("effects: " + Combat.DescribeEffects(local.Right ?? (vp.m_unarmedWeapon != null ? vp.m_unarmedWeapon.m_itemData : null)));
                    break;
                case "press":
                {
                    // Forces an action for a short time; a[2] is the length, default 0.12 s.
                    var act = a[1];
                    var len = a.Length > 2 ? F(a[2]) : 0.12f;
                    // The action is forced on, and the timer then removes the key instead of
                    // writing false, so after `press` the binding has no override at all.
                    Bindings.Forced[act] = true;
                    Timers.Add((Time.time + len, Time.frameCount + 3, () => Bindings.Forced.Remove(act)));
                    break;
                }
                case "hold":
                    // Stays forced on until a `release` names the same action.
                    Bindings.Forced[a[1]] = true;
                    break;
                case "release":
                    // Release first forces the action off, then after 0.1 s and at least three
                    // frames removes the override, so the off state is held briefly before the
                    // real input counts again.
                    Bindings.Forced[a[1]] = false;
                    Timers.Add((Time.time + 0.1f, Time.frameCount + 3, () => Bindings.Forced.Remove(a[1])));
                    break;
                case "stick":
                    // Holds the walk stick at a fixed value; a[3], if given, is how long.
                    Bindings.ForcedStick = new Vector2(F(a[1]), F(a[2]));
                    // Without a duration nothing here clears ForcedStick, so the stick stays held
                    // until a later `stick` with a duration runs out.
                    if (a.Length > 3) Timers.Add((Time.time + F(a[3]), Time.frameCount + 3, () => Bindings.ForcedStick = null));
                    break;
                case "equip":
                {
                    // `equip none` unequips everything and ignores any further arguments.
                    if (a[1] == "none") { vp.UnequipAllItems(); break; }
                    // Prefers a copy that is not equipped yet when the same item is held twice.
                    var held = vp.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == a[1]).ToList();
                    var item = held.FirstOrDefault(i => !i.m_equipped) ?? held.FirstOrDefault();
                    if (item == null) { Plugin.Report($"equip: no {a[1]} in the inventory"); break; }
                    // TwoHandModifier is forced only around the EquipItem call, so `equip <item>
                    // left` affects that one call, and the override is removed whether the item is
                    // accepted or refused.
                    if (a.Length > 2 && a[2] == "left") Bindings.Forced["TwoHandModifier"] = true;
                    var ok = vp.EquipItem(item);
                    Bindings.Forced.Remove("TwoHandModifier");
                    // Shows which items the controller now sees in each hand.
                    Plugin.Report($"equip: {a[1]} {(ok ? "ok" : "refused")}; right {local.Right?.m_dropPrefab?.name} left {local.Left?.m_dropPrefab?.name}");
                    break;
                }
                case "cleanup":
                    // Removes pieces within 20 m whose names start with the argument and that have no creator.
                    foreach (var p in Object.FindObjectsOfType<Piece>())
                        if (p != null && p.name.StartsWith(a[1]) && Vector3.Distance(p.transform.position, vp.transform.position) <= 20f)
                        {
                            var creator = p.GetCreator();
                            // Every matching piece in range is reported, and only one whose
                            // creator is 0 is destroyed, through ZNetScene.instance.
                            Plugin.Report($"cleanup: {p.name} at {p.transform.position:F1} creator {creator}{(creator == 0 ? " → removed" : " (kept)")}");
                            if (creator == 0) ZNetScene.instance.Destroy(p.gameObject);
                        }
                    break;
                case "duals":
                    // Lists item prefabs that use the Unarmed skill or whose primary attack
                    // animation name contains "dual"; a missing attack counts as an empty
                    // animation name.
                    Plugin.Report("duals: " + string.Join(", ", ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>()).Where(d => d != null && (d.m_itemData.m_shared.m_skillType == Skills.SkillType.Unarmed || (d.m_itemData.m_shared.m_attack?.m_attackAnimation ?? "").Contains("dual")))
                                                                .Select(d => d.name + " [" + d.m_itemData.m_shared.m_name + ", " + d.m_itemData.m_shared.m_attack?.m_attackAnimation + "]")));
                    break;
                case "dumpvis":
                {
                    var vis = vp.GetComponent<VisEquipment>();
                    // The four item-instance fields are private to VisEquipment and are read
                    // through Harmony's Traverse; a slot with nothing in it prints "none".
                    foreach (var f in new[] { "m_rightItemInstance", "m_leftItemInstance", "m_rightBackItemInstance", "m_leftBackItemInstance" })
                    {
                        var inst = Traverse.Create(vis).Field(f).GetValue<GameObject>();
                        Plugin.Report($"dumpvis {f}: {(inst != null ? Tree(inst.transform, 0) : "none")}");
                    }
                    break;
                }
                case "clipfeet":
                {
                    // Samples a clip at frame 10 and reports where the feet and the pelvis are.
                    var cl = Controller.Clips.Get(a[1]);
                    if (cl == null) { Plugin.Report($"clipfeet: no {a[1]}"); break; }
                    // The pose is sized to the clip set's full bone list before sampling; the
                    // report shows both foot positions, their distance and the pelvis height, all
                    // read from the sampled pose.
                    var pose = new ErPose(Controller.Clips.Bones.Length);
                    Controller.Clips.Sample(cl, 10f, true, pose);
                    var l = Controller.Clips.Bone("L_Foot");
                    var r = Controller.Clips.Bone("R_Foot");
                    var pel = Controller.Clips.Bone("Pelvis");
                    Plugin.Report($"clipfeet {a[1]}: feet {pose.Pos[l]:F2} / {pose.Pos[r]:F2}, apart {Vector3.Distance(pose.Pos[l], pose.Pos[r]):0.00} m, pelvis y {pose.Pos[pel].y:0.00}");
                    break;
                }
                case "stamina":
                    // Spends the difference between current and requested stamina, so `stamina 30`
                    // at 80 spends 50 and leaves 30.
                    vp.UseStamina(vp.GetStamina() - F(a[1]));
                    break;
                case "hitdebug":
                    // Only "on" turns the flag on; any other word turns it off.
                    Combat.Debug = a[1] == "on";
                    break;
                case "unequip":
                    // Every equipped copy whose prefab name matches is unequipped.
                    foreach (var i in vp.GetInventory().GetAllItems().Where(i => i.m_equipped && i.m_dropPrefab?.name == a[1]).ToList())
                        vp.UnequipItem(i);
                    break;
                case "remove":
                {
                    // Without "any" only items added by `give` are removed; `remove <item> any` takes every copy in the inventory.
                    var any = a.Length > 2 && a[2] == "any";
                    var removed = 0;
                    // The matches are copied before the loop because items are removed from the
                    // inventory inside it.
                    foreach (var i in vp.GetInventory().GetAllItems().Where(i => (any || Given.Contains(i)) && i.m_dropPrefab?.name == a[1]).ToList())
                    {
                        // Each item is unequipped before it leaves the inventory, and the number
                        // removed is reported even when it is 0.
                        vp.UnequipItem(i, false);
                        vp.GetInventory().RemoveItem(i);
                        Given.Remove(i);
                        removed++;
                    }
                    Plugin.Report($"remove: {a[1]} x{removed}");
                    break;
                }
                case "inv":
                    // Shows exactly what a later `equip` would operate on when the same item exists twice.
                    Plugin.Report("inv: " + string.Join(", ", vp.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab?.name}{(i.m_equipped ? "*" : "")}{(i.m_customData.ContainsKey("lanvevex.left") ? "(L)" : "")}@{i.m_gridPos.x},{i.m_gridPos.y}")));
                    break;
                case "cloth":
                {
                    // Dumps each cloth's team state and serialized settings, and writes the settings to a JSON file.
                    foreach (var mc in vp.GetComponentsInChildren<MagicaCloth2.MagicaCloth>(true))
                    {
                        var sd = mc.SerializeData;
                        if (mc.Process != null)
                        {
                            var teams = MagicaCloth2.MagicaManager.Team?.teamDataArray;
                            // Team 0 and ids outside the team array are skipped, so a cloth
                            // without a usable team still gets its settings line and its file.
                            if (teams != null && mc.Process.TeamId > 0 && mc.Process.TeamId < teams.Count)
                            {
                                var team = teams[mc.Process.TeamId];
                                Plugin.Report($"cloth: {mc.name} team {mc.Process.TeamId}: runs as {team.updateMode} (set {team.originalUpdateMode}), this frame {team.updateCount} steps, frame time {team.frameDeltaTime:0.0000}");
                            }
                        }
                        var json = sd.ExportJson();
                        Plugin.Report($"cloth: {mc.name} under {mc.transform.parent?.name} type {sd.clothType} roots {string.Join(",", sd.rootBones.Where(b => b != null).Select(b => b.name))} " +
                            $"mode {sd.colliderCollisionConstraint.mode} colliders {string.Join("; ", sd.colliderCollisionConstraint.colliderList.Where(cc => cc != null).Select(cc => $"{cc.GetType().Name} on {cc.transform.name} size {cc.GetSize():F3} centre {cc.center:F3}"))}");
                        // The file name uses the equipped shoulder item's prefab name; with none
                        // equipped that part is empty, giving "cloth--<cloth name>.json" in the
                        // plugin folder, and a later run writes over the same file.
                        var name = System.Linq.Enumerable.FirstOrDefault(vp.GetInventory().GetAllItems(), i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)?.m_dropPrefab?.name;
                        System.IO.File.WriteAllText(System.IO.Path.Combine(Plugin.Dir, "cloth-" + name + "-" + mc.name + ".json"), json);
                    }
                    break;
                }
                case "vanilla":
                    // Reports the vanilla movement values.
                    Plugin.Report($"vanilla: walk {vp.m_walkSpeed} jog {vp.m_speed} run {vp.m_runSpeed} crouch {vp.m_crouchSpeed} jumpForce {vp.m_jumpForce} fwd {vp.m_jumpForceForward} " +
                                  $"gravity {Physics.gravity.y} drag {vp.GetComponent<Rigidbody>().linearDamping} run skill {vp.GetSkillFactor(Skills.SkillType.Run):0.00} jump skill {vp.GetSkillFactor(Skills.SkillType.Jump):0.00}");
                    break;
                case "vdrive":
                    // Drives the body with a fixed movement vector for a[3] seconds; a[4] "run" makes it run.
                    VDrive = new Vector3(F(a[1]), 0, F(a[2]));
                    // a[3], the duration in seconds, is required; VDriveRun is only true when a
                    // fifth word "run" follows it, and the timer clears VDrive but not VDriveRun.
                    VDriveRun = a.Length > 4 && a[4] == "run";
                    Timers.Add((Time.time + F(a[3]), Time.frameCount + 3, () => VDrive = null));
                    break;
                case "padcam":
                    // Test-only switch for the gamepad camera handling.
                    AsGamepad = bool.Parse(a[1]);
                    break;
                case "wheelclose":
                    Hud.instance.m_radialMenu.QueuedClose();
                    break;
                case "radial":
                    // Opens the wheel the way pressing the key does.
                    Hud.instance.m_radialMenu.Open(Hud.instance.m_config, null);
                    break;
                case "vdodge":
                    // Holds the dodge flag for a[1] seconds.
                    VDodge = true;
                    // A second `vdodge` adds a second timer, and whichever expires first clears
                    // the flag.
                    Timers.Add((Time.time + F(a[1]), Time.frameCount + 3, () => VDodge = false));
                    break;
                case "creatures":
                {
                    // Lists every character within a[1] metres (default 15), then the unarmed heavy attack's values.
                    foreach (var c in Character.GetAllCharacters())
                        if (c != vp && Vector3.Distance(c.transform.position, vp.transform.position) < (a.Length > 1 ? F(a[1]) : 15f))
                            Plugin.Report($"creature: {c.name} hp {c.GetHealth():0.0}/{c.GetMaxHealth():0} mass {c.GetComponent<Rigidbody>()?.mass:0} height {c.GetComponent<CapsuleCollider>()?.height * c.transform.lossyScale.y:0.0} stagger factor {c.m_staggerDamageFactor:0.00} staggering {c.IsStaggering()} boss {c.IsBoss()} y {c.transform.position.y:0.00} vy {c.GetComponent<Rigidbody>()?.linearVelocity.y:0.0}");
                    // If the player has no unarmed weapon, these values print empty instead of
                    // failing.
                    var un = vp.m_unarmedWeapon?.m_itemData.m_shared.m_secondaryAttack;
                    Plugin.Report($"creature: unarmed heavy {un?.m_attackAnimation} dmg x{un?.m_damageMultiplier} force x{un?.m_forceMultiplier} stagger x{un?.m_staggerMultiplier}, " +
                                  $"unarmed damage {vp.m_unarmedWeapon?.m_itemData.GetDamage().GetTotalDamage():0.0}");
                    break;
                }
                case "god":
                    vp.SetGodMode(bool.Parse(a[1]));
                    break;
                case "skillwheel":
                    // `skillwheel` and `movesetwheel` differ only in this flag, which is set
                    // before Open.
                    SkillWheel.OpenMovesets = false;
                    SkillWheel.Open();
                    break;
                case "movesetwheel":
                    SkillWheel.OpenMovesets = true;
                    SkillWheel.Open();
                    break;
                case "weaponinfo":
                {
                    // Builds the tooltip footer for the skill item in hand; `weaponinfo show` also shows it.
                    var item = Controller.Local?.SkillItem;
                    // Without a skill item the footer is just "(bare hands)"; line breaks become "
                    // | " in the report but are kept for `show`.
                    var footer = item != null ? Localization.instance.Localize(WeaponTooltip.Text(item)) : "(bare hands)";
                    Plugin.Report("weaponinfo: " + footer.Replace("\n", " | "));
                    if (a.Length > 1 && a[1] == "show") WeaponTooltip.Show(footer);
                    break;
                }
                case "wheelhover":
                    // Focuses one wheel slot without moving the mouse, for testing the detail panel.
                    SkillWheel.Hover(int.Parse(a[1]));
                    break;
                case "wheelpick":
                    // Picks a wheel slot directly, exercising the same path as a mouse click.
                    SkillWheel.Pick(int.Parse(a[1]));
                    break;
                case "emote":
                    // Asks the game the way a typed emote does; any extra argument plays it looping instead of once.
                    Plugin.Report($"emote {a[1]}: {vp.StartEmote(a[1], a.Length < 3)}");
                    break;
                case "vjump":
                    vp.Jump(true);
                    break;
                case "skill":
                    // The skill is reset first, so the raise by a[2] starts from the reset level
                    // rather than the current one.
                    vp.GetSkills().CheatResetSkill(a[1]);
                    vp.GetSkills().CheatRaiseSkill(a[1], F(a[2]), false);
                    break;
                case "landings":
                {
                    // Prints the six landing attacks of the current moveset with total length,
                    // cancel frames and hit windows, then the light and heavy air windows and the
                    // paired one; missing entries print "none" or empty values.
                    var mv = local.Sim.Moveset();
                    foreach (var k in new[] { AttackKind.JumpLightLand, AttackKind.JumpHeavyLand, AttackKind.JumpLightLandShort, AttackKind.JumpHeavyLandShort, AttackKind.PairedJumpLand, AttackKind.PairedJumpLandShort })
                    {
                        var at = mv.Attack(k);
                        Plugin.Report(at == null ? $"landings: {k} none" : $"landings: {k} total {at.Total:0} move {at.CancelMove:0} light {at.CancelLight:0} hits {string.Join(" ", at.Hits.Select(h => $"{h.From:0}-{h.To:0}"))} src {at.Source}");
                    }
                    foreach (var heavy in new[] { false, true })
                    {
                        var ad = mv.Air(heavy);
                        Plugin.Report($"landings: air {(heavy ? "heavy" : "light")} {ad?.From:0}-{ad?.To:0} src {ad?.Source}");
                    }
                    var ap = mv.AirPaired();
                    Plugin.Report($"landings: air paired {ap?.From:0}-{ap?.To:0} src {ap?.Source}");
                    break;
                }
                case "capeprobe":
                    // Tracks how far the cape reaches in front of the chest and into the torso between start and stop.
                    if (a[1] == "start")
                    {
                        // Start resets every counter and the per-action maps; _capeIn is readonly,
                        // so it is cleared instead of replaced.
                        _cape = new Dictionary<string, float>();
                        _capeInside = _capeOver = _capeFrames = 0;
                        _capeDeepest = _capeBase = 0f;
                        _capeIn.Clear();
                        break;
                    }
                    // Any word other than "start" ends the run; the report shows the four actions
                    // with the largest forward reach, signed, then the six deepest torso entries
                    // in centimetres. Setting _cape to null stops SampleCape.
                    if (_cape != null)
                    {
                        Plugin.Report($"capeprobe: {_capeFrames} frames, {_capeOver} with the cape over 10 cm in front of the chest; worst: " +
                                      string.Join(", ", _cape.OrderByDescending(kv => kv.Value).Take(4).Select(kv => $"{kv.Key} {kv.Value:+0.00;-0.00}")) +
                                      $" | the skinned cape's own worst {_capeBase:+0.00}" +
                                      $" | INSIDE the torso on {_capeInside} frames, deepest {_capeDeepest * 100:0} cm: " +
                                      string.Join(", ", _capeIn.OrderByDescending(kv => kv.Value).Take(6).Select(kv => $"{kv.Key} {kv.Value * 100:0}")));
                        _cape = null;
                    }
                    break;
                case "clothset":
                {
                    // Sets a dotted field path in each cloth's serialized data and applies the change.
                    foreach (var mc in vp.GetComponentsInChildren<MagicaCloth2.MagicaCloth>())
                    {
                        // Every part of the dotted path except the last is read as a field, and
                        // the last is written. For example `clothset a.b 0.5` reads field a of
                        // SerializeData and writes 0.5 into its field b, converted to b's type
                        // with the invariant culture. A name that is not found makes GetField
                        // return null, which then throws. Only active cloths are changed, since no
                        // true argument is passed.
                        object obj = mc.SerializeData;
                        var parts = a[1].Split('.');
                        for (var p = 0; p < parts.Length - 1; p++) obj = obj.GetType().GetField(parts[p]).GetValue(obj);
                        var fi = obj.GetType().GetField(parts[parts.Length - 1]);
                        fi.SetValue(obj, Convert.ChangeType(a[2], fi.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                        // SetParameterChange is called after the field is written, and the value
                        // is read back for the report.
                        mc.SetParameterChange();
                        Plugin.Report($"clothset: {mc.name} {a[1]} = {fi.GetValue(obj)}");
                    }
                    break;
                }
                case "heal":
                    vp.Heal(1000);
                    break;
                case "se":
                    // Matches status effect names case-insensitively by substring and prints each
                    // one's lifetime and start effect prefabs.
                    foreach (var e in ObjectDB.instance.m_StatusEffects.Where(e => e != null && e.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0))
                        Plugin.Report($"se: {e.name} ({e.GetType().Name}) ttl {e.m_ttl} start {Effects(e.m_startEffects)}");
                    break;
                case "bosses":
                    // Lists every scene prefab with a Character component that Combat.Boss
                    // accepts.
                    Plugin.Report("bosses: " + string.Join(", ", ZNetScene.instance.m_prefabs.Select(g => g.GetComponent<Character>()).Where(ch => ch != null && Combat.Boss(ch)).Select(ch => ch.name)));
                    break;
                case "frames":
                    // Frame times, collections and particle counts between start and stop.
                    if (a[1] != "stop")
                    {
                        _frames = new List<float>();
                        _framesLabel = a[1];
                        _gcFrom = GC.CollectionCount(0);
                    }
                    else if (_frames?.Count > 0)
                    {
                        var particlesNow = 0;
                        foreach (var ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None)) particlesNow += ps.particleCount;
                        // Frames of 16, 17 and 40 ms report a mean of 24.3 ms, a worst of 40.0 ms
                        // and one frame over 25 ms.
                        Plugin.Report($"frames: {_framesLabel} {_frames.Count} frames, mean {_frames.Average() * 1000:0.0} ms, worst {_frames.Max() * 1000:0.0} ms, " +
                            $"over 25 ms {_frames.Count(t => t > 0.025f)}, peak particles {_peakParticles}, now {particlesNow}, " +
                            $"gcs {GC.CollectionCount(0) - _gcFrom} (incremental {UnityEngine.Scripting.GarbageCollector.isIncremental})");
                        _frames = null;
                        // The particle peak is reset only here, after a report.
                        _peakParticles = 0;
                    }
                    break;
                case "ytrace":
                    // Records a per-frame trace of the body and the sim until stopped.
                    if (a[1] == "start") { _ytrace = new List<string>(); break; }
                    if (_ytrace != null) { Plugin.Report("ytrace:\n" + string.Join("\n", _ytrace)); _ytrace = null; }
                    break;
                case "ramp":
                {
                    // Builds a test ramp of the given angle in front of the player; "bumpy" builds a rough terrain mesh instead.
                    var deg = F(a[1]);
                    if (a.Length > 2 && a[2] == "bumpy")
                    {
                        // The bumpy ramp is a mesh on the terrain layer, starting 1 m in front of
                        // the player along the flattened facing.
                        var test = new GameObject("eh_test_ramp");
                        test.layer = LayerMask.NameToLayer("terrain");
                        var forward = vp.transform.forward; forward.y = 0; forward.Normalize();
                        var right = Vector3.Cross(Vector3.up, forward);
                        var o = vp.transform.position + forward * 1f;
                        // Height gained per metre forward: 30° gives tan 30° ≈ 0.577, so the last
                        // row, 12 m out, lies about 6.93 m above the first. The fixed seed 7 gives
                        // every bumpy ramp the same roughness.
                        var slope = Mathf.Tan(F(a[1]) * Mathf.Deg2Rad);
                        var rnd = new System.Random(7);
                        var verts = new List<Vector3>();
                        var tris = new List<int>();
                        // 13 rows of 6 vertices, 1 m apart.
                        for (var z = 0; z < 13; z++)
                            for (var x = 0; x < 6; x++)
                            {
                                // Up to 15 cm of roughness either way, none on the first row.
                                var noise = z == 0 ? 0f : (float)(rnd.NextDouble() * 0.3 - 0.15);
                                // Columns sit at x − 2.5, from −2.5 to +2.5 m either side of the
                                // centre line, so the ramp is 5 m wide and 12 m long.
                                verts.Add(o + right * (x - 2.5f) + forward * z + Vector3.up * (z * slope + noise));
                            }
                        // 12 by 5 quads with two triangles each, 120 triangles; vertex i is z·6 +
                        // x, so i + 6 is the vertex one row forward and i + 1 the next one across.
                        for (var z = 0; z < 12; z++) for (var x = 0; x < 5; x++)
                        {
                            var i = z * 6 + x;
                            tris.AddRange(new[] { i, i + 6, i + 1, i + 1, i + 6, i + 6 + 1 });
                        }
                        var mesh = new Mesh { vertices = verts.ToArray(), triangles = tris.ToArray() };
                        // Normals are recalculated because only positions and triangles were
                        // given; the same mesh is shared by the MeshFilter and the MeshCollider.
                        mesh.RecalculateNormals();
                        test.AddComponent<MeshFilter>().sharedMesh = mesh;
                        test.AddComponent<MeshCollider>().sharedMesh = mesh;
                        Plugin.Report($"ramp: bumpy {a[1]}° from {o:F1}");
                        break;
                    }
                    // The flat ramp is a cube on the static_solid layer, scaled to 4 m wide, 1 m
                    // thick and 12 m long.
                    var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    ramp.name = "eh_test_ramp";
                    ramp.layer = LayerMask.NameToLayer("static_solid");
                    var f = vp.transform.forward; f.y = 0; f.Normalize();
                    // Euler(−deg, 0, 0) tips the cube's forward upward by deg, on top of a
                    // rotation that faces along the player's flattened forward.
                    var rot = Quaternion.LookRotation(f) * Quaternion.Euler(-deg, 0, 0);
                    ramp.transform.rotation = rot;
                    ramp.transform.localScale = new Vector3(4, 1, 12);
                    var pos = vp.transform.position + f * 1f;
                    // The centre is placed 6 m along the tilted forward and 0.5 m down its up
                    // axis, so the near edge of the top face passes through the point 1 m in front
                    // of the player.
                    ramp.transform.position = pos + rot * new Vector3(0, -0.5f, 6);
                    Plugin.Report($"ramp: {deg}° from {pos:F1} toward yaw {Quaternion.LookRotation(f).eulerAngles.y:0}");
                    break;
                }
                case "steep":
                {
                    // Probes the ground within a[1] metres (default 40) for slopes between a[2] and a[3] degrees (default 38-65).
                    var range = a.Length > 1 ? F(a[1]) : 40f;
                    var lo = a.Length > 2 ? F(a[2]) : 38f;
                    var hi = a.Length > 3 ? F(a[3]) : 65f;
                    var found = new List<(float dist, string desc)>();
                    for (var dx = -range; dx <= range; dx += 1f)
                    for (var dz = -range; dz <= range; dz += 1f)
                    {
                        // Each ray starts 50 m above the player's height at its grid point and
                        // reaches 120 m down, against the ground mask.
                        var origin = vp.transform.position + new Vector3(dx, 50f, dz);
                        if (!Physics.Raycast(origin, Vector3.down, out var h, 120f, PhysicsLevel.GroundMask)) continue;
                        // Slope angle from the normal: normal.y 0.5 gives 60°; Clamp01 keeps the
                        // acos input inside its range.
                        var angle = Mathf.Acos(Mathf.Clamp01(h.normal.y)) * Mathf.Rad2Deg;
                        if (angle < lo || angle > hi) continue;
                        // Crossing the normal twice gives a direction along the surface that
                        // points downhill; its horizontal opposite is the uphill direction whose
                        // yaw is printed.
                        var down = Vector3.Cross(h.normal, Vector3.Cross(h.normal, Vector3.up));
                        found.Add((new Vector2(dx, dz).magnitude, $"{angle:0}° at {h.point:F1} on {h.collider.name}, uphill yaw {Quaternion.LookRotation(new Vector3(-down.x, 0, -down.z)).eulerAngles.y:0}"));
                    }
                    // The 12 points nearest the player horizontally are listed.
                    Plugin.Report($"steep: {found.Count} points; " + string.Join(" | ", found.OrderBy(f => f.dist).Take(12).Select(f => f.desc)));
                    // Clusters to 5 metre cells so the report stays readable.
                    var cells = found.Select(f => f.desc).GroupBy(w => { var p = w.Split('(', ')')[1].Split(','); return $"{Mathf.Round(F(p[0]) / 5f) * 5f},{Mathf.Round(F(p[2]) / 5f) * 5f}"; })
                                     .OrderByDescending(g => g.Count()).Take(10).Select(g => $"{g.Key} x{g.Count()} ({g.First()})");
                    Plugin.Report("steep cells: " + string.Join(" | ", cells));
                    break;
                }
                case "smooth":
                    // The frame-to-frame spread of the body's horizontal speed between start and stop.
                    if (a[1] == "start") { _smooth = new List<float>(); _smoothLast = vp.transform.position; break; }
                    if (_smooth != null)
                    {
                        // Frames without movement are left out.
                        var moving = _smooth.Where(d => d > 1e-4f).ToList();
                        var mean = moving.Count > 0 ? moving.Average() : 0f;
                        // The spread is the population standard deviation of the speeds, printed
                        // as a percent of the mean. Speeds 4, 5 and 6 m/s give a mean of 5 and a
                        // deviation of about 0.82, so 16.3%, and a worst of 1.20x the mean.
                        var spread = moving.Count > 0 ? Mathf.Sqrt(moving.Average(d => (d - mean) * (d - mean))) : 0f;
                        Plugin.Report($"smooth: {moving.Count} frames, speed {mean:0.00} m/s, frame-to-frame spread {spread / Mathf.Max(mean, 1e-4f) * 100:0.0}%, worst {(moving.Count > 0 ? moving.Max() / mean : 0):0.00}x mean");
                        _smooth = null;
                    }
                    break;
                case "sound":
                    // Plays a signature sound at the player.
                    ErSounds.PlaySignature(vp, a[1]);
                    Plugin.Report($"sound: {a[1]} requested");
                    break;
                case "leftaxes":
                    // Sets the left-hand blade and shield axes.
                    Controller.LeftBladeAxis = Axis(a[1]);
                    Controller.ShieldFaceAxis = Axis(a[2]);
                    break;
                case "mv":
                {
                    // Motion values per hit for a weapon's moveset.
                    var name = string.Join(" ", a.Skip(1));
                    var wi = Array.FindIndex(ErData.Weapons, w => w.Name == name || w.Name == Settings.DataClass(name));
                    // One row one-handed and one two-handed.
                    foreach (var twoHanded in new[] { false, true })
                    {
                        var mv = new Moveset(wi, twoHanded);
                        var parts = new List<string>();
                        foreach (AttackKind k in Enum.GetValues(typeof(AttackKind)))
                        {
                            var at = mv.Attack(k);
                            if (at != null && at.Hits.Length > 0)
                                parts.Add($"{k} {string.Join("+", at.Hits.Select(h => $"{h.Mv:0.00}/{h.Stamina:0.#}{(h.Throw == 3 ? "b" : "")}@{h.From:0}"))}");
                        }
                        Plugin.Report($"mv {(twoHanded ? "2H" : "1H")}: {string.Join(", ", parts)}");
                    }
                    break;
                }
                case "inventory":
                    // "open" shows the inventory; any other word hides it.
                    if (a[1] == "open") InventoryGui.instance.Show(null, 1); else InventoryGui.instance.Hide();
                    break;
                case "hide":
                    vp.HideHandItems(false, true);
                    break;
                case "show":
                    // ShowHandItems is private and is called through Traverse with the same two
                    // flags that `hide` passes.
                    Traverse.Create(vp).Method("ShowHandItems", false, true).GetValue();
                    break;
                case "give":
                {
                    // Adds one of a vanilla item and remembers it for `remove`.
                    var prefab = ObjectDB.instance.GetItemPrefab(a[1]);
                    // The inventory is captured before AddItem, and only entries that were not
                    // there before go into Given, so an item that joins an existing stack adds
                    // nothing to it.
                    var before = new HashSet<ItemDrop.ItemData>(vp.GetInventory().GetAllItems());
                    var ok = prefab != null && vp.GetInventory().AddItem(prefab, 1);
                    foreach (var i in vp.GetInventory().GetAllItems().Where(i => !before.Contains(i))) Given.Add(i);
                    Plugin.Report($"give: {a[1]} {(prefab == null ? "not found" : ok ? "ok" : "FAILED (inventory full?)")}");
                    break;
                }
                case "deform":
                    // Tracks the largest twist angle of each retargeted bone since 'start'; the report shows the worst ones.
                    if (a[1] == "start") { _deform = new Dictionary<string, float>(); break; }
                    if (_deform != null) Plugin.Report("deform: " + string.Join(" ", _deform.OrderByDescending(kv => kv.Value).Take(12).Select(kv => $"{kv.Key}={kv.Value:0}")));
                    _deform = null;
                    break;
                case "tp":
                    vp.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3]));
                    vp.GetComponent<Rigidbody>().position = vp.transform.position;
                    // Clears the fall-damage reference so the move does not count as a fall.
                    Traverse.Create(vp).Field("m_maxAirAltitude").SetValue(-10000f);
                    // With a sim, its position is set from the same point through Space.ToSim.
                    if (local.Sim != null) local.Sim.Pos = Space.ToSim(vp.transform.position);
                    break;
                case "face":
                    // Turns the character to an absolute vanilla-degree yaw and looks the same way.
                    vp.GetComponent<Rigidbody>().rotation = Quaternion.Euler(0, F(a[1]), 0);
                    vp.SetLookDir(Quaternion.Euler(0, F(a[1]), 0) * Vector3.forward);
                    if (local.Sim != null) local.Sim.Yaw = Space.YawToSim(F(a[1]));
                    break;
                case "look":
                    // Turns the look direction to an absolute yaw in vanilla degrees (pitch default 10) without moving the character.
                    vp.SetLookDir(Quaternion.Euler(F(a.Length > 2 ? a[2] : "10"), F(a[1]), 0) * Vector3.forward);
                    Traverse.Create(vp).Field("m_lookYaw").SetValue(Quaternion.Euler(0, F(a[1]), 0));
                    Traverse.Create(vp).Field("m_lookPitch").SetValue(F(a.Length > 2 ? a[2] : "10"));
                    break;
                case "shot":
                    // The shots folder under the plugin directory is created first, and the file
                    // is named after a[1].
                    System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Plugin.Dir, "shots"));
                    ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.Dir, "shots", a[1] + ".png"));
                    Plugin.Report($"shot: {a[1]} | {local.Status()}");
                    break;
                case "clear":
                    // A copy of the character list is walked while matching characters are
                    // destroyed.
                    foreach (var c in Character.GetAllCharacters().ToList())
                        if (c != vp && c.name.StartsWith(a[1])) { ZNetScene.instance.Destroy(c.gameObject); Plugin.Report($"clear: {c.name}"); }
                    break;
                case "near":
                {
                    // dot is the cosine between the camera's forward (the player's if there is no
                    // camera) and the direction to the character: 1 straight ahead, 0 to the side,
                    // −1 behind.
                    foreach (var c in Character.GetAllCharacters())
                    {
                        var diff = c.transform.position - vp.transform.position;
                        if (c != vp && diff.magnitude < (a.Length > 1 ? F(a[1]) : 15f))
                            Plugin.Report($"near: {c.name} {diff.magnitude:0.0} m at {c.transform.position:F1} height {c.GetHeight():0.0}, dot {Vector3.Dot(diff.normalized, GameCamera.instance != null ? GameCamera.instance.transform.forward : vp.transform.forward):0.00}, enemy {BaseAI.IsEnemy(vp, c)}, dead {c.IsDead()}, layer {LayerMask.LayerToName(c.gameObject.layer)}, hp {c.GetHealth():0.0}, speed {c.GetVelocity().magnitude:0.00}, effects {string.Join(" ", c.GetSEMan().GetStatusEffects().Select(se => $"{se.name}:{se.GetRemaningTime():0.0}/{se.m_ttl:0.0}"))}");
                    }
                    // forced is true only when a Guard override exists and is set to true.
                    Plugin.Report($"near: guard held? sim guarding {local.Sim?.Guarding} up {local.Sim?.GuardUp()} t {local.Sim?.GuardT} forced {(Bindings.Forced.TryGetValue("Guard", out var fg) && fg)}");
                    break;
                }
                case "interact":
                {
                    // Interacts with the nearest interactable whose name contains the argument, through the player's own Interact.
                    var target = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<Interactable>()
                        .Where(i => ((MonoBehaviour)i).name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0)
                        .OrderBy(i => Vector3.Distance(((MonoBehaviour)i).transform.position, vp.transform.position)).FirstOrDefault();
                    if (target != null)
                        Traverse.Create(vp).Method("Interact", new[] { typeof(GameObject), typeof(bool), typeof(bool) })
                            .GetValue(((MonoBehaviour)target).gameObject, false, false);
                    Plugin.Report($"interact: {a[1]} {(target != null ? ((MonoBehaviour)target).name + " at " + ((MonoBehaviour)target).transform.position.ToString("F1") : "none")}");
                    break;
                }
                case "spawn":
                {
                    var prefab = ZNetScene.instance.GetPrefab(a[1]);
                    // Default distance is 3 m in front; the new object faces back toward the
                    // player.
                    var at = vp.transform.position + vp.transform.forward * (a.Length > 2 ? F(a[2]) : 3f);
                    if (prefab != null) UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-vp.transform.forward));
                    Plugin.Report($"spawn: {a[1]} {(prefab != null ? $"at {at:F1}" : "not found")}");
                    break;
                }
                case "noon":
                    EnvMan.instance.m_debugTimeOfDay = true;
                    EnvMan.instance.m_debugTime = 0.5f;
                    break;
                case "turn":
                    // Turns the character to an absolute yaw (vanilla degrees) without moving it.
                    vp.GetComponent<Rigidbody>().rotation = Quaternion.Euler(0, F(a[1]), 0);
                    if (local.Sim != null) local.Sim.Yaw = Space.YawToSim(F(a[1]));
                    break;
                case "cam":
                    // Holds the camera at an offset in the player's local space, looking at the player ("off" restores the free camera).
                    _cam = a[1] == "off" ? null : new Vector3(F(a[1]), F(a[2]), F(a[3]));
                    GameCamera.instance.enabled = _cam == null;
                    break;
                case "parryfx":
                {
                    // Lists the perfect-block effect prefabs and whether they carry sound and particles.
                    foreach (var e in vp.m_perfectBlockEffect.m_effectPrefabs)
                        Plugin.Report($"parryfx: {e.m_prefab?.name} enabled {e.m_enabled} sound {e.m_prefab?.GetComponentInChildren<ZSFX>(true) != null || e.m_prefab?.GetComponentInChildren<AudioSource>(true) != null} particles {e.m_prefab?.GetComponentInChildren<ParticleSystem>(true) != null}");
                    break;
                }
                case "camdist":
                    // Sets the vanilla camera's distance.
                    Traverse.Create(GameCamera.instance).Field("m_distance").SetValue(F(a[1]));
                    break;
                case "comps":
                {
                    // The animators and Magica components on the player, and whether they are enabled.
                    foreach (var an in vp.GetComponentsInChildren<Animator>(true))
                        Plugin.Report($"comps: Animator on {an.name} (parent {an.transform.parent?.name}) enabled {an.enabled} avatar {(an.avatar == null ? "none" : an.avatar.name + (an.avatar.isValid ? " valid" : " INVALID") + (an.avatar.isHuman ? " human" : " generic"))} init {an.isInitialized} update {an.updateMode} cull {an.cullingMode}");
                    foreach (var m in vp.GetComponentsInChildren<MonoBehaviour>(true).Where(m => m != null && m.GetType().FullName.IndexOf("Magica", StringComparison.OrdinalIgnoreCase) >= 0).Take(12))
                        Plugin.Report($"comps: {m.GetType().FullName} on {m.name} enabled {m.enabled}");
                    break;
                }
                case "prefabs":
                    // At most 60 matching names are printed.
                    Plugin.Report("prefabs: " + string.Join(", ", ZNetScene.instance.m_prefabs.Select(o => o.name).Where(n => n.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0).Take(60)));
                    break;
                case "inspect":
                    Inspect(a[1]);
                    break;
                case "find":
                    // Renderers under scene objects whose name matches, with the number that is actually on.
                    foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.scene.IsValid() && o.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0).Take(6))
                    {
                        var rs = o.GetComponentsInChildren<Renderer>(true);
                        // The first renderer that is not a particle renderer supplies the bounds
                        // and material shown.
                        var first = rs.FirstOrDefault(r => r is not ParticleSystemRenderer);
                        Plugin.Report($"find: {o.name} at {o.transform.position:F2} active {o.activeInHierarchy} renderers {rs.Length} ({rs.Count(r => r.enabled)} on)" +
                                      (first != null ? $" first {first.name} {first.GetType().Name} bounds {first.bounds.center:F1}/{first.bounds.size:F1} mat {first.sharedMaterial?.shader?.name} {first.sharedMaterial?.color}" : "") +
                                      $" | on: {string.Join(", ", rs.Where(r => r.enabled && r.gameObject.activeInHierarchy).Take(10).Select(r => r.name + " (" + r.GetType().Name + ", " + r.sharedMaterial?.name + ")"))}");
                    }
                    break;
                case "compsof":
                    // Component counts under the player's transforms whose name matches.
                    foreach (var tr in vp.GetComponentsInChildren<Transform>(true).Where(t => t.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0).Take(4))
                        Plugin.Report($"compsof: {tr.name} under {tr.parent?.name}: " + string.Join(", ", tr.GetComponentsInChildren<Component>(true).Where(c => c != null)
                            .GroupBy(c => c.GetType().Name).Select(g => $"{g.Key} x{g.Count()}")));
                    break;
                case "items":
                    // Matches either the prefab name or the item's shared name,
                    // case-insensitively.
                    Plugin.Report("items: " + string.Join(", ", ObjectDB.instance.m_items.Select(g => g.GetComponent<ItemDrop>()).Where(d => d != null && (d.name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0 || d.m_itemData.m_shared.m_name.IndexOf(a[1], StringComparison.OrdinalIgnoreCase) >= 0))
                                                                .Select(d => $"{d.name} [{d.m_itemData.m_shared.m_name}, {d.m_itemData.m_shared.m_itemType}, {d.m_itemData.m_shared.m_skillType}]")));
                    break;
                case "goto":
                {
                    // Places the character next to the nearest object whose name starts with the argument, facing it.
                    GameObject target = null;
                    // Takes the root of every collider within 60 m and keeps the nearest root
                    // whose name starts with the argument.
                    foreach (var c in Physics.OverlapSphere(vp.transform.position, 60f))
                    {
                        var t = c.transform.root;
                        if (t.name.StartsWith(a[1]) && (target == null || Vector3.Distance(t.position, vp.transform.position) < Vector3.Distance(target.transform.position, vp.transform.position)))
                            target = t.gameObject;
                    }
                    if (target == null) { Plugin.Report($"goto: no {a[1]} near"); break; }
                    // A target facing +z with the default 1.5 m puts the player 1.5 m on the −z
                    // side of the bounds' centre, facing +z toward it; a[3] first turns that
                    // direction by that many degrees.
                    var toward = (a.Length > 3 ? Quaternion.Euler(0, F(a[3]), 0) : Quaternion.identity) * target.transform.forward;
                    toward.y = 0;
                    // The bounds of all active colliders under the target are merged, and the spot
                    // is measured from their centre at their lowest height.
                    var bounds = target.GetComponentsInChildren<Collider>().Select(col => col.bounds).Aggregate((x, y) => { x.Encapsulate(y); return x; });
                    var spot = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z) - toward.normalized * (a.Length > 2 ? F(a[2]) : 1.5f);
                    // The spot is dropped onto the ground found by a 10 m ray from 3 m above it,
                    // then raised 5 cm; without a hit the bounds height is kept.
                    if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out var gh, 10f, PhysicsLevel.GroundMask)) spot = gh.point + Vector3.up * 0.05f;
                    vp.transform.position = spot;
                    vp.GetComponent<Rigidbody>().position = spot;
                    // The sim is moved too, or it would put the body straight back.
                    var yaw = Quaternion.LookRotation(toward).eulerAngles.y;
                    vp.GetComponent<Rigidbody>().rotation = Quaternion.Euler(0, yaw, 0);
                    if (local.Sim != null)
                    {
                        local.Sim.Yaw = Space.YawToSim(yaw);
                        local.Sim.Pos = Space.ToSim(spot);
                    }
                    // The look direction uses the same yaw with a pitch of 10 degrees.
                    vp.SetLookDir(Quaternion.Euler(10, yaw, 0) * Vector3.forward);
                    Plugin.Report($"goto: {target.name} at {target.transform.position:F1}, standing at {spot:F1} facing {yaw:0}");
                    break;
                }
                case "colliders":
                {
                    // Lists every collider under the nearest object whose name starts with the argument.
                    GameObject target = null;
                    // Same nearest-root search as `goto`; with no match nothing is listed.
                    foreach (var c in Physics.OverlapSphere(vp.transform.position, 60f))
                    {
                        var t = c.transform.root;
                        if (t.name.StartsWith(a[1]) && (target == null || Vector3.Distance(t.position, vp.transform.position) < Vector3.Distance(target.transform.position, vp.transform.position)))
                            target = t.gameObject;
                    }
                    foreach (var col in target != null ? target.GetComponentsInChildren<Collider>(true) : new Collider[0])
                    {
                        // Dimensions in the collider's own local units.
                        var desc = col is BoxCollider box ? $"box {box.center:F2} size {box.size:F2}"
                            : col is MeshCollider mc ? $"mesh {mc.sharedMesh?.name} convex {mc.convex}"
                            : col is CapsuleCollider cap ? $"capsule r {cap.radius:F2} h {cap.height:F2}"
                            : col.GetType().Name;
                        Plugin.Report($"colliders: {col.name} {desc} layer {LayerMask.LayerToName(col.gameObject.layer)} trigger {col.isTrigger} enabled {col.enabled} rot {col.transform.rotation.eulerAngles:F0} bounds {col.bounds.center:F2} {col.bounds.size:F2}");
                    }
                    break;
                }
                case "timescale":
                    // Time.timeScale changes the pace of Time.time, so waits and timers follow it
                    // while `frames` does not.
                    Time.timeScale = F(a[1]);
                    break;
                case "probe":
                    // Measures how deep the left forearm, wrist and fingers sink into the torso mesh, per action, every frame.
                    if (a[1] == "start")
                    {
                        _probe = new Dictionary<string, (float worst, string where)>();
                        _probeWorst = 0;
                        _probeRun = a.Length > 2 ? a[2] : "worst";
                        System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Plugin.Dir, "shots"));
                        // The torso vertex sets are rebuilt for this run.
                        TorsoVerts.Clear();
                        break;
                    }
                    if (_probe != null)
                    {
                        foreach (var kv in _probe.OrderByDescending(kv => kv.Value.worst).Take(a.Length > 2 ? int.Parse(a[2]) : 25))
                            Plugin.Report($"probe: {kv.Key} {kv.Value.worst * 100:0.0} cm ({kv.Value.where})");
                        // Each entry is an action label that includes the act frame, so this count
                        // is of distinct labels; deeper than 0.5 cm means a worst above 0.005 m.
                        Plugin.Report($"probe: {_probe.Count} frames, {_probe.Count(kv => kv.Value.worst > 0.005f)} deeper than 0.5 cm");
                    }
                    _probe = null;
                    break;
                case "shaft":
                    Plugin.Report("shaft: " + local.ShaftSections());
                    break;
                case "adrenaline":
                {
                    // Reports the counter, and sets it when given a value.
                    if (a.Length > 1) vp.AddAdrenaline(F(a[1]) - vp.GetAdrenaline());
                    Plugin.Report($"adrenaline: {vp.GetAdrenaline():0.0}/{vp.GetMaxAdrenaline():0}");
                    break;
                }
                case "log":
                    // Writes its arguments into the session log.
                    Plugin.Report(string.Join(" ", a.Skip(1)));
                    break;
                case "dodgehit":
                    // The vanilla answer to a hit taken mid-roll.
                    Plugin.Report($"dodgehit: invincible {vp.IsDodgeInvincible()}");
                    // HitWhileDodging is only called while the roll is invincible.
                    if (vp.IsDodgeInvincible()) vp.HitWhileDodging();
                    break;
                case "particles":
                {
                    // Particle systems under scene objects with exactly the given name.
                    foreach (var o in Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.scene.IsValid() && o.name == a[1]).Take(3))
                        foreach (var ps in o.GetComponentsInChildren<ParticleSystem>())
                        {
                            var pr = ps.GetComponent<ParticleSystemRenderer>();
                            Plugin.Report($"particles: {o.name}/{ps.name} at {o.transform.position:F1} n {ps.particleCount} speed {ps.main.startSpeed.constantMin:0.0}-{ps.main.startSpeed.constantMax:0.0} " +
                                $"life {ps.main.startLifetime.constantMax:0.0} shape {ps.shape.shapeType} {ps.shape.enabled} rot {ps.transform.rotation.eulerAngles:F0} space {ps.main.simulationSpace} " +
                                $"bounds {pr?.bounds.center:F1}/{pr?.bounds.size:F1} vel {(ps.velocityOverLifetime.enabled)} limit {ps.limitVelocityOverLifetime.enabled} grav {ps.main.gravityModifier.constant:0.0}");
                        }
                    break;
                }
                case "solid":
                {
                    // a[2] is the distance ahead. Any words after it form one renderer name; only
                    // renderers with exactly that name stay enabled and all others are turned off.
                    var made = SkillFx.Solid(a[1], vp.transform.position + vp.transform.forward * F(a[2]));
                    if (made != null && a.Length > 3)
                        foreach (var r in made.GetComponentsInChildren<Renderer>())
                            r.enabled = r.name == string.Join(" ", a.Skip(3));
                    Plugin.Report($"solid: {a[1]} {(made != null ? "made" : "none")}");
                    break;
                }
                case "skillof":
                {
                    // Which skill an item draws on, without equipping it or touching the sim.
                    var prefab = ObjectDB.instance.GetItemPrefab(a[1])?.GetComponent<ItemDrop>();
                    // The prefab's item data is cloned and given its drop prefab, and the skill
                    // name for that item is reported without touching the inventory.
                    var item = prefab != null ? prefab.m_itemData.Clone() : null;
                    if (item != null) item.m_dropPrefab = prefab.gameObject;
                    Plugin.Report($"skillof: {a[1]} {(item == null ? "no such item" : local.SkillNameFor(item) ?? "none")}");
                    break;
                }
                case "hitme":
                {
                    // Sends a real hit of a[1] blunt damage at the player from in front.
                    var damage = new HitData { m_point = vp.GetCenterPoint() + vp.transform.forward * 0.3f, m_dir = -vp.transform.forward, m_hitType = HitData.HitType.EnemyHit };
                    damage.m_damage.m_blunt = F(a[1]);
                    vp.Damage(damage);
                    Plugin.Report($"hitme: {a[1]} | {local.Status()}");
                    break;
                }
                case "power":
                    // Activates the guardian power through the vanilla path.
                    Plugin.Report($"power: {vp.GetGuardianPowerName()} used {Traverse.Create(vp).Method("ActivateGuardianPower").GetValue<bool>()}");
                    break;
                case "vattack":
                    // Starts a vanilla attack for comparison.
                    Plugin.Report($"vattack: {vp.StartAttack(null, a.Length > 1 && a[1] == "secondary")} ({vp.GetCurrentWeapon()?.m_shared.m_name})");
                    break;
                case "eitr":
                    vp.AddEitr(F(a[1]));
                    break;
                case "setting":
                    // Boolean settings take "true" or "false" as a[2]; an unknown name is reported
                    // rather than thrown.
                    switch (a[1])
                    {
                        case "ThrowSpears":
                            Settings.ThrowSpears.Value = bool.Parse(a[2]);
                            break;
                        case "SkillsFree":
                            Settings.SkillsFree.Value = bool.Parse(a[2]);
                            break;
                        case "NoDamageRoll":
                            Settings.NoDamageRoll.Value = bool.Parse(a[2]);
                            break;
                        case "SwingTrails":
                            Settings.SwingTrails.Value = bool.Parse(a[2]);
                            break;
                        case "PerWeaponSkills":
                            Settings.PerWeaponSkills.Value = bool.Parse(a[2]);
                            break;
                        case "PerWeaponMovesets":
                            Settings.PerWeaponMovesets.Value = bool.Parse(a[2]);
                            break;
                        case "AdrenalineCostScale":
                            // Parsed with the invariant culture, like F.
                            Settings.AdrenalineCostScale.Value = float.Parse(a[2], System.Globalization.CultureInfo.InvariantCulture);
                            break;
                        // `setting Skill <weapon> <name...>` takes the remainder as the skill name, which contains spaces.
                        case "Skill":
                            Settings.SetSkill(a[2], string.Join(" ", a.Skip(3)));
                            break;
                        case "NegativeStamina":
                            Settings.NegativeStamina.Value = bool.Parse(a[2]);
                            break;
                        case "CombatLog":
                            Settings.CombatLog.Value = bool.Parse(a[2]);
                            break;
                        case "EventLog":
                            Settings.EventLog.Value = bool.Parse(a[2]);
                            break;
                        case "HitboxDebug":
                            Settings.HitboxDebug.Value = bool.Parse(a[2]);
                            break;
                        case "ValheimIframes":
                            Settings.ValheimIframes.Value = bool.Parse(a[2]);
                            break;
                        case "IframeDebug":
                            Settings.IframeDebug.Value = bool.Parse(a[2]);
                            break;
                        case "Enabled":
                            Settings.Enabled.Value = bool.Parse(a[2]);
                            break;
                        // `setting Moveset <weapon> <name...>` takes the remainder as the set name, which contains spaces.
                        case "Moveset":
                            Settings.Moveset[a[2]].Value = string.Join(" ", a.Skip(3));
                            break;
                        case "ValheimEmptyHanded":
                            Settings.ValheimEmptyHanded.Value = bool.Parse(a[2]);
                            break;
                        case "GuardTowardCamera":
                            Settings.GuardTowardCamera.Value = bool.Parse(a[2]);
                            break;
                        // Also resets the controller's arm peak.
                        case "ArmsOutOfTorso":
                            Settings.ArmsOutOfTorso = bool.Parse(a[2]);
                            local.ArmPeak = 0;
                            break;
                        default:
                            Plugin.Report($"setting: {a[1]} unknown");
                            break;
                    }
                    break;
                case "target":
                {
                    // Spawns a creature with very high health and its AI turned off.
                    var prefab = ZNetScene.instance.GetPrefab(a[1]);
                    var at = vp.transform.position + vp.transform.forward * (a.Length > 2 ? F(a[2]) : 2f);
                    if (prefab == null) { Plugin.Report($"target: {a[1]} not found"); break; }
                    var inst = Object.Instantiate(prefab, at, Quaternion.LookRotation(-vp.transform.forward));
                    var ch = inst.GetComponent<Character>();
                    if (ch != null) { ch.SetMaxHealth(100000); ch.SetHealth(100000); }
                    foreach (var ai in inst.GetComponents<BaseAI>()) ai.enabled = false;
                    Plugin.Report($"target: {a[1]} at {at:F1}");
                    break;
                }
                case "quit":
                    // The report is written before Application.Quit is asked to close the game.
                    Plugin.Report("quit");
                    Application.Quit(0);
                    break;
                default:
                    // Any first word not matched above is reported with the whole line.
                    Plugin.Report($"{line}: unknown command");
                    break;
            }
        }

        /// <summary>
        /// Holds the camera for `cam` and, while `probe` runs, takes the arm probe sample here
        /// rather than in Tick.
        /// </summary>
        public static void Late()
        {
            if (_cam is Vector3 offset && Player.m_localPlayer != null && Camera.main != null)
            {
                var t = Player.m_localPlayer.transform;
                // TransformPoint applies the player's rotation, so the offset turns with the
                // character; the camera then looks at a point 1.1 m above the player's origin.
                Camera.main.transform.position = t.TransformPoint(offset);
                Camera.main.transform.LookAt(t.position + Vector3.up * 1.1f);
            }
            if (_probe != null) SampleProbe();
        }

        internal static bool Tracing => _ytrace != null;

        /// <summary>
        /// Reads layer 0 of the first Animator under the player: state hash, seconds into the state
        /// out of its length, and whether the player is in a minor action slowdown; "-" when there
        /// is no initialized animator. On a looping state normalizedTime passes 1, so the seconds
        /// can exceed the length.
        /// </summary>
        static string VState()
        {
            var an = Player.m_localPlayer?.GetComponentInChildren<Animator>();
            if (an == null || !an.isInitialized) return "-";
            var i = an.GetCurrentAnimatorStateInfo(0);
            return $"{i.shortNameHash} {i.normalizedTime * i.length:0.00}/{i.length:0.00} minor {Player.m_localPlayer.InMinorActionSlowdown()}";
        }

        /// <summary>
        /// Action label to the largest forward reach of the displayed cape points, in metres; null
        /// when `capeprobe` is not running.
        /// </summary>
        static Dictionary<string, float> _cape;
        /// <summary>
        /// Counts of sampled frames, of frames reaching over 10 cm in front of the chest, and of
        /// frames with any point inside the torso tube.
        /// </summary>
        static int _capeFrames, _capeOver, _capeInside;
        /// <summary>
        /// _capeDeep is the deepest tube entry in the current frame and is reset after each sample;
        /// _capeDeepest is the deepest of the whole run.
        /// </summary>
        static float _capeDeep, _capeDeepest;
        /// <summary>
        /// Action label to the deepest tube entry seen for that action.
        /// </summary>
        static readonly Dictionary<string, float> _capeIn = new Dictionary<string, float>();

        // The worst forward reach of the cloth's base positions, next to the simulated ones.
        static float _capeBase;
        /// <summary>
        /// Body position at the previous `smooth` sample.
        /// </summary>
        static UnityEngine.Vector3 _smoothLast;

        /// <summary>
        /// Finds Spine2, Hips and Neck by name and reads the shared simulation's display positions;
        /// it returns early without Spine2 or simulation data. Each cloth's team id selects its
        /// particle chunk, and every point in it is measured against the chest and the torso axis.
        /// </summary>
        static void SampleCape(Player vp)
        {
            var chest = vp.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Spine2");
            var hips = vp.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Hips");
            var neck = vp.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "Neck");
            var world = MagicaManager.Simulation;
            var teams = MagicaManager.Team?.teamDataArray;
            if (chest == null || world?.dispPosArray == null || teams == null) return;
            var worst = float.MinValue;
            foreach (var mc in vp.GetComponentsInChildren<MagicaCloth>())
            {
                var team = mc.Process?.TeamId ?? 0;
                // Team 0 and ids outside the team array are skipped.
                if (team <= 0 || team >= teams.Count) continue;
                var chunk = teams[team].particleChunk;
                // The loop stays inside both the team's chunk and the length of the display array.
                for (var i = chunk.startIndex; i < chunk.startIndex + chunk.dataLength && i < world.dispPosArray.Count; i++)
                {
                    var p = (Vector3)world.dispPosArray[i];
                    // How far the displayed cloth point is in front of the chest.
                    worst = Mathf.Max(worst, Vector3.Dot(p - chest.position, vp.transform.forward));
                    if (i < world.basePosArray.Count)
                        _capeBase = Mathf.Max(_capeBase, Vector3.Dot((Vector3)world.basePosArray[i] - chest.position, vp.transform.forward));
                    // Depth inside a 14 cm tube along the hips-to-neck axis, for points in front of that axis.
                    if (hips == null || neck == null) continue;
                    var ab = neck.position - hips.position;
                    // u locates the closest point on the hips-to-neck segment, clamped to its
                    // ends; a point level with the middle of the segment gives 0.5.
                    var u = Mathf.Clamp01(Vector3.Dot(p - hips.position, ab) / Mathf.Max(ab.sqrMagnitude, 1e-6f));
                    var axis = hips.position + ab * u;
                    if (Vector3.Dot(p - axis, vp.transform.forward) > 0)
                        _capeDeep = Mathf.Max(_capeDeep, 0.14f - Vector3.Distance(p, axis));
                }
            }
            // With no cloth points at all, the frame is not counted.
            if (worst == float.MinValue) return;
            var ctl = Controller.Local;
            var action = ctl?.Sim == null ? "?" : ctl.Sim.State == StateKind.Act ? $"{ctl.Sim.Act.Id} f{ctl.Sim.Act.F:0}" : ctl.Sim.State.ToString();
            _capeFrames++;
            if (worst > 0.1f) _capeOver++;
            // For each action, only the largest reach is kept.
            if (!_cape.TryGetValue(action, out var old) || worst > old) _cape[action] = worst;
            if (_capeDeep > 0)
            {
                _capeInside++;
                _capeDeepest = Mathf.Max(_capeDeepest, _capeDeep);
                if (!_capeIn.TryGetValue(action, out var oldIn) || _capeDeep > oldIn) _capeIn[action] = _capeDeep;
            }
            _capeDeep = 0;
        }
        /// <summary>
        /// _peakParticles is the largest particle count sampled during the current `frames` run;
        /// _gcFrom is the gen-0 collection count at its start.
        /// </summary>
        static int _peakParticles;
        static int _gcFrom;

        /// <summary>
        /// Returns without a retargeter, an active controller or a player, or when the forearm or
        /// hand bone is missing. The tested points are the middle of the forearm, the wrist, each
        /// direct child of the hand and that child's first child.
        /// </summary>
        static void SampleProbe()
        {
            var local = Controller.Local;
            var vp = Player.m_localPlayer;
            if (local?.Retargeter == null || !local.Active || vp == null) return;
            var points = new System.Collections.Generic.List<(string what, Vector3 at)>();
            var forearm = local.Retargeter.Bones.Find(b => b.name == "LeftForeArm");
            var wristT = local.Retargeter.Bones.Find(b => b.name == "LeftHand");
            if (forearm == null || wristT == null) return;
            points.Add(("forearm", Vector3.Lerp(forearm.position, wristT.position, 0.5f)));
            points.Add(("wrist", wristT.position));
            foreach (Transform s in wristT)
            {
                points.Add((s.name, s.position));
                if (s.childCount > 0) points.Add((s.GetChild(0).name, s.GetChild(0).position));
            }
            _baked ??= new Mesh();
            var worst = 0f;
            var worstWhere = "";
            foreach (var mr in vp.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (!mr.enabled || mr.sharedMesh == null) continue;
                // Torso vertex lists are cached per renderer and cleared at `probe start`.
                if (!TorsoVerts.TryGetValue(mr, out var verts))
                {
                    var mbones = mr.bones;
                    // Vertices mostly owned by a torso bone.
                    var weights = mr.sharedMesh.boneWeights;
                    // A vertex counts when its first weight is above 0.5 and that bone, checked
                    // against the bone array and for null, is Hips, Spine, Spine1 or Spine2.
                    verts = Enumerable.Range(0, weights.Length)
                        .Where(i => weights[i].weight0 > 0.5f && weights[i].boneIndex0 < mbones.Length && mbones[weights[i].boneIndex0] != null && TorsoBones.Contains(mbones[weights[i].boneIndex0].name)).ToArray();
                    TorsoVerts[mr] = verts;
                }
                // Renderers without torso vertices are skipped before baking.
                if (verts.Length == 0) continue;
                mr.BakeMesh(_baked);
                var posed = _baked.vertices;
                var normals = _baked.normals;
                // The baked vertices are compared in a frame built from the renderer's position
                // and rotation with unit scale, and each world point is brought into that frame.
                var toWorld = Matrix4x4.TRS(mr.transform.position, mr.transform.rotation, Vector3.one);
                foreach (var (what, world) in points)
                {
                    var p = toWorld.inverse.MultiplyPoint3x4(world);
                    // Nearest torso vertex within 12 cm, and how far the point sits below the surface there: positive means embedded.
                    var bi = -1;
                    // Search radius 12 cm, compared squared (0.0144) to avoid square roots; bi
                    // stays −1 when nothing is that close, and the depth is then 0.
                    var bd = 0.12f * 0.12f;
                    foreach (var v in verts)
                    {
                        var d = (posed[v] - p).sqrMagnitude;
                        if (d < bd) { bd = d; bi = v; }
                    }
                    // Depth is the distance behind the surface along the vertex normal: 2 cm
                    // inside gives 0.02, and a point outside gives a negative value that never
                    // beats worst.
                    var depth = bi < 0 ? 0f : -Vector3.Dot(p - posed[bi], normals[bi].normalized);
                    if (depth > worst)
                    {
                        worst = depth;
                        // Where the point sits relative to the spine-to-neck axis, in the chest's frame.
                        var spine = local.Retargeter.Bones.Find(b => b.name == "Spine");
                        var neck = local.Retargeter.Bones.Find(b => b.name == "Neck");
                        var spine2 = local.Retargeter.Bones.Find(b => b.name == "Spine2");
                        var ab = neck.position - spine.position;
                        var u = Mathf.Clamp01(Vector3.Dot(world - spine.position, ab) / ab.sqrMagnitude);
                        var w = Quaternion.Inverse(spine2.rotation) * (world - spine.position - ab * u);
                        worstWhere = $"{what} in {mr.name}, oval frame {w.x:0.00} {w.y:0.00} {w.z:0.00} t {u:0.00}";
                    }
                }
            }
            var sim = local.Sim;
            // Action label: the act's data name (or its id) with the frame padded to three places,
            // otherwise the sim state.
            var action = sim.State == StateKind.Act ? $"{ErData.Action(sim.Act.Id)?.Name ?? sim.Act.Id.ToString()} F{(int)sim.Act.F,3}" : sim.State.ToString();
            // The deepest value is kept per label, and a frame with no embedding still records 0.
            if (!_probe.TryGetValue(action, out var kv) || worst > kv.worst) _probe[action] = (worst, worstWhere);
            // A screenshot is taken only when the depth beats the run's previous shot by more than
            // 0.5 cm: after 2.0 cm, 2.4 cm takes none and 2.6 cm takes one. Each shot reuses the
            // run's file name.
            if (worst > _probeWorst + 0.005f)
            {
                _probeWorst = worst;
                ScreenCapture.CaptureScreenshot(Path.Combine(Plugin.Dir, "shots", "probe_" + _probeRun + ".png"));
                Plugin.Report($"probe shot {_probeRun}: {action} {worst * 100:0.0} cm");
            }
        }
        /// <summary>
        /// Renderer to the indexes of its torso-weighted vertices, built lazily by SampleProbe.
        /// </summary>
        static readonly Dictionary<SkinnedMeshRenderer, int[]> TorsoVerts = new Dictionary<SkinnedMeshRenderer, int[]>();
        /// <summary>
        /// Bones whose vertices count as torso for the probe.
        /// </summary>
        static readonly HashSet<string> TorsoBones = new HashSet<string> { "Hips", "Spine", "Spine1", "Spine2" };
        /// <summary>
        /// Depth of the last screenshot in this run, starting at 0 on `probe start`.
        /// </summary>
        static float _probeWorst;
        static string _probeRun;

        /// <summary>
        /// Measures every retargeted bone on each call and keeps the largest twist per bone name.
        /// </summary>
        static void SampleDeform()
        {
            var local = Controller.Local;
            if (local?.Retargeter == null || !local.Active) return;
            foreach (var t in local.Retargeter.Bones)
            {
                var angle = TwistAngle(t);
                if (!_deform.TryGetValue(t.name, out var old) || angle > old) _deform[t.name] = angle;
            }
        }

        /// <summary>
        /// The first local rotation seen for each transform becomes its rest pose; entries are
        /// never removed, so later `deform` runs measure from that same first rotation.
        /// </summary>
        static readonly Dictionary<Transform, Quaternion> Rest = new Dictionary<Transform, Quaternion>();

        static float TwistAngle(Transform t)
        {
            // On the first call for a transform the rest is its current rotation, so that call
            // measures no twist.
            if (!Rest.TryGetValue(t, out var rest)) Rest[t] = rest = t.localRotation;
            // Leaf bones have no child to define an axis and report 0.
            if (t.childCount == 0) return 0;
            // The first child's direction is taken as the bone's own axis.
            var axis = t.GetChild(0).localPosition.normalized;
            var delta = Quaternion.Inverse(rest) * t.localRotation;
            // Swing-twist decomposition about that axis; returns the twist angle in degrees.
            var v = Vector3.Project(new Vector3(delta.x, delta.y, delta.z), axis);
            var twist = new Quaternion(v.x, v.y, v.z, delta.w);
            // The twist part is normalized, and a near-zero length returns 0; abs(w) picks the
            // shorter way round. A 90° twist gives w/mag = cos 45° ≈ 0.707, and 2·acos(0.707) =
            // 90°.
            var mag = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            if (mag < 1e-6f) return 0;
            return 2 * Mathf.Acos(Mathf.Clamp(Mathf.Abs(twist.w / mag), 0, 1)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Looks the name up among scene prefabs, then item prefabs. Items print their on-hit
        /// status and spawn, both attacks and their child objects; humanoids print the attacks of
        /// their items; characters and destructibles add their death, destroy and hit effects.
        /// </summary>
        static void Inspect(string name)
        {
            var prefab = ZNetScene.instance.GetPrefab(name) ?? ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) { Plugin.Report("inspect: no " + name); return; }
            var item = prefab.GetComponent<ItemDrop>();
            if (item != null)
            {
                // The item's own on-hit status effect and spawn.
                Plugin.Report($"inspect: {name} status {item.m_itemData.m_shared.m_attackStatusEffect?.name ?? "-"} x{item.m_itemData.m_shared.m_attackStatusEffectChance} " +
                              $"item spawnOnHit {item.m_itemData.m_shared.m_spawnOnHit?.name ?? "-"} variant {item.m_itemData.m_shared.m_hitVariant}");
                InspectAttack(name + " primary", item.m_itemData.m_shared.m_attack);
                InspectAttack(name + " secondary", item.m_itemData.m_shared.m_secondaryAttack);
                InspectObject(name, prefab);
            }
            var humanoid = prefab.GetComponent<Humanoid>();
            // Default items and random weapons are joined, null entries skipped, and each prints
            // its primary attack.
            if (humanoid != null) foreach (var i in humanoid.m_defaultItems.Concat(humanoid.m_randomWeapon ?? new GameObject[0]).Where(i => i != null))
                InspectAttack(name + " item " + i.name, i.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack);
            // An object that is neither an item nor a humanoid still gets its child listing.
            if (item == null && humanoid == null) InspectObject(name, prefab);
            var character = prefab.GetComponent<Character>();
            if (character != null)
                Plugin.Report($"inspect: {name} death {Effects(character.m_deathEffects)} hit {Effects(character.m_hitEffects)}");
            var destructible = prefab.GetComponent<Destructible>();
            if (destructible != null)
                Plugin.Report($"inspect: {name} destroyed {Effects(destructible.m_destroyedEffect)} hit {Effects(destructible.m_hitEffect)}");
        }

        /// <summary>
        /// "-" when the list or its prefab array is null; otherwise the prefab names joined by "/",
        /// skipping entries without a prefab.
        /// </summary>
        static string Effects(EffectList list) =>
            list?.m_effectPrefabs == null ? "-" : string.Join("/", list.m_effectPrefabs.Where(e => e.m_prefab != null).Select(e => e.m_prefab.name));

        /// <summary>
        /// Prints one line of an attack's animation, effects, projectile and health values, then
        /// lists the projectile and spawn-on-trigger objects, marked with a two-space indent. A
        /// null attack prints nothing.
        /// </summary>
        static void InspectAttack(string who, Attack at)
        {
            if (at == null) return;
            Plugin.Report($"inspect: {who} anim {at.m_attackAnimation} type {at.m_attackType} start {Effects(at.m_startEffect)} trigger {Effects(at.m_triggerEffect)} " +
                          $"hit {Effects(at.m_hitEffect)} terrain {Effects(at.m_hitTerrainEffect)} trailStart {Effects(at.m_trailStartEffect)} " +
                          $"projectile {at.m_attackProjectile?.name ?? "-"} spawnOnTrigger {at.m_spawnOnTrigger?.name ?? "-"} burst {at.m_projectileBursts} " +
                          $"range {at.m_attackRange} height {at.m_attackHeight} vel {at.m_projectileVel} attachJoint {at.m_attackOriginJoint} " +
                          $"spawnOnHit {at.m_spawnOnHit?.name ?? "-"} x{at.m_spawnOnHitChance} perMissingHP {at.m_damageMultiplierPerMissingHP} byMissing {at.m_damageMultiplierByTotalHealthMissing} healthReturn {at.m_attackHealthReturnHit} eitrAdd {at.m_attackEitrAdd} healthCost {at.m_attackHealth}/{at.m_attackHealthPercentage}%");
            if (at.m_attackProjectile != null) InspectObject("  projectile " + at.m_attackProjectile.name, at.m_attackProjectile);
            if (at.m_spawnOnTrigger != null) InspectObject("  spawn " + at.m_spawnOnTrigger.name, at.m_spawnOnTrigger);
        }

        /// <summary>
        /// Lists each transform under go, inactive ones included, that carries a particle system,
        /// light, audio source, ZSFX, line renderer or mesh filter; others are skipped.
        /// </summary>
        static void InspectObject(string who, GameObject go)
        {
            foreach (var t in go.GetComponentsInChildren<Transform>(true))
            {
                var ps = t.GetComponent<ParticleSystem>();
                var light = t.GetComponent<Light>();
                var audio = t.GetComponent<AudioSource>();
                var asfx = t.GetComponent<ZSFX>();
                var line = t.GetComponent<LineRenderer>();
                var mf = t.GetComponent<MeshFilter>();
                if (ps == null && light == null && audio == null && asfx == null && line == null && mf == null) continue;
                var path = t.name;
                // The path is built upward from the transform and stops below go, for example
                // "fx/sparks".
                for (var p = t.parent; p != null && p != go.transform; p = p.parent) path = p.name + "/" + path;
                // Lossy scale alongside the local values.
                Plugin.Report($"inspect: {who} child {path}" + (ps != null ? $" shape {ps.shape.shapeType} mesh {ps.shape.mesh?.name ?? ps.shape.meshRenderer?.name ?? ps.shape.skinnedMeshRenderer?.name ?? "-"} r {ps.shape.radius:0.00} scale {ps.shape.scale} space {ps.main.simulationSpace} rate {ps.emission.rateOverTimeMultiplier:0} dist {ps.emission.rateOverDistanceMultiplier:0} at {t.localPosition} lossy {t.lossyScale}" : "") +
                    (ps != null ? $" ps(start {ps.main.startColor.color}, life {ps.main.startLifetime.constantMax:0.00}, size {ps.main.startSize.constantMax:0.00})" : "") +
                    (light != null ? $" light {light.color}" : "") +
                    (asfx != null ? " zsfx " + string.Join("/", asfx.m_audioClips.Select(c => c?.name)) : "") +
                    (line != null ? " line" : "") +
                    (mf != null ? $" mesh {mf.sharedMesh?.name} {mf.GetComponent<Renderer>()?.sharedMaterial?.name} active {t.gameObject.activeSelf} local {t.localPosition} scale {t.lossyScale}" : ""));
            }
            // Up to six Projectile, Aoe or TimedDestruction components are picked; only Projectile
            // and Aoe produce a line.
            foreach (var c in go.GetComponentsInChildren<Component>(true).Where(c => c is Projectile || c is Aoe || c is TimedDestruction).Take(6))
            {
                if (c is Projectile p) Plugin.Report($"inspect: {who} Projectile hit {Effects(p.m_hitEffects)} spawnOnHit {p.m_spawnOnHit?.name ?? "-"} ttl {p.m_ttl}");
                else if (c is Aoe a) Plugin.Report($"inspect: {who} Aoe radius {a.m_radius} ttl {a.m_ttl} hit {Effects(a.m_hitEffects)} damage {a.m_damage.m_poison}p {a.m_damage.m_lightning}l");
            }
        }
    }
}
