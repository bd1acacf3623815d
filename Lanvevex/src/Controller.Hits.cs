using System.Collections.Generic;
using System.Linq;
using Lanvevex.Anim;
using Lanvevex.Sim;
using UnityEngine;

namespace Lanvevex;

public partial class Controller : MonoBehaviour
{
    /// <summary>The last hit taken as the sim judged it, and the health it cost.</summary>
    HitResult? _hitResult;
    float _hitLost;

    /// <summary>
    /// The sim judges a dodgeable hit before the game does. Dodged and jumped hits (and a hit the raptor's
    /// crouch evades) end here: false skips the game's handler. A blocked hit ends here too, in the
    /// game's block (stamina, block meter, parry); a broken guard goes on to the game's handler
    /// (Blocking answers the sim's judgement meanwhile), as any other hit goes to its damage.
    /// Health and stamina are the game's: the sim only reacts.
    /// </summary>
    internal bool Incoming(HitData hit)
    {
        _judging = _deflecting = _fell = false;
        _meterBefore = -1f;
        _hitResult = null;
        if (Sim == null || !hit.m_dodgeable) return true;
        // A Stamp brace lets through only its share of the damage.
        if (_fx != null && _fx.DamageTaken < 1f) hit.m_damage.Modify(_fx.DamageTaken);
        // The blow comes from behind its point, back along its direction.
        _hitFrom = Space.ToSim(hit.m_point - hit.m_dir);
        bool invincible = Sim.Invincible(), under = PassesUnder(hit.m_point);
        HitResult result;
        if (!invincible && under) result = HitResult.Jumped;
        else if (!invincible && RaptorPart() == 1 && Sim.Act.F >= RaptorFrom && Sim.Act.F < RaptorTo && Lift())
            result = HitResult.Dodged;
        else result = Sim.ReceiveHit(new Sim.Incoming { Damage = 0f, Stamina = 0f, From = _hitFrom, Low = Below(hit.m_point), Level = HurtLevel.Small }, _level);
        _hitResult = result;
        _deflecting = result is HitResult.Blocked or HitResult.GuardBroken;
        // The sim has judged the guard, as it judges the i-frames; the game's block settles its cost.
        if (_deflecting) hit.m_blockable = true;
        _judging = result is not (HitResult.Dodged or HitResult.Jumped);
        if (result == HitResult.Blocked && _vp.BlockAttack(hit, hit.GetAttacker())) return false;
        return _judging;
    }

    /// <summary>
    /// After the game's handler (0 when it was skipped). A guarded blow that alone filled at least
    /// GuardBlowPercent of Valheim's block meter throws the player back; one that filled it breaks
    /// the guard. An unguarded blow taking KnockdownPercent of the maximum health knocks down.
    /// </summary>
    internal void Damaged(float healthLost)
    {
        _hitLost = healthLost;
        if (_judging && Sim != null && !_vp.IsDead())
        {
            if (_meterBefore >= 0f)
            {
                float after = _vp.GetStaggerPercentage();
                // The game empties the meter when a blow fills it.
                bool full = after >= 1f || after < _meterBefore;
                if (full && Sim.Act.Id != ActionId.GuardBreak) Sim.React(ActionId.GuardBreak);
                else if (!full && (after - _meterBefore) * 100f >= Settings.GuardBlowPercent.Value) Sim.React(ActionId.GuardBlow);
            }
            else if (!_deflecting && healthLost > 0f && healthLost >= _vp.GetMaxHealth() * Settings.KnockdownPercent.Value / 100f)
            {
                Sim.Knockdown(_hitFrom);
                _fell = true;
            }
        }
        if (_hitResult.HasValue) Log.Add($"hit: {_hitResult} {healthLost:0.0}{(_fell ? " knocked down" : "")}");
        _judging = _deflecting = false;
        _meterBefore = -1f;
    }

    /// <summary>Valheim's block meter before the game resolves a guarded blow; Damaged judges the rest.</summary>
    internal void BlockStarting(float staggerPercentBefore) => _meterBefore = staggerPercentBefore;

