using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Lanvevex.Anim;
using Lanvevex.Sim;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Lanvevex
{
    public partial class Controller : MonoBehaviour {
        void Show(GameObject item, bool show) {
            // Returns when the item is already in the asked state. Without this, a second hide
            // would overwrite the recorded lights with already-disabled ones, and nothing would
            // come back on.
            if (item == null || show != _hidden.Contains(item)) {
                return;
            }
            if (show) {
                _hidden.Remove(item);
            } else {
                _hidden.Add(item);
            }
            // This includes inactive children. Showing enables every renderer, even ones that were
            // off before the hide.
            Renderer[] renderers = item.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer r in renderers) {
                r.enabled = show;
            }
            if (!show) {
                // Only what was lit is recorded. An enabled LightLod is turned off and kept in
                // place of its light, and a lone enabled light is kept. A light under a disabled
                // LightLod is not recorded.
                List<Behaviour> lights = new List<Behaviour>();
                foreach (Light light in item.GetComponentsInChildren<Light>(true)) {
                    LightLod lod = light.GetComponent<LightLod>();
                    if (lod != null && lod.enabled) {
                        lod.enabled = false;
                        lights.Add(lod);
                    } else if (light.enabled && lod == null) {
                        lights.Add(light);
                    }
                    light.enabled = false;
                }
                _hiddenLights[item] = lights.ToArray();
            } else if (_hiddenLights.TryGetValue(item, out Behaviour[] recorded)) {
                _hiddenLights.Remove(item);
                // Entries destroyed since the hide are skipped.
                foreach (Behaviour light in recorded.Where(b => b != null)) {
                    light.enabled = true;
                }
            }
        }

        bool Shown(GameObject item) {
            return item != null && item.activeInHierarchy && !_hidden.Contains(item);
        }

        // Pole weapons end where the model's item does: the item slides along the
        // blade axis by the gap between its moveset class's tip and the range's far
        // end, at most 0.4 m back, and the range moves with it. The rest position is
        // kept per instance, so a second slide starts from the same place instead of
        // adding up; RestorePoles puts it back.
        Vector2 SlidePole(GameObject instance, ItemDrop.ItemData item, Transform attach, Vector3 axis, Vector2 range) {
            if (instance == null || item == null || axis == Vector3.zero) {
                return range;
            }
            string movesetClass = MovesetClass(item);
            if (movesetClass == null || !PoleTip.TryGetValue(movesetClass, out float tip)) {
                return range;
            }
            // Tip 2.1 with a far end of 1.8 gives a push of +0.3. Tip 1.0 with a far end of 1.8
            // gives -0.8, held at -0.4. Forward pushes have no cap.
            float push = Mathf.Max(tip - range.y, -0.4f);
            if (!_poleRest.ContainsKey(instance)) {
                _poleRest[instance] = instance.transform.localPosition;
            }
            // The blade axis carried into the item's parent space; only its
            // direction is used.
            Vector3 inParent = instance.transform.parent.InverseTransformVector(attach.TransformVector(axis));
            instance.transform.localPosition = _poleRest[instance] + inParent.normalized * push;
            Plugin.Trace($"pole: {item.m_shared.m_name} slid {push:+0.00;-0.00} m (tip {range.y:0.00} → {tip:0.00})");
            // Both ends of the range move by the push, so (0.5, 1.8) pushed by +0.3 becomes (0.8,
            // 2.1).
            return range + Vector2.one * push;
        }

        void RestorePoles() {
            foreach (var rest in _poleRest) {
                // Destroyed instances are skipped, and the map is emptied either way.
                if (rest.Key != null) {
                    rest.Key.transform.localPosition = rest.Value;
                }
            }
            _poleRest.Clear();
        }

        // The thinnest axis of the meshes under the attach bone, signed toward the
        // side their bounds' center lies on. Zero when there is no mesh.
        static Vector3 ShieldFace(Transform attach) {
            if (attach == null) {
                return Vector3.zero;
            }
            // Measured in the attach bone's own space — the space the item is carried
            // in.
            Bounds b = new Bounds();
            bool any = false;
            // Inactive children are not measured.
            foreach (MeshFilter mf in attach.GetComponentsInChildren<MeshFilter>()) {
                if (mf.sharedMesh == null) {
                    continue;
                }
                foreach (Vector3 c in Corners(mf.sharedMesh.bounds)) {
                    Vector3 p = attach.InverseTransformPoint(mf.transform.TransformPoint(c));
                    if (!any) {
                        b = new Bounds(p, Vector3.zero);
                        any = true;
                    } else {
                        b.Encapsulate(p);
                    }
                }
            }
            if (!any) {
                return Vector3.zero;
            }
            Vector3 size = b.size;
            Vector3 center = b.center;
            // Ties go to x, then y. A center at exactly 0 counts as positive.
            Vector3 face = size.x <= size.y && size.x <= size.z ? Vector3.right * Sign(center.x)
                : size.y <= size.z ? Vector3.up * Sign(center.y)
                : Vector3.forward * Sign(center.z);
            // Demand a real relief: when the thinnest axis is more than 0.9 of the
            // middle one there is no face to offer, and down is used instead.
            float min = Mathf.Min(size.x, size.y, size.z);
            // This is the middle size. With sizes (0.05, 0.6, 0.8), 0.05 is under 0.54, so the
            // face stands. With (0.5, 0.5, 0.55), 0.5 is over 0.45, so down is used.
            float others = size.x + size.y + size.z - min - Mathf.Max(size.x, size.y, size.z);
            if (min > 0.9f * others) {
                face = Vector3.down;
            }
            Plugin.Trace($"shield: bounds {b.center:F2} size {b.size:F2} → face {face}");
            return face;
        }

        static float Sign(float v) {
            return v < 0f ? -1f : 1f;
        }

        // A skill cast in the main grip sheathes a distinct left weapon that is not
        // part of a pair.
        bool SkillSheathesLeft(Lanvevex.Sim.Player p) {
            return p.Grip == Grip.OneHand && p.State == StateKind.Act && Lanvevex.Sim.Player.IsSkill(p.Act.Id)
                && Right != null && Left != null && Left != Right && !Hands.IsPair(Left);
        }

        // The weapon the grip leaves idle hangs on the back — displayed, never
        // simulated. A pair in the right hand sheathes nothing. A grip change with
        // the same weapons in hand plays the equip effect for the weapon that moved.
        void SheatheIdleHand(Lanvevex.Sim.Player p) {
            // The || binds before ?:, so TwoHandRight or a sheathing skill picks Left. The main
            // grip otherwise hangs nothing.
            ItemDrop.ItemData want = p.Grip == Grip.TwoHandRight || SkillSheathesLeft(p) ? Left
                : p.Grip == Grip.TwoHandLeft ? Right : null;
            if (Hands.IsPair(Right)) {
                want = null;
            }
            // There is nothing to rebuild, but the grip is still recorded so the next switch test
            // compares against it. A wanted weapon whose back clone is missing is built again.
            if (want == _sheathed && (_sheathedBack != null || want == null)) {
                _sheathGrip = p.Grip;
                return;
            }
            // Read before _sheathGrip is overwritten below. A grip change with the same weapons in
            // hand counts as a switch.
            bool switched = _sheathGrip != p.Grip
                && Right == _lastRight && Left == _lastLeft;
            if (_sheathedBack != null) {
                Object.Destroy(_sheathedBack);
                _sheathedBack = null;
            }
            // What the hand hangs now, or what it hung before when it hangs nothing.
            ItemDrop.ItemData moved = want ?? _sheathed;
            _sheathed = want;
            _sheathGrip = p.Grip;
            if (want != null && want.m_dropPrefab != null && AttachBackItem != null) {
                int key = want.m_dropPrefab.name.GetStableHashCode();
                _sheathedBack = AttachBackItem.Invoke(_vis,
                    new object[] { key, want.m_variant, want == Right, want.m_quality }) as GameObject;
            }
            // A left hand weapon hangs mirrored on the bone its clone rides.
            _sheathMirrored = false;
            if (_sheathedBack != null && want == Left && Hands.IsHandWeapon(Left)) {
                FaceOut(_sheathedBack.transform);
                _sheathMirrored = Mirrored(_sheathedBack.transform, out _sheathBone, out _sheathLocal);
            }
            if (switched && moved != null && !Remote && Time.time > _quietSheathUntil) {
                TriggerEquipEffect?.Invoke(_vp, new object[] { moved });
            }
        }

        // Keeps the mirrored sheath hung on its bone, and hangs the left back item
        // as the mirror of the right one when both share a parent.
        void CrossSheathed() {
            // Rehung on every call because the bone moves.
            if (_sheathMirrored && _sheathedBack != null) {
                Hang(_sheathedBack.transform, _sheathBone, _sheathLocal);
            }
            GameObject right = _vis != null ? RightBack(_vis) : null;
            GameObject left = _vis != null ? LeftBack(_vis) : null;
            // Clearing _crossRight makes the next valid pair be set up afresh.
            if (right == null || left == null || right.transform.parent != left.transform.parent) {
                _crossRight = null;
                return;
            }
            Transform r = right.transform;
            if (r != _crossRight || left.transform != _crossLeft) {
                // The _facedRight guard keeps the same clone from being turned twice.
                if (r != _facedRight) {
                    FaceOut(r);
                    _facedRight = r;
                }
                // Nothing is cached on failure, so the pairing is tried again on the next call.
                if (!Mirrored(r, out _crossBone, out _crossLocal)) {
                    return;
                }
                _crossRight = r;
                _crossLeft = left.transform;
            }
            Hang(left.transform, _crossBone, _crossLocal);
        }

        static void Hang(Transform item, Transform bone, Matrix4x4 local) {
            Matrix4x4 hand = bone.localToWorldMatrix * local;
            // Only position and rotation are set, so the item keeps its own scale.
            item.SetPositionAndRotation(hand.GetColumn(3), hand.rotation);
        }

        // Where an item must sit, relative to the skinned bone it rides, to hang
        // mirrored across the body's X axis through that bone's bind. False when it
        // rides no bone of the body mesh.
        bool Mirrored(Transform from, out Transform bone, out Matrix4x4 local) {
            local = Matrix4x4.identity;
            bone = SkinnedAncestor(from, out Matrix4x4 bind);
            if (bone == null) {
                return false;
            }
            Matrix4x4 mirror = Matrix4x4.Scale(new Vector3(-1f, 1f, 1f));
            // The item's frame taken relative to its bone, then placed as if that bone stood in
            // its bind pose in this controller's space.
            Matrix4x4 placed = bind * bone.worldToLocalMatrix * from.localToWorldMatrix;
            // Mirroring on both sides reflects the item's place and turn across X while keeping
            // its handedness, so the result stays a plain rotation and translation. An item at x
            // 0.2 in bind space lands at x -0.2.
            local = bind.inverse * (mirror * placed * mirror);
            return true;
        }

        // Orient a carried item: the spine runs the long axis of its largest mesh,
        // and the item turns half a turn about that spine when its bulk reaches
        // toward the body instead of away to the side it hangs on.
        void FaceOut(Transform item) {
            MeshFilter tallest = item.GetComponentsInChildren<MeshFilter>()
                .Where(m => m.sharedMesh != null)
                .OrderByDescending(m => m.transform.TransformVector(m.sharedMesh.bounds.size).magnitude)
                .FirstOrDefault();
            if (tallest == null) {
                return;
            }
            Vector3 size = tallest.sharedMesh.bounds.size;
            // Ties favor x, then y.
            Vector3 axis = size.x >= size.y && size.x >= size.z ? Vector3.right
                : size.y >= size.z ? Vector3.up : Vector3.forward;
            Vector3 spine = item.InverseTransformDirection(tallest.transform.TransformDirection(axis)).normalized;
            Bounds b = new Bounds();
            bool any = false;
            foreach (MeshFilter mf in item.GetComponentsInChildren<MeshFilter>()) {
                if (mf.sharedMesh == null) {
                    continue;
                }
                foreach (Vector3 c in Corners(mf.sharedMesh.bounds)) {
                    Vector3 p = item.InverseTransformPoint(mf.transform.TransformPoint(c));
                    if (any) {
                        b.Encapsulate(p);
                    } else {
                        b = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                }
            }
            Vector3 centroid = b.center;
            // The centroid's part off the spine. A half turn about the spine negates it.
            Vector3 reach = centroid - spine * Vector3.Dot(centroid, spine);
            // Under 3 cm of world-space reach there is no side to choose.
            if (item.TransformVector(reach).magnitude < 0.03f) {
                return;
            }
            float before = base.transform.InverseTransformPoint(item.TransformPoint(centroid)).x;
            float after = base.transform.InverseTransformDirection(item.TransformDirection(reach)).x;
            // before is the side of the body the bulk sits on, and after is the way it points, so
            // opposite signs mean it points inward. A centroid at exactly x 0 never turns.
            if (before * after < 0f) {
                item.localRotation *= Quaternion.AngleAxis(180f, spine);
            }
        }

        // The nearest ancestor of t that is a bone of the body mesh, with that
        // bone's bind carried into this controller's space; null when there is none.
        Transform SkinnedAncestor(Transform t, out Matrix4x4 bind) {
            bind = Matrix4x4.identity;
            SkinnedMeshRenderer smr = _vis != null ? _vis.m_bodyModel : null;
            if (smr == null) {
                return null;
            }
            // The search starts at the parent, so t itself is never matched.
            for (Transform b = t.parent; b != null; b = b.parent) {
                int i = Array.IndexOf(smr.bones, b);
                // Bones past the end of the bindpose array are not used.
                if (i >= 0 && i < smr.sharedMesh.bindposes.Length) {
                    // bindposes map body space into bone space; the item lives in ours.
                    bind = transform.worldToLocalMatrix * smr.transform.localToWorldMatrix * smr.sharedMesh.bindposes[i].inverse;
                    return b;
                }
            }
            return null;
        }

        // A wreath of wind while a full skill's spinning hit is live: Spinning Slash,
        // or a heightless, element-free bullet throw other than Gravitas and Waves of
        // Darkness. Its size follows the blade path's widest reach, or the bullet's,
        // and its facing the path's turning sense.
        void SkillWind(Lanvevex.Sim.Player p) {
            int hit = -1;
            Hit[] hits = null;
            bool swinging = p != null && p.State == StateKind.Act;
            float shaped = 0f;
            if (swinging && Lanvevex.Sim.Player.FullSkill(p.Act.Id)) {
                string act = ErData.Skills[p.Act.Id.Skill].Name;
                hits = p.Act.Id.Def().Hits;
                for (int h = 0; h < hits.Length; h++) {
                    bool shape = hits[h].Throw == 3
                        && Combat.BulletShape(act, out float speed, out float height) && height == 0f
                        && act != "Gravitas" && act != "Waves of Darkness" && Combat.SkillElement(act) == Combat.Element.None;
                    // The window opens 4 frames before the hit, and a bullet throw keeps it open 8
                    // frames past its end. A later matching hit overrides an earlier one.
                    if ((act == "Spinning Slash" || shape) && p.Act.F >= hits[h].From - 4) {
                        if (p.Act.F <= hits[h].To + (shape ? 8 : 0)) {
                            hit = h;
                            shaped = shape && Combat.BulletShape(act, out float spread, out float _) ? spread : 0f;
                        }
                    }
                }
            }
            // A new act, or the frame going backwards in the same one, forgets the live hit, so
            // the same index starts the wind again.
            if (swinging && (p.Act.Id != _windAct || p.Act.F < _windF)) {
                _windHit = -1;
            }
            if (swinging) {
                _windAct = p.Act.Id;
                _windF = p.Act.F;
            }
            bool on = hit >= 0;
            bool restart = on && hit != _windHit;
            if (on == _windOn && !restart) {
                return;
            }
            _windOn = on;
            if (on) {
                _windHit = hit;
                if (_wind == null) {
                    MakeWind();
                }
                if (_wind == null) {
                    return;
                }
                float extent = 0f;
                float lead = 0f;
                float[][] path = hits[hit].Blade;
                for (int i = 0; i < path.Length; i++) {
                    // The widest reach in the plane of path columns 3 and 5.
                    extent = Mathf.Max(extent, Mathf.Sqrt(path[i][3] * path[i][3] + path[i][5] * path[i][5]));
                    if (i > 0) {
                        // Summed cross products of successive path points. The sign gives the
                        // turning sense, and a positive sum flips the X scale below.
                        lead += path[i - 1][3] * path[i][5] - path[i - 1][5] * path[i][3];
                    }
                }
                if (shaped > 0f) {
                    // This cancels the 0.9 below, so a bullet's wreath scales as spread × 0.8 / 7.
                    // A spread of 3 gives 0.343.
                    extent = shaped * 0.8f / 0.9f;
                    lead = 0f;
                }
                // Extents under 0.8 are floored. An extent of 2 gives 2 × 0.9 / 7 ≈ 0.257, and 0.5
                // gives 0.103.
                float scale = Mathf.Max(extent, 0.8f) * 0.9f / 7f;
                _wind.transform.localScale = new Vector3(lead > 0 ? -scale : scale, scale, scale);
                // Called after the scale is set, so the copy left behind takes this spin's size.
                LeaveWind();
            }
            foreach (ParticleSystem ps in _windPs ?? new ParticleSystem[0]) {
                if (ps == null) {
                    continue;
                }
                // StopEmitting lets live particles fade out, and Play then restarts the systems
                // for a new hit.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                if (on) {
                    ps.Play();
                }
            }
        }

        // A copy of the wreath left where the spin starts: unparented, not looping,
        // and destroyed after 2.5 s.
        void LeaveWind() {
            GameObject copy = Instantiate(_wind, _wind.transform.position, _wind.transform.rotation);
            copy.name = "LanvevexSkillWindLeft";
            // Unparented, so the wreath's world scale becomes the copy's own.
            copy.transform.localScale = _wind.transform.lossyScale;
            foreach (ParticleSystem ps in copy.GetComponents<ParticleSystem>()) {
                ParticleSystem.MainModule main = ps.main;
                main.loop = false;
                ps.Play();
            }
            Destroy(copy, 2.5f);
        }

        // Built once per controller rather than per spin, with every system
        // stopped and looping; the trail copy simulates in world space.
        void MakeWind() {
            // The lookup is made once, as soon as the scene exists. A missing prefab is reported
            // once and never looked up again.
            if (!_windLooked && ZNetScene.instance != null) {
                _windLooked = true;
                _windPrefab = ZNetScene.instance.GetPrefab("fx_fallenfalkyrie_spin")?.transform.Find("Swirl Edge")?.gameObject;
                if (_windPrefab == null) {
                    Plugin.Report("skill wind: fx_fallenfalkyrie_spin's Swirl Edge not found");
                }
            }
            if (_windPrefab == null) {
                return;
            }
            _wind = Instantiate(_windPrefab, transform, false);
            _wind.name = "LanvevexSkillWind";
            // Only the edge swirl itself is kept.
            for (int i = _wind.transform.childCount - 1; i >= 0; i--) {
                // DestroyImmediate rather than Destroy, because the trail below is cloned from the
                // wreath in this same call and would otherwise copy these children too.
                DestroyImmediate(_wind.transform.GetChild(i).gameObject);
            }
            _wind.transform.localPosition = new Vector3(0f, 0.15f, 0f);
            GameObject trail = Instantiate(_wind, _wind.transform, false);
            trail.name = "LanvevexSkillWindTrail";
            trail.transform.localPosition = Vector3.zero;
            trail.transform.localRotation = Quaternion.identity;
            trail.transform.localScale = Vector3.one;
            _windPs = _wind.GetComponents<ParticleSystem>().Concat(trail.GetComponents<ParticleSystem>()).ToArray();
            foreach (ParticleSystem ps in _windPs) {
                bool trailing = ps.gameObject == trail;
                // Cleared and stopped so nothing shows before the first spin.
                ps.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                // Hierarchy scaling lets the wreath's localScale, set per spin, size the
                // particles.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                main.loop = true;
                // In world space the trail's particles stay where they were emitted while the
                // character moves.
                main.simulationSpace = trailing ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
                main.startLifetimeMultiplier *= 0.4f;
                main.startColor = new Color(0.86f, 0.88f, 0.92f, trailing ? 0.2f : 0.3f);
                if (trailing) {
                    // The trail drops its velocity over lifetime and emits by
                    // distance instead.
                    ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
                    vol.enabled = false;
                    ParticleSystem.EmissionModule emission = ps.emission;
                    emission.rateOverDistanceMultiplier = 25f;
                }
            }
        }

        // Everything the hands showed goes back: the back clone and the twin are
        // dropped, the hand items reattached and shown, what was hidden unhidden
        // and the pair's hand renderers enabled again.
        void RestoreHandVisuals() {
            if (_sheathedBack != null) {
                Object.Destroy(_sheathedBack);
                _sheathedBack = null;
            }
            _sheathed = null;
            // Returning here leaves _hidden and _pairHands untouched until a later call finds both
            // set.
            if (_vis == null || _retarget == null) {
                return;
            }
            DropTwin();
            GameObject right = RightInstance(_vis);
            GameObject left = LeftInstance(_vis);
            if (left != null && _retarget.LeftAttach != null) {
                left.transform.SetParent(_retarget.LeftAttach, false);
                left.SetActive(true);
            }
            if (right != null) {
                right.SetActive(true);
            }
            // Iterates over a copy, since Show removes items from _hidden.
            foreach (GameObject item in _hidden.ToList()) {
                Show(item, true);
            }
            // This also drops entries Show skips, such as destroyed items.
            _hidden.Clear();
            foreach (Renderer r in _pairHands?.Where(r => r != null) ?? Enumerable.Empty<Renderer>()) {
                r.enabled = true;
            }
            _pairHands = null;
            _lastGrip = (Grip)255;
        }

        // Points each hand's blade tracker at what it swings: the weapon at its
        // attach bone, or the fist when it holds nothing or a pair is held. Skinned
        // blades track the right weapon from both hands; a two-handed grip leaves
        // the left tracker clear.
        void TrackBlades() {
            if (_retarget == null) {
                return;
            }
            SplitPair();
            bool pair = Hands.IsPair(Right) && !_skinnedBlades;
            // Grip.TwoHandLeft hangs Right on the back, as in SheatheIdleHand, so the right hand swings
            // Left.
            ItemDrop.ItemData swung = Sim.Grip == Grip.TwoHandLeft ? Left : Right;
            if (swung == null || pair) {
                TrackFist(_rightBlade, "RightHand", "RightHandMiddle1");
            } else {
                Track(_rightBlade, _retarget.RightAttach, _bladeRight, _rangeRight, _offsetRight);
                _rightBlade.Radius = _radiusRight;
            }
            if (_skinnedBlades) {
                _leftBlade.Item = Right;
                _leftBlade.Instance = _rightBlade.Instance;
                Track(_leftBlade, _retarget.LeftAttach, _bladeLeft, _rangeLeft, _offsetLeft);
                _leftBlade.Radius = _radiusLeft;
            } else if (pair || (Sim.Grip == Grip.OneHand ? Left == null : swung == null)) {
                _leftBlade.Item = pair ? Right : null;
                if (!pair) {
                    _leftBlade.Instance = null;
                }
                TrackFist(_leftBlade, "LeftHand", "LeftHandMiddle1");
            } else if (Sim.Grip != Grip.OneHand) {
                _leftBlade.Clear();
            } else {
                // Unlike the skinned case, the left hand here gets no offset.
                Track(_leftBlade, _retarget.LeftAttach, _bladeLeft, _rangeLeft, Vector3.zero);
                _leftBlade.Radius = _radiusLeft;
            }
        }

        // The active skill's name and icon beside the HUD's grab pane. Both are
        // built once from the pane's own label style; their place is read from the
        // pane's corners while it shows, and kept while it doesn't.
        void SkillHud() {
            Hud hud = Hud.instance;
            if (hud == null || hud.m_gpRoot == null || hud.m_gpName == null) {
                return;
            }
            if (_skillLabel == null) {
                // Leftover twins from an earlier build go first; foreign labels stay.
                foreach (Transform child in hud.m_gpRoot.parent) {
                    if (child.name == "LanvevexSkillName" || child.name == "LanvevexSkillIcon") {
                        Destroy(child.gameObject);
                    }
                }
                GameObject go = new GameObject("LanvevexSkillName",
                    typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(hud.m_gpRoot.parent, false);
                _skillLabel = go.GetComponent<TMP_Text>();
                // Borrowed from the grab pane's own label, so the font, style and
                // size are the game's.
                TMP_Text donor = hud.m_gpName;
                _skillLabel.font = donor.font;
                _skillLabel.fontSharedMaterial = donor.fontSharedMaterial;
                _skillLabel.fontStyle = donor.fontStyle;
                // An auto-sized donor lends its largest size; the label itself keeps
                // a fixed one.
                _skillLabel.fontSize = donor.enableAutoSizing ? donor.fontSizeMax : donor.fontSize;
                _skillLabel.enableAutoSizing = false;
                _skillLabel.color = Color.white;
                _skillLabel.alignment = TextAlignmentOptions.Left;
                _skillLabel.enableWordWrapping = false;
                _skillLabel.overflowMode = TextOverflowModes.Overflow;
                _skillLabel.raycastTarget = false;
                RectTransform rt = (RectTransform)go.transform;
                // Anchored to the parent's center, pivoted on the label's left edge.
                rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.pivot = new Vector2(0f, 0.5f);
                rt.sizeDelta = new Vector2(400f, _skillLabel.fontSize * 1.5f);
                // The icon sits beside the label under the same parent.
                GameObject icon = new GameObject("LanvevexSkillIcon", typeof(RectTransform), typeof(Image));
                icon.transform.SetParent(hud.m_gpRoot.parent, false);
                _skillIcon = icon.GetComponent<Image>();
                _skillIcon.sprite = SkillWheel.Icon("_ashofwar") ?? ObjectDB.instance?.GetItemPrefab("SwordIron")?.GetComponent<ItemDrop>()?.m_itemData.GetIcon();
                _skillIcon.preserveAspect = true;
                ((RectTransform)icon.transform).pivot = new Vector2(0f, 0.5f);
                Plugin.Report($"skill hud: label under {hud.m_gpRoot.parent.name}, font {_skillLabel.fontSize}, icon {(_skillIcon.sprite != null ? _skillIcon.sprite.name : "none")}");
            }
            // Out-of-range skill indices count as no skill.
            string name = Sim != null && Sim.Skill >= 0 && Sim.Skill < ErData.Skills.Length
                ? ErData.Skills[Sim.Skill].Name : null;
            // Shown only while a skill is set, the controller is active and the
            // user hasn't hidden the HUD.
            bool on = name != null && Active && !Hud.IsUserHidden();
            _skillLabel.gameObject.SetActive(on);
            // The icon also needs a sprite.
            _skillIcon.gameObject.SetActive(on && _skillIcon.sprite != null);
            if (!on) {
                return;
            }
            if (name != _skillShown) {
                _skillLabel.text = name;
                _skillShown = name;
            }
            if (hud.m_gpRoot.gameObject.activeInHierarchy || !_skillAt.HasValue) {
                hud.m_gpRoot.GetWorldCorners(HudCorners);
                // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so
                // averaging corners 2 and 3 gives the middle of the right edge.
                _skillAt = (HudCorners[2] + HudCorners[3]) * 0.5f;
            }
            // Icon and label sit to the right of the middle of the pane's right
            // edge, spaced in font heights.
            Vector3 at = _skillAt.Value;
            // One font height in world units. At size 20 and scale 1, the icon is 38.4 wide and
            // spans 8 to 46.4, and the label starts at 50.4.
            float gap = _skillLabel.fontSize * _skillLabel.transform.lossyScale.y;
            RectTransform iconRect = (RectTransform)_skillIcon.transform;
            iconRect.sizeDelta = new Vector2(_skillLabel.fontSize * 1.92f, _skillLabel.fontSize * 1.92f);
            iconRect.position = at + Vector3.right * gap * 0.4f;
            _skillLabel.transform.position = at + Vector3.right * gap * 2.52f;
        }

        // The pose the model would take at a frame of the current skill's clip,
        // with both hands' attach rotations. False when no skill clip plays or the
        // bone count doesn't match the retarget.
        bool PhantomPose(float frame, Quaternion[] local, out Vector3 hips, out Quaternion right, out Quaternion left) {
            hips = Vector3.zero;
            right = left = Quaternion.identity;
            Clip held = Sim != null && Sim.State == StateKind.Act && Lanvevex.Sim.Player.IsSkill(Sim.Act.Id) && Clips != null
                ? Clips.Get(Sim.Act.Id.Def().Source) : null;
            if (held == null || _retarget == null || local.Length != _retarget.Bones.Count) {
                return false;
            }
            if (_phantomEr == null) {
                // Built once and reused, sized to Clips.Bones.Length at first use.
                _phantomEr = new ErPose(Clips.Bones.Length);
            }
            // Frames past the clip's end hold its last frame.
            Clips.Sample(held, Mathf.Min(frame, held.Frames - 1), false, _phantomEr);
            _retarget.Solve(_phantomEr, local, out hips);
            if (_retarget.RightAttach != null) {
                right = _retarget.RightAttachRotation(_phantomEr, _bladeRight);
            }
            if (_retarget.LeftAttach != null) {
                left = _retarget.LeftAttachRotation(_phantomEr, _bladeLeft, _leftShield ? ShieldFaceAxis : LeftBladeAxis);
            }
            return true;
        }
    }
}
