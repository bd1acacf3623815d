/*
 * Turns the player sim state that remote copies need into a compact byte record and back, and
 * steps a received state forward between records. Write and Read must list the same fields in the
 * same order and widths. Read parses everything into locals and checks enum ranges and data
 * indices against ErData. Only then does it assign the player, so any failure leaves the player
 * untouched. Advance only moves frame counters and never changes the state kind or the action.
 */
using System;
using System.IO;
using Lanvevex.Sim;

namespace Lanvevex;

/// <summary>
/// The sim state another player needs to show this one, as the bytes kept in the player's ZDO:
/// a version byte, then the state. Position and yaw are not carried: they follow the networked
/// transform.
/// </summary>
public static class PoseState
{
    /// <summary>
    /// Read refuses any record whose first byte differs from this, so a change to the field layout
    /// needs a new value.
    /// </summary>
    const byte Version = 1;

    public static byte[] Write(Sim.Player p)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(Version);
        w.Write((byte)p.State);
        // Read takes the tag, A, B and C back with one ReadByte each, and C# evaluates constructor
        // arguments left to right, so these four writes must stay single bytes in this order.
        w.Write((byte)p.Act.Id.Tag); w.Write(p.Act.Id.A); w.Write(p.Act.Id.B); w.Write(p.Act.Id.C);
        w.Write(p.Act.F);
        w.Write(p.Air.F); w.Write(p.Air.Jumped); w.Write(p.Air.Thrown);
        w.Write(p.DeadT);
        // Read takes Weapon, Left and Skill back as Int32 and Grip as one byte.
        w.Write(p.Weapon); w.Write(p.Left); w.Write((byte)p.Grip); w.Write(p.Skill);
        w.Write(p.Speed);
        w.Write(p.MoveDir.X); w.Write(p.MoveDir.Y); w.Write(p.MoveDir.Z);
        w.Write(p.Sprinting); w.Write(p.Crouching); w.Write(p.Guarding); w.Write(p.ActFalling);
        w.Write(p.EmptyHandGuards); w.Write(p.PairedOnLight);
        w.Write(p.AimPitch);
        w.Write(p.StanceWalk.X); w.Write(p.StanceWalk.Y); w.Write(p.StanceWalk.Z);
        // A presence flag comes before each optional block. With neither block the record is 73
        // bytes; an air attack adds 10 and a swap adds 15, so a record is at most 98 bytes.
        w.Write(p.AirAttackState.HasValue);
        if (p.AirAttackState is AirAttack a)
        {
            // Def is not sent; Read rebuilds it from the moveset, Heavy and Paired.
            w.Write(a.Moveset.Weapon); w.Write(a.Moveset.TwoHand); w.Write(a.Heavy); w.Write(a.Paired);
            w.Write(a.F); w.Write(a.HitDone); w.Write(a.Resumed);
        }
        w.Write(p.SwapState.HasValue);
        if (p.SwapState is Swap s)
        {
            w.Write((byte)s.Kind); w.Write(s.F); w.Write((byte)s.Grip); w.Write(s.Weapon); w.Write(s.Left); w.Write(s.Applied);
        }
        w.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// False, with the player untouched, for another version, a short or long record, or an
    /// action or weapon this data does not have.
    /// </summary>
    public static bool Read(byte[] data, Sim.Player p)
    {
        // ErData must be loaded, because the checks below look actions, weapons and skills up in
        // it.
        if (data == null || data.Length < 2 || data[0] != Version || !ErData.Loaded) return false;
        try
        {
            using var r = new BinaryReader(new MemoryStream(data));
            r.ReadByte();
            var state = (StateKind)r.ReadByte();
            // Object-initializer and argument order follow Write's order exactly: tag, A, B, C,
            // then the frame.
            var act = new Act { Id = new ActionId((ActionTag)r.ReadByte(), r.ReadByte(), r.ReadByte(), r.ReadByte()), F = r.ReadSingle() };
            var air = new Air { F = r.ReadSingle(), Jumped = r.ReadBoolean(), Thrown = r.ReadBoolean() };
            float deadT = r.ReadSingle();
            int weapon = r.ReadInt32(), left = r.ReadInt32();
            var grip = (Grip)r.ReadByte();
            int skill = r.ReadInt32();
            float speed = r.ReadSingle();
            var moveDir = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            bool sprinting = r.ReadBoolean(), crouching = r.ReadBoolean(), guarding = r.ReadBoolean(), falling = r.ReadBoolean();
            bool emptyHandGuards = r.ReadBoolean(), pairedOnLight = r.ReadBoolean();
            float aimPitch = r.ReadSingle();
            var stanceWalk = new Vec3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            AirAttack? airAttack = null;
            if (r.ReadBoolean())
            {
                var m = new Moveset(r.ReadByte(), r.ReadBoolean());
                bool heavy = r.ReadBoolean(), paired = r.ReadBoolean();
                // A paired air attack ignores Heavy. A moveset with no such attack makes the whole
                // record fail.
                AirAttackDef def = paired ? m.AirPaired() : m.Air(heavy);
                if (def == null) return false;
                airAttack = new AirAttack { Moveset = m, Heavy = heavy, Paired = paired, Def = def, F = r.ReadSingle(), HitDone = r.ReadBoolean(), Resumed = r.ReadBoolean() };
            }
            Swap? swap = null;
            if (r.ReadBoolean())
                swap = new Swap { Kind = (SwapKind)r.ReadByte(), F = r.ReadSingle(), Grip = (Grip)r.ReadByte(), Weapon = r.ReadInt32(), Left = r.ReadInt32(), Applied = r.ReadBoolean() };

            int weapons = ErData.Weapons.Length;
            // Casting a byte to an enum does no range check, hence the comparisons with each
            // enum's last member. A short record throws EndOfStreamException while reading. A long
            // one leaves the position before the end and fails here. The action is looked up only
            // when the state is Act.
            if (r.BaseStream.Position != data.Length || state > StateKind.Dead || grip > Grip.TwoHandLeft
                || (state == StateKind.Act && ErData.Action(act.Id) == null)
                || weapon < 0 || weapon >= weapons || left < 0 || left >= weapons || skill >= ErData.Skills.Length
                || swap is Swap s && (s.Kind > SwapKind.NextLeft || s.Weapon < 0 || s.Weapon >= weapons || s.Left < 0 || s.Left >= weapons))
                return false;

            // These assignments run only after every check has passed, so the player is either
            // fully updated or unchanged.
            p.State = state;
            p.Act = act;
            p.Air = air;
            p.DeadT = deadT;
            p.Weapon = weapon;
            p.Left = left;
            p.Grip = grip;
            p.Skill = skill;
            p.Speed = speed;
            p.MoveDir = moveDir;
            p.Sprinting = sprinting;
            p.Crouching = crouching;
            p.Guarding = guarding;
            p.ActFalling = falling;
            p.EmptyHandGuards = emptyHandGuards;
            p.PairedOnLight = pairedOnLight;
            p.AimPitch = aimPitch;
            p.StanceWalk = stanceWalk;
            p.AirAttackState = airAttack;
            p.SwapState = swap;
            return true;
        }
        catch (EndOfStreamException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the frames on between packets, at 30 a second as the sim does: the action's at its
    /// speed up to its end, the air attack's, the air's and the death's.
    /// </summary>
    public static void Advance(Sim.Player p, float dt)
    {
        // At 30 frames a second, a dt of 0.1 s gives 3 frames.
        float frames = 30f * dt;
        if (p.State == StateKind.Act && ErData.Action(p.Act.Id) is { } def)
            p.Act.F = Math.Min(p.Act.F + frames * def.SpeedAt(p.Act.F), def.Total);
        if (p.AirAttackState is AirAttack a)
        {
            // AirAttackState is a nullable struct, so a is a copy and the next line stores the
            // advanced frame. This frame has no cap.
            a.F += frames * a.Def.SpeedAt(a.F);
            p.AirAttackState = a;
        }
        // Air.F and DeadT both count frames, not seconds.
        if (p.State == StateKind.Air) p.Air.F += frames;
        if (p.State == StateKind.Dead) p.DeadT += frames;
    }
}
