using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Lanvevex.Anim;
using Lanvevex.Sim;

namespace Lanvevex;

public partial class Controller : MonoBehaviour
{
    /// <summary>
    /// Fits a blade's axis to a set of points in its attach's space: the balance point of the points reaching at
    /// least 60% of the farthest one. Also gives the centreline's offset, the reach along the axis and the widest
    /// span off it among the head's points.
    /// </summary>
    static Vector3 FitBlade(List<Vector3> points, out Vector3 offset, out Vector2 range, out float radius)
    {
        offset = Vector3.zero;
        range = Vector2.zero;
        radius = 0;
        // An empty set gives a zero axis, and callers read a zero axis as no blade.
        if (points.Count == 0) return Vector3.zero;
        var far = points.Max(v => v.magnitude);
        var balance = Vector3.zero;
        // If these points cancel out, the axis is zero.
        foreach (var v in points.Where(v => v.magnitude >= far * 0.6f)) balance += v;
        var axis = balance.normalized;
        var centre = Vector3.zero;
        foreach (var v in points) centre += v;
        centre /= points.Count;
        // The offset is the part of the centroid lying off the axis. A centroid of (0.02, 0.5, 0)
        // on an up axis gives (0.02, 0, 0).
        offset = centre - axis * Vector3.Dot(centre, axis);
        var tipFar = points.Max(v => Vector3.Dot(v, axis));
        // The radius is measured from the centreline; the 2 cm pad covers the mesh's roundness.
        var r = 0f;
        foreach (var v in points)
        {
            var d = Vector3.Dot(v, axis);
            if (d >= tipFar * 0.6f) r = Mathf.Max(r, (v - offset - axis * d).magnitude);
        }
        // The span starts at 30% of the tip. A tip at 0.8 gives (0.24, 0.8).
        range = new Vector2(tipFar * 0.3f, tipFar);
        radius = r + 0.02f;
        return axis;
    }

    /// <summary>How far the head's material sits off the given axis: the widest of its meshes' vertices (or box
    /// corners, where a mesh is not readable) among those reaching the head, plus a 2 cm pad.</summary>
    static float HeadRadius(Transform attach, Vector3 axis, float far)
    {
        var r = 0f;
        foreach (var mf in attach.GetComponentsInChildren<MeshFilter>())
        {
            var mesh = mf.sharedMesh;
            if (mesh == null) continue;
            IEnumerable<Vector3> points = mesh.isReadable ? mesh.vertices : Corners(mesh.bounds);
            foreach (var v in points)
            {
                var local = attach.InverseTransformPoint(mf.transform.TransformPoint(v));
                var d = Vector3.Dot(local, axis);
                // Distance is measured from the axis through the attach's origin, with no
                // centreline offset, and only for points at 60% of the reach or beyond.
                if (d >= far * 0.6f) r = Mathf.Max(r, (local - axis * d).magnitude);
            }
        }
        return r + 0.02f;
    }