    /// <summary>
    /// Inside a hit, the sim's judgement of it; otherwise whether the sim's guard is up, kept in
    /// BlockingNow.
    /// </summary>
    internal bool Blocking => _judging ? _deflecting : (BlockingNow = Sim != null && (Sim.GuardUp() || Sim.AttackGuard()));

    /// <summary>
    /// What blocks: the weapon held in both hands, or the right weapon when it guards for the
    /// hands, else a left shield. Null keeps the game's choice.
    /// </summary>
    internal ItemDrop.ItemData Blocker =>
        Sim == null ? null
        : Sim.Grip == Grip.TwoHandRight || Chooser.GuardsTwoHanded(Sim) ? Right
        : Sim.Grip == Grip.TwoHandLeft ? Left
        : Left != null && Left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield ? Left : null;

    internal Retarget Retargeter => _retarget;

    /// <summary>One line: why the takeover is on or off, then the sim's state.</summary>
    public string Status()
    {
        string why = Active ? "on" : $"off ({Why})";
        if (Sim == null) return $"{why} | no sim";
        string act = Sim.State == StateKind.Act ? $" {Sim.Act.Id} f{Sim.Act.F:0.0}" : Sim.State == StateKind.Air ? $" f{Sim.Air.F:0.0}" : "";
        string air = Sim.AirAttackState is AirAttack a ? $" air attack {a.Def.Source} f{a.F:0.0}" : "";
        string swap = Sim.SwapState is Swap s ? $" swap {s.Kind} f{s.F:0.0}" : "";
        return $"{why} | {Sim.State}{act}{air}{swap} | grip {Sim.Grip} {WeaponName(Sim.Weapon)}/{WeaponName(Sim.Left)} skill {Sim.Skill}" +
               $" | sim pos {Sim.Pos.X:0.00},{Sim.Pos.Y:0.00},{Sim.Pos.Z:0.00} stamina {Sim.Stamina:0}/{ErData.MAX_STAMINA:0}" +
               $" | lock {(LockTarget != null ? LockTarget.name : "none")} | taken {(_hitResult?.ToString() ?? "none")} {_hitLost:0.0}{(_fell ? " knocked down" : "")}" +
               $" | dealt {_combat.LastHit}";
    }

    static string WeaponName(int i) => ErData.Weapons != null && i >= 0 && i < ErData.Weapons.Length ? ErData.Weapons[i].Name : i.ToString();

    /// <summary>
    /// The right item's cross-sections along its fitted blade axis: the widest reach of its meshes
    /// off the axis in ten slices up to the fitted tip, to place PoleTip and the slide.
    /// </summary>
    public string ShaftSections()
    {
        Transform attach = _retarget?.RightAttach;
        if (attach == null || _bladeRight == Vector3.zero || _rangeRight.y <= 0f) return "no fitted blade in the right hand";
        const int Slices = 10;
        float[] widest = new float[Slices];
        float tip = _rangeRight.y;
        foreach (MeshFilter mf in attach.GetComponentsInChildren<MeshFilter>())
        {
            Mesh mesh = mf.sharedMesh;
            if (mesh == null) continue;
            IEnumerable<Vector3> points = mesh.isReadable ? mesh.vertices : Corners(mesh.bounds);
            foreach (Vector3 v in points)
            {
                Vector3 local = attach.InverseTransformPoint(mf.transform.TransformPoint(v)) - _offsetRight;
                float along = Vector3.Dot(local, _bladeRight);
                if (along < 0f || along > tip) continue;
                int i = Mathf.Min((int)(along / tip * Slices), Slices - 1);
                widest[i] = Mathf.Max(widest[i], (local - _bladeRight * along).magnitude);
            }
        }
        string name = Right != null ? MovesetClass(Right) : null;
        string pole = name != null && PoleTip.TryGetValue(name, out float at) ? $" pole tip {at:0.00}" : "";
        return $"{Right?.m_shared.m_name} ({name}) axis {_bladeRight:F2} range {_rangeRight.x:0.00}-{tip:0.00}{pole} | " +
               string.Join(" ", widest.Select((w, i) => $"{(i + 1) * tip / Slices:0.00}:{w * 100f:0}cm"));
    }
}