    /// <summary>Its blade, boxed in the attach frame: the axis is the long side of the box (or of its largest mesh,
    /// or a two-hander's collider line), the reach is the top of its span, and the trail tips are pulled in to it.</summary>
    Vector3 BladeAxis(Transform attach, ItemDrop.ItemData item, out Vector2 range, out float radius)
    {
        range = Vector2.zero;
        radius = 0;
        if (attach == null || attach.childCount == 0) return Vector3.zero;
        var box = default(Bounds);
        var any = false;
        foreach (var mf in attach.GetComponentsInChildren<MeshFilter>())
        {
            if (mf.sharedMesh == null) continue;
            foreach (var corner in Corners(mf.sharedMesh.bounds))
            {
                var local = attach.InverseTransformPoint(mf.transform.TransformPoint(corner));
                if (!any) { box = new Bounds(local, Vector3.zero); any = true; }
                else box.Encapsulate(local);
            }
        }
        if (!any) return Vector3.zero;
        var size = box.size;
        var centre = box.center;
        // The longest side of the box wins, with ties going to x and then y. Its sign follows the
        // centre's side, and a centre at zero gives +1.
        var axis = size.x >= size.y && size.x >= size.z ? Vector3.right * Mathf.Sign(centre.x)
            : size.y >= size.z ? Vector3.up * Mathf.Sign(centre.y) : Vector3.forward * Mathf.Sign(centre.z);
        var largest = attach.GetComponentsInChildren<MeshFilter>().Where(m => m.sharedMesh != null)
            .OrderByDescending(m => m.transform.TransformVector(m.sharedMesh.bounds.size).magnitude).FirstOrDefault();
        if (largest != null)
        {
            var meshAxis = LongAxis(largest, attach);
            // The mesh axis is flipped to the box axis's side, so it keeps pointing toward where
            // the material lies.
            if (Vector3.Dot(meshAxis, axis) < 0) meshAxis = -meshAxis;
            Plugin.Trace($"blade: {item?.m_shared.m_name} mesh axis {meshAxis:F3}, {Vector3.Angle(meshAxis, axis):0.0}° from the attach box axis");
            axis = meshAxis;
        }
        var colliderRadius = 0f;
        if (item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
        {
            var line = ColliderLine(item, out var halfWidth);
            if (line.HasValue)
            {
                var angle = Vector3.Angle(line.Value, axis);
                // The collider line replaces the mesh axis only if the two differ by more than 5°.
                // Within 5° of parallel or of opposite, the mesh axis stays.
                if (angle > 5 && angle < 175)
                {
                    Plugin.Trace($"blade: {item.m_shared.m_name} collider line {angle:0.0}° from the mesh axis, used instead");
                    axis = line.Value;
                    colliderRadius = halfWidth + 0.02f;
                }
            }
        }
        // A spear's axis faces +z exactly when its attack animation is "WarpikeMain".
        if (item != null && item.m_shared.m_skillType == Skills.SkillType.Spears && (axis.z > 0) != HeadForward(item)) axis = -axis;
        var reach = 0f;
        foreach (var mf in attach.GetComponentsInChildren<MeshFilter>())
        {
            if (mf.sharedMesh == null) continue;
            foreach (var corner in Corners(mf.sharedMesh.bounds))
                reach = Mathf.Max(reach, Vector3.Dot(attach.InverseTransformPoint(mf.transform.TransformPoint(corner)), axis));
        }
        var sword = item != null && item.m_shared.m_skillType == Skills.SkillType.Swords;
        // A sword's span starts at SwordGuard of its reach, any other at 30%. A reach of 1 m gives
        // (0.3, 1) for a non-sword.
        range = new Vector2(reach * (sword ? SwordGuard : 0.3f), reach);
        // A collider's half width, when there is one, wins over the head radius. The head radius
        // is capped at MaxBladeRadius.
        radius = colliderRadius > 0 ? colliderRadius : Mathf.Min(HeadRadius(attach, axis, reach), MaxBladeRadius);
        foreach (var trail in attach.GetComponentsInChildren<MeleeWeaponTrail>(true))
        {
            var tip = TrailTip(trail);
            var over = tip != null ? Vector3.Dot(attach.InverseTransformPoint(tip.position), axis) - reach : 0f;
            // A trail tip lying more than 0.1 m past the reach is moved back along the axis
            // onto the reach.
            if (over > 0.1f)
            {
                tip.position -= attach.TransformVector(axis * over);
                Plugin.Trace($"blade: {item?.m_shared.m_name} trail tip pulled in {over:0.00} m to the item's end");
            }
        }
        Plugin.Trace($"blade: {item?.m_shared.m_name} on {attach.name} bounds {box.center:F2} size {box.size:F2} → axis {axis}, reach {reach:0.00} m, radius {radius:0.000} m");
        return axis;
    }

    /// <summary>The holt's long axis in the weld's space, by the mesh's box alone.</summary>
    static Vector3 LongAxis(MeshFilter mesh, Transform space)
    {
        var e = mesh.sharedMesh.bounds.size;
        var x = space.InverseTransformVector(mesh.transform.TransformVector(new Vector3(e.x, 0, 0)));
        var y = space.InverseTransformVector(mesh.transform.TransformVector(new Vector3(0, e.y, 0)));
        var z = space.InverseTransformVector(mesh.transform.TransformVector(new Vector3(0, 0, e.z)));
        // Ties prefer x, then y.
        var best = x.sqrMagnitude >= y.sqrMagnitude && x.sqrMagnitude >= z.sqrMagnitude ? x : (y.sqrMagnitude >= z.sqrMagnitude ? y : z);
        return best.normalized;
    }

    /// <summary>A two-handed holt's reach-line, from the first box or capsule collider under its drop prefab's
    /// attach, pointing away from the grip.</summary>
    static Vector3? ColliderLine(ItemDrop.ItemData item, out float halfWidth)
    {
        halfWidth = 0;
        var attach = item.m_dropPrefab != null ? item.m_dropPrefab.transform.Find("attach") : null;
        if (attach == null) return null;
        foreach (var c in attach.GetComponentsInChildren<Collider>(true))
        {
            Vector3 size, centre;
            if (c is BoxCollider b) { size = b.size; centre = b.center; }
            else if (c is CapsuleCollider k) { size = Vector3.one * 2 * k.radius; size[k.direction] = Mathf.Max(k.height, 2 * k.radius); centre = k.center; }
            else continue;
            var span = new[] { attach.InverseTransformVector(c.transform.TransformVector(new Vector3(size.x, 0, 0))),
                attach.InverseTransformVector(c.transform.TransformVector(new Vector3(0, size.y, 0))),
                attach.InverseTransformVector(c.transform.TransformVector(new Vector3(0, 0, size.z))) }.OrderByDescending(v => v.sqrMagnitude).ToArray();
            // Only the first box or capsule collider is looked at. Its longest side must be at
            // least three times the next, or there is no line.
            if (span[0].magnitude < 3 * span[1].magnitude) return null; // a boss or a grip, not a reach-line
            var along = span[0].normalized;
            halfWidth = span[1].magnitude * 0.5f;
            // The line points to the side of the attach origin where the collider's centre lies,
            // which is away from the grip.
            return Vector3.Dot(attach.InverseTransformPoint(c.transform.TransformPoint(centre)), along) < 0 ? -along : along;
        }
        return null;
    }

    static bool HeadForward(ItemDrop.ItemData item) => item.m_shared.m_attack?.m_attackAnimation == "WarpikeMain";

    /// <summary>Every corner of a box, in its own space.</summary>
    static IEnumerable<Vector3> Corners(Bounds b)
    {
        // Bits 0, 1 and 2 of i pick the sign of x, y and z, which covers all eight corners.
        for (var i = 0; i < 8; i++) yield return b.center + Vector3.Scale(b.extents, new Vector3(
            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
    }

    /// <summary>What is in the hands, as the weapon forms show it: which wrist the left form rides, which forms are
    /// shown, the twin's second knife, and the blades refitted whenever the grip or a form changes.</summary>
    void HandVisuals(Sim.Player p)
    {
        if (_vis == null || _retarget == null) return;
        var rightForm = RightInstance(_vis);
        var leftForm = LeftInstance(_vis);
        // In the TwoHandLeft grip the right form is hidden and the left form moves onto the
        // right wrist.
        var rightHidden = p.Grip == Grip.TwoHandLeft;
        var (throwRight, throwLeft) = Combat.ThrownHands(p);
        if (leftForm != null && _retarget.LeftAttach != null && _retarget.RightAttach != null)
        {
            var sheatheLeft = (p.Grip == Grip.OneHand && !SkillSheathesLeft(p)) || rightHidden;
            var hand = rightHidden ? _retarget.RightAttach : _retarget.LeftAttach;
            if (leftForm.transform.parent != hand) leftForm.transform.SetParent(hand, false);
            // The throw checked is the one for the wrist the left form now rides.
            Show(leftForm, sheatheLeft && !(rightHidden ? throwRight : throwLeft) && SwapHiding() != SwapKind.NextLeft);
        }
        if (rightForm != null)
            Show(rightForm, !rightHidden && SwapHiding() != SwapKind.NextWeapon && !(_pairHands is { Length: > 0 } ? throwRight && throwLeft : throwRight));
        SheatheIdleHand(p);
        var twin = TwinBlade(p, rightHidden ? leftForm : rightForm, throwLeft);
        var remade = false;
        // Refits happen only when the twin, the grip or either form changes. Otherwise the cached
        // axes stand.
        if (twin || p.Grip != _lastGrip || rightForm != _lastRightInstance || leftForm != _lastLeftInstance)
        {
            remade = true;
            RestorePoles();
            _lastGrip = p.Grip; _lastRightInstance = rightForm; _lastLeftInstance = leftForm;
            var blade = rightHidden ? Left : Right;
            // The right form is taken off the right wrist while the right hand's blade is fitted, then put back.
            var walked = rightHidden && rightForm != null && rightForm != leftForm && rightForm.transform.parent == _retarget.RightAttach
                ? rightForm.transform : null;
            if (walked != null) walked.SetParent(null, false);
            // The finally puts the right form back on the right wrist even if the fit throws.
            try { _bladeRight = BladeAxis(_retarget.RightAttach, blade, out _rangeRight, out _radiusRight); }
            finally { if (walked != null) walked.SetParent(_retarget.RightAttach, false); }
            _leftShield = Left?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
            if (_chooser != null) _chooser.ShieldStyle = _leftShield ? ShieldStyle(Left)
                : Left == null ? 2 : 0;
            // With a twin on the left wrist, the left hand is never treated as a shield, even when
            // a shield is held.
            _leftShield &= _twin == null;
            // The twin is fitted with no item, so it gets no collider line or spear flip, and its
            // span starts at 30%.
            _bladeLeft = _twin != null ? BladeAxis(_retarget.LeftAttach, null, out _rangeLeft, out _radiusLeft)
                : (rightHidden || Left == null) ? Vector3.zero : (_leftShield ? ShieldFace(_retarget.LeftAttach) : BladeAxis(_retarget.LeftAttach, Left, out _rangeLeft, out _radiusLeft));
            _skinnedBlades = false;
            _pairSplit = null;
            _offsetRight = _offsetLeft = Vector3.zero;
            // A pair whose right wrist yields no axis needs its blades split from its skinned
            // meshes. The cache is tried first, then the mesh names. Failing both, a motion split
            // starts and runs in SplitPair.
            if (Hands.IsPair(Right) && Right.m_shared.m_skillType != Skills.SkillType.Unarmed && _bladeRight == Vector3.zero)
            {
                // The cache is keyed by the drop prefab's name, or by the item's name when there
                // is no prefab.
                _pairKey = Right.m_dropPrefab != null ? Right.m_dropPrefab.name : Right.m_shared.m_name;
                _pairSplit = null;
                if (SkinnedCache.TryGetValue(_pairKey, out var cached) || NamedPair(rightForm, out cached))
                {
                    SkinnedCache[_pairKey] = cached;
                    UsePair(cached);
                }
                else _pairSplit = new PairSplit { Instance = rightForm };
            }
            _rightBlade.Clear();
            _leftBlade.Clear();
            // Only renderers named for exactly one hand are kept.
            _pairHands = Hands.IsPair(Right) && rightForm != null
                ? rightForm.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => HandOf(s) != 0).ToArray() : null;
        }
        // A thrown weapon hides its hand's form of a skinned pair.
        if (_pairHands != null && Shown(rightForm))
            foreach (var r in _pairHands) r.enabled = !(HandOf(r) == 1 ? throwRight : throwLeft);
        // Poles slide only right after a refit, and never for blades from a skinned split.
        if (remade && !_skinnedBlades)
        {
            _rangeRight = SlidePole(rightHidden ? leftForm : rightForm, rightHidden ? Left : Right, _retarget.RightAttach, _bladeRight, _rangeRight);
            if (!_leftShield && _bladeLeft != Vector3.zero) _rangeLeft = SlidePole(leftForm, Left, _retarget.LeftAttach, _bladeLeft, _rangeLeft);
        }
        _rightBlade.Item = rightHidden ? Left : Right;
        _rightBlade.Instance = rightHidden ? leftForm : rightForm;
        var leftWeapon = Hands.IsLeftWeapon(Left) || (Left != null && Left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch);
        _leftBlade.Item = leftWeapon ? Left : null;
        // While the right hand is hidden, the left form sits on the right wrist, so it is not the
        // left blade's instance.
        _leftBlade.Instance = leftWeapon && !rightHidden ? leftForm : null;
    }

    /// <summary>
    /// Builds (or tears down) the second knife for a twin: a copy of the held knife on the left wrist, without its
    /// colliders and trails. Returns true when the knife changed, so the blades are refitted.
    /// </summary>
    bool TwinBlade(Sim.Player p, GameObject knife, bool thrownLeft)
    {
        var want = p.Grip != Grip.OneHand
            && knife != null && _retarget.LeftAttach != null
            && !Hands.IsPair(Right) && ErData.Weapons[p.Moveset().Weapon].Category == 53;
        var changed = false;
        // A changed source knife drops the copy, and a new one is built in the same call.
        if (_twin != null && (!want || _twinOf != knife)) { DropTwin(); changed = true; }
        if (want && _twin == null)
        {
            _twinOf = knife;
            _twin = Instantiate(knife, _retarget.LeftAttach, false);
            foreach (var c in _twin.GetComponentsInChildren<Collider>(true)) Destroy(c);
            foreach (var tr in _twin.GetComponentsInChildren<MeleeWeaponTrail>(true)) Destroy(tr);
            changed = true;
        }
        // A thrown knife leaves its wrist too, the same rule the main hand lives by.
        if (_twin != null)
        {
            // Which swap kind hides the twin depends on the grip.
            var shown = !thrownLeft && SwapHiding() != (p.Grip == Grip.TwoHandLeft ? SwapKind.NextLeft : SwapKind.NextWeapon);
            foreach (var r in _twin.GetComponentsInChildren<Renderer>(true)) r.enabled = shown;
        }
        return changed;
    }

    void DropTwin()
    {
        // Destroy only takes effect at the end of the frame, so the copy is unparented first;
        // otherwise the refit in this same frame would still find its meshes under the left wrist.
        if (_twin != null) { _twin.transform.SetParent(null, false); Destroy(_twin); }
        _twin = null; _twinOf = null;
    }

    /// <summary>A cached split, applied: nothing refits, and nothing slides.</summary>
    void UsePair(SkinnedPair pair)
    {
        _bladeRight = pair.AxisRight; _offsetRight = pair.OffsetRight; _offsetLeft = pair.OffsetLeft;
        _rangeRight = pair.RangeRight; _radiusRight = pair.RadiusRight;
        _bladeLeft = pair.AxisLeft; _rangeLeft = pair.RangeLeft; _radiusLeft = pair.RadiusLeft;
        // Both axes are needed to count as skinned blades. With either one zero, the poles still
        // slide after a refit.
        _skinnedBlades = _bladeRight != Vector3.zero && _bladeLeft != Vector3.zero;
        _rightBlade.Clear();
        _leftBlade.Clear();
    }

    /// <summary>A skinned pair's two blades split by their meshes' names instead of by motion: the two forms carry
    /// <c>right</c>/<c>left</c> in their names.</summary>
    bool NamedPair(GameObject instance, out SkinnedPair pair)
    {
        pair = new SkinnedPair();
        var skinned = instance != null ? instance.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new SkinnedMeshRenderer[0];
        var right = skinned.FirstOrDefault(s => HandOf(s) == 1);
        var left = skinned.FirstOrDefault(s => HandOf(s) == 2);
        if (right == null || left == null) return false;
        var ra = _retarget.RightAttach; var la = _retarget.LeftAttach;
        pair.AxisRight = FitBlade(BakeSkinned(right.gameObject).Select(w => ra.InverseTransformPoint(w)).ToList(), out pair.OffsetRight, out pair.RangeRight, out pair.RadiusRight);
        pair.AxisLeft = FitBlade(BakeSkinned(left.gameObject).Select(w => la.InverseTransformPoint(w)).ToList(), out pair.OffsetLeft, out pair.RangeLeft, out pair.RadiusLeft);
        Plugin.Trace($"blade: {_pairKey} split by mesh names ({right.name}, {left.name}): right reach {pair.RangeRight.y:0.00} m, radius {pair.RadiusRight:0.000} m; " +
            $"left reach {pair.RangeLeft.y:0.00} m, radius {pair.RadiusLeft:0.000} m");
        return pair.AxisRight != Vector3.zero && pair.AxisLeft != Vector3.zero;
    }

    /// <summary>Which hand a skinned pair's renderer stands for, read off its name: <c>right</c>/<c>left</c>.</summary>
    internal static int HandOf(Renderer r)
    {
        var name = r.name.ToLowerInvariant();
        var right = name.Contains("right");
        var left = name.Contains("left");
        // A name containing both "right" and "left", or neither, gives 0.
        return right == left ? 0 : (right ? 1 : 2);
    }

    /// <summary>Split a skinned pair's two blades by their motion: each vertex's drift is tracked against both
    /// wrists, and once nearly all of them have drifted apart, those that stayed with a wrist are fitted as its
    /// blade and the split is cached.</summary>
    void SplitPair()
    {
        var ps = _pairSplit;
        // Samples are spaced 0.1 s apart.
        if (ps == null || Time.time < ps.Next) return;
        ps.Next = Time.time + 0.1f;
        // If the form is gone, the split is abandoned rather than retried.
        if (ps.Instance == null) { _pairSplit = null; return; }
        var ra = _retarget.RightAttach; var la = _retarget.LeftAttach;
        var now = BakeSkinned(ps.Instance);
        // On the first sample, or when the baked vertex count changes, the rest positions are
        // taken again and all drift starts over.
        if (ps.R0 == null || ps.R0.Length != now.Count)
        {
            ps.R0 = now.Select(w => ra.InverseTransformPoint(w)).ToArray();
            ps.L0 = now.Select(w => la.InverseTransformPoint(w)).ToArray();
            ps.DriftR = new float[now.Count]; ps.DriftL = new float[now.Count];
            return;
        }
        var moved = 0;
        for (var i = 0; i < now.Count; i++)
        {
            // Drift is the largest distance each vertex has ever moved from its rest position in
            // that wrist's space, so it never shrinks.
            ps.DriftR[i] = Mathf.Max(ps.DriftR[i], (ra.InverseTransformPoint(now[i]) - ps.R0[i]).magnitude);
            ps.DriftL[i] = Mathf.Max(ps.DriftL[i], (la.InverseTransformPoint(now[i]) - ps.L0[i]).magnitude);
            if (Mathf.Abs(ps.DriftR[i] - ps.DriftL[i]) > 0.05f) moved++;
        }
        // The split waits until at least 90% of the vertices have told the wrists apart; with 1000
        // vertices that is 900.
        if (moved < now.Count * 0.9f) return;
        var toR = new List<Vector3>(); var toL = new List<Vector3>();
        for (var i = 0; i < now.Count; i++)
        {
            // A vertex whose drift stayed smaller against the right wrist moved with it, so its
            // rest position in that wrist's space goes to the right blade. Vertices within
            // 0.05 of even go to neither hand.
            if (ps.DriftL[i] - ps.DriftR[i] > 0.05f) toR.Add(ps.R0[i]);
            else if (ps.DriftR[i] - ps.DriftL[i] > 0.05f) toL.Add(ps.L0[i]);
        }
        var s = new SkinnedPair();
        s.AxisRight = FitBlade(toR, out s.OffsetRight, out s.RangeRight, out s.RadiusRight);
        s.AxisLeft = FitBlade(toL, out s.OffsetLeft, out s.RangeLeft, out s.RadiusLeft);
        Plugin.Trace($"blade: {_pairKey} split by motion: right {toR.Count} vertices, reach {s.RangeRight.y:0.00} m, radius {s.RadiusRight:0.000} m; " +
            $"left {toL.Count}, reach {s.RangeLeft.y:0.00} m, radius {s.RadiusLeft:0.000} m");
        SkinnedCache[_pairKey] = s;
        _pairSplit = null;
        UsePair(s);
    }
}
