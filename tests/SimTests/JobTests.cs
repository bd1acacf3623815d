/*
 * Drives the simulation through each job it has to do. Every test starts from the base class's
 * fresh Player at the origin on flat ground. It feeds scripted Input values tick by tick through
 * Run, Until and Settle, then checks state, action id, stamina, HP, grip and position against the
 * figures the data writer emits. Within a test, each stage calls Settle so the next input starts
 * from Ground. Tests that need other terrain or a fresh body assign L and P directly, and the next
 * Run uses them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanvevex.Sim;
using Xunit;

namespace SimTests
{
    /// <summary>One test per sim job, L1 to L9.</summary>
    public class JobTests : SimTest
    {
        [Fact]
        public void L1_LoadsTheDataAndRefusesAWrongOrTruncatedFile()
        {
            // The base constructor has already loaded the written file, so these checks read the
            // real tables: one swap per SwapKind, a medium front roll, and a light attack in the
            // default moveset.
            Assert.True(ErData.Loaded);
            Assert.Equal(6, ErData.Swaps.Length);
            Assert.NotNull(ActionId.Roll(Load.Medium, Dir.Front).Def());
            Assert.NotNull(P.Moveset().Attack(AttackKind.Light1));
            // A scratch file beside the real data: plain text that does not start with the
            // expected header must be refused with an IOException.
            var bad = DataPath + ".bad";
            File.WriteAllText(bad, "not the action data at all");
            Assert.Throws<IOException>(() => ErData.Load(bad));
            var bytes = File.ReadAllBytes(DataPath);
            // The first half of a valid file passes the header but ends mid-table. ThrowsAny also
            // accepts types derived from IOException, which Throws would reject.
            File.WriteAllBytes(bad, bytes[..(bytes.Length / 2)]);
            Assert.ThrowsAny<IOException>(() => ErData.Load(bad));
        }

        [Fact]
        public void L2_WalksRunsSprintsCrouchesClimbsSlidesAndFalls()
        {
            // Thirty ticks with the stick fully forward settles the speed at the run figure; 0.4
            // on the stick gives the walk figure.
            Run(30, Stick(0, 1));
            Assert.Equal(ErData.RUN_SPEED, P.Speed, 3);
            Run(30, Stick(0, 0.4f));
            Assert.Equal(ErData.WALK_SPEED, P.Speed, 3);
            // One tick with Crouch set is enough: the following stick-only ticks carry no Crouch,
            // yet the player is still crouching.
            Run(1, new Input { Mv = new Vec2(0, 1), Crouch = true });
            Run(30, Stick(0, 1));
            Assert.True(P.Crouching);
            Assert.Equal(ErData.CROUCH_RUN_SPEED, P.Speed, 3);
            // A dodge press held for 40 ticks turns into a sprint, and sprinting ends the crouch.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Press });
            Run(40, new Input { Mv = new Vec2(0, 1), Dodge = Hold });
            Assert.True(P.Sprinting);
            Assert.False(P.Crouching);
            Assert.Equal(ErData.SPRINT_SPEED, P.Speed, 3);
            // Letting go after a sprint-long hold is no dodge.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = new Button { Released = true } });
            Assert.Equal(StateKind.Ground, P.State);
            // The stick only ever pushed forward, so the player has not drifted sideways.
            Assert.Equal(0, P.Pos.X, 3);

            // Two steps up to 0.6, a wall behind them, and a 0.6 drop beyond x 5.
            var level = BlockLevel.Flat();
            // Steps span x -5 to 5 at z 1 to 2 (0.3 high) and z 2 to 4 (0.6 high). The 3 m wall
            // spans x -20 to 20 at z 4 to 5, so past |x| 5 the ground is the flat floor at 0.
            level.Blocks.Add(new BlockLevel.Block { MinX = -5, MaxX = 5, MinZ = 1, MaxZ = 2, Top = 0.3f });
            level.Blocks.Add(new BlockLevel.Block { MinX = -5, MaxX = 5, MinZ = 2, MaxZ = 4, Top = 0.6f });
            level.Blocks.Add(new BlockLevel.Block { MinX = -20, MaxX = 20, MinZ = 4, MaxZ = 5, Top = 3 });
            L = level;
            // A fresh player at the origin, so the climb starts from the bottom of the steps.
            P = new Player(Vec3.Zero);
            // Running forward climbs both steps and stops against the wall, somewhere between z
            // 3.5 and 4.
            Run(120, Stick(0, 1));
            Assert.Equal(0.6f, P.Pos.Y, 3);
            Assert.InRange(P.Pos.Z, 3.5f, 4);
            // A diagonal stick slides the player along the wall in +x until it leaves the upper
            // step past x 5 and goes airborne.
            Until(() => P.State == StateKind.Air, Stick(1, 1));
            Assert.InRange(P.Pos.Z, 3.5f, 4);
            Assert.True(MathF.Abs(P.Pos.X) > 5);
            // It drops the 0.6 m to the floor and lands into the fall landing.
            Until(() => P.State != StateKind.Air, Stick(1, 1));
            Assert.Equal(0, P.Pos.Y);
            Assert.Equal(ActionId.LandFall, P.Act.Id);
        }

        [Fact]
        public void L3_RollsWithIframesBackstepsAndCrouchRolls()
        {
            // Tap is pressed and released in one tick. With the stick forward it rolls at medium
            // load, paying the 12 stamina the writer gives every roll.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Tap });
            Assert.Equal(ActionId.Roll(Load.Medium, Dir.Front), P.Act.Id);
            Assert.Equal(ErData.MAX_STAMINA - 12, P.Stamina);
            var def = P.Act.Id.Def();
            int iframes = 0;
            while (P.State == StateKind.Act)
            {
                // Invincibility must hold exactly while the action frame is in [IframesFrom,
                // IframesTo).
                Assert.Equal(P.Act.F >= def.IframesFrom && P.Act.F < def.IframesTo, P.Invincible());
                if (P.Invincible()) iframes++;
                Run(1);
            }
            // Frames run at 30 per second and ticks at 60, so each frame spans two ticks. A roll
            // with iframes 4 to 16 gives 24 invincible ticks.
            Assert.Equal((int)((def.IframesTo - def.IframesFrom) * 2), iframes);
            Assert.True(P.Pos.Z > 1);

            float stamina = P.Stamina;
            // A tap with no stick gives a backstep rather than a roll, and it costs 8 stamina.
            Run(1, new Input { Dodge = Tap });
            Assert.Equal(ActionId.Backstep, P.Act.Id);
            Assert.Equal(stamina - 8, P.Stamina);
            Settle();
            Assert.True(P.Pos.Z < 2);

            // The crouch set on the first tick lasts into the second, so the tap rolls from a
            // crouch. With no lock-on target the id is still the Front roll despite the sideways
            // stick, and the crouch is kept.
            Run(1, new Input { Crouch = true });
            Run(1, new Input { Mv = new Vec2(-1, 0), Dodge = Tap });
            Assert.Equal(ActionId.CrouchRoll(Load.Medium, Dir.Front), P.Act.Id);
            Assert.True(P.Crouching);
        }

        [Fact]
        public void L4_JumpsLandsTakesFallDamageDiesAndRespawns()
        {
            // A standing jump costs 10 stamina.
            Run(1, new Input { Jump = Press });
            Assert.Equal(ActionId.Jump(JumpKind.Stand), P.Act.Id);
            Assert.Equal(ErData.MAX_STAMINA - 10, P.Stamina);
            float top = 0;
            // The highest point is tracked until the player is grounded and the action is no
            // longer tagged as a jump.
            Until(() => { top = MathF.Max(top, P.Pos.Y); return !P.Airborne() && P.Act.Id.Tag != ActionTag.Jump; });
            Assert.True(top > 0.5f);
            Assert.Equal(0, P.Pos.Y);
            Assert.Equal(ActionId.LandLight, P.Act.Id);
            Settle();

            // Locked on, the stick picks the directional jump; a sprint jumps as a sprint.
            Run(1, new Input { Mv = new Vec2(0, -1), Jump = Press }, new Vec3(0, 0, 10));
            Assert.Equal(ActionId.Jump(JumpKind.RunBack), P.Act.Id);
            Settle();
            // A press held 30 ticks becomes a sprint; a jump pressed while still holding jumps as
            // a sprint.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Press });
            Run(30, new Input { Mv = new Vec2(0, 1), Dodge = Hold });
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Hold, Jump = Press });
            Assert.Equal(ActionId.Jump(JumpKind.Sprint), P.Act.Id);
            Settle();

            // 18 m costs 60% of max HP; 20 m or more kills.
            P.TakeToAir(18);
            Until(() => P.State != StateKind.Air);
            Assert.Equal(ErData.MAX_HP * 0.4f, P.Hp, 1);
            Assert.Equal(ActionId.LandHeavy, P.Act.Id);
            // The load is set to Empty before the fatal fall; the respawn check below then expects
            // Empty.
            P.Load = Load.Empty;
            P.TakeToAir(21);
            Until(() => P.State != StateKind.Air);
            Assert.True(P.IsDead);
            // After the landing tick the player stays dead for 179 ticks and is back on the ground
            // on the 180th, three seconds at 60 per second. It returns with full HP at the origin.
            Run(179);
            Assert.True(P.IsDead);
            Run(1);
            Assert.Equal(StateKind.Ground, P.State);
            Assert.Equal(ErData.MAX_HP, P.Hp);
            Assert.Equal(0, P.Pos.Length());
            Assert.Equal(Load.Empty, P.Load);
        }

        [Fact]
        public void L5_LightChainChargedHeavyFeintAndJumpAttack()
        {
            // A light press starts the first light swing. Stepping until the frame reaches the
            // first hit's From must show an active hit.
            Run(1, new Input { Light = Press });
            Assert.Equal(Atk(AttackKind.Light1), P.Act.Id);
            var hit = P.Act.Id.Def().FirstHit;
            Until(() => P.Act.F >= hit.From);
            Assert.NotNull(P.ActiveHitNow());
            Settle();

            // A heavy press starts the chargeable heavy. Holding past ChargeTo keeps that id, the
            // fully charged swing.
            Run(1, new Input { Heavy = Press });
            Assert.Equal(Atk(AttackKind.Heavy1Charge), P.Act.Id);
            var charge = P.Act.Id.Def();
            Until(() => P.Act.F >= charge.ChargeTo, new Input { Heavy = Hold });
            Assert.Equal(Atk(AttackKind.Heavy1Charge), P.Act.Id);
            Settle();
            // Let go inside the charge window: the uncharged heavy.
            Run(1, new Input { Heavy = Press });
            Until(() => P.Act.F >= charge.ChargeFrom, new Input { Heavy = Hold });
            // A tick with default input releases the button inside the window and switches to the
            // uncharged heavy.
            Run(1);
            Assert.Equal(Atk(AttackKind.Heavy1), P.Act.Id);
            Settle();
            // Dodge inside the charge window: the feint.
            Run(1, new Input { Heavy = Press });
            Until(() => P.Act.F >= charge.ChargeFrom, new Input { Heavy = Hold });
            // Still holding heavy, a dodge press inside the charge window turns the swing into the
            // feint.
            Run(1, new Input { Heavy = Hold, Dodge = Press });
            Assert.Equal(Atk(AttackKind.Feint1), P.Act.Id);
            Settle();

            // A light press in the jump becomes an air attack, which lands into a jump landing.
            Run(1, new Input { Jump = Press });
            // Light is pressed every tick from the jump until the air attack state appears; a
            // light press must give a non-heavy air attack.
            Until(() => P.AirAttackState.HasValue, new Input { Light = Press });
            Assert.False(P.AirAttackState.Value.Heavy);
            Until(() => !P.Airborne() && P.Act.Id.Tag != ActionTag.Jump);
            // Landing clears the air attack state and leaves an attack whose kind is one of the
            // jump landings.
            Assert.Null(P.AirAttackState);
            Assert.True(P.Act.Id.IsAttack && Player.IsJumpLanding(P.Act.Id.Kind));
        }

        [Fact]
        public void L6_IsDodgedJumpedBlockedGuardBrokenHitKnockedDownAndKilled()
        {
            // Each blow comes from 2 m in front of the player.
            Incoming Blow(bool low = false, float damage = 100) =>
                new() { Damage = damage, Stamina = 40, From = P.Pos + new Vec3(0, 0, 2), Low = low, Level = HurtLevel.Middle };
            // Unguarded, a 100-damage blow from the front hits. It plays the middle front hurt and
            // takes exactly 100 HP.
            Assert.Equal(HitResult.Hit, P.ReceiveHit(Blow(), L));
            Assert.Equal(ActionId.Hurt(HurtLevel.Middle, Dir.Front), P.Act.Id);
            Assert.Equal(ErData.MAX_HP - 100, P.Hp);
            Settle();

            // A roll is started, and the blow arrives only once its iframes are on.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Tap });
            Until(() => P.Invincible());
            Assert.Equal(HitResult.Dodged, P.ReceiveHit(Blow(), L));
            Settle();

            // A low blow arriving while the player is above 0.5 m counts as jumped.
            Run(1, new Input { Jump = Press });
            Until(() => P.Pos.Y > 0.5f);
            Assert.Equal(HitResult.Jumped, P.ReceiveHit(Blow(low: true), L));
            Settle();

            // With the guard up, a blow of 40 stamina costs 40 × 0.55 = 22 stamina and plays the
            // guard hit.
            Run(1, new Input { Guard = Press });
            float stamina = P.Stamina;
            Assert.Equal(HitResult.Blocked, P.ReceiveHit(Blow(), L));
            Assert.Equal(ActionId.GuardHit, P.Act.Id);
            Assert.Equal(stamina - 40 * 0.55f, P.Stamina, 3);
            Settle();
            // With 10 stamina, less than the 22 that blocking this blow cost above, the same blow
            // breaks the guard.
            P.Stamina = 10;
            Run(1, new Input { Guard = Press });
            Assert.Equal(HitResult.GuardBroken, P.ReceiveHit(Blow(), L));
            Assert.Equal(ActionId.GuardBreak, P.Act.Id);
            Settle();

            // A knockdown sourced 3 m behind the player plays the back knockdown.
            P.Knockdown(P.Pos + new Vec3(0, 0, -3));
            Assert.Equal(ActionId.Hurt(HurtLevel.Knockdown, Dir.Back), P.Act.Id);
            Settle();
            // Damage equal to max HP kills. Any hit after death is ignored.
            Assert.Equal(HitResult.Killed, P.ReceiveHit(Blow(damage: ErData.MAX_HP), L));
            Assert.True(P.IsDead);
            Assert.Equal(HitResult.Ignored, P.ReceiveHit(Blow(), L));
        }

        [Fact]
        public void L7_ChangesGripAndWeapon()
        {
            // The starting right weapon and left hand are kept to check the swaps below against
            // them.
            int weapon = P.Weapon, left = P.Left;
            Run(1, new Input { TwoHandRight = true });
            Assert.Equal(SwapKind.ToTwoHandRight, P.SwapState.Value.Kind);
            var sd = ErData.Swap(SwapKind.ToTwoHandRight);
            // The grip changes at the swap's Apply frame; the swap lasts until Total.
            int ticks = 1;
            // The counter starts at 1 for the tick that began the swap and grows once per tick
            // until SwapState clears.
            while (P.SwapState is Swap s)
            {
                Assert.Equal(s.F >= sd.Apply ? Grip.TwoHandRight : Grip.OneHand, P.Grip);
                Run(1);
                ticks++;
            }
            // Total frames at two ticks each, plus the starting tick.
            Assert.Equal((int)(sd.Total * 2) + 1, ticks);
            // Two-handing the right weapon switches to that weapon's two-handed moveset.
            Assert.Equal(new Moveset(weapon, true), P.Moveset());

            (Input Input, SwapKind Kind)[] steps =
            [
                (new Input { TwoHandRight = true }, SwapKind.ToOneHandFromRight),
                (new Input { TwoHandLeft = true }, SwapKind.ToTwoHandLeft),
                (new Input { TwoHandLeft = true }, SwapKind.ToOneHandFromLeft),
                (new Input { NextWeapon = true }, SwapKind.NextWeapon),
                (new Input { NextLeft = true }, SwapKind.NextLeft),
            ];
            // The grip each step leaves once its swap has finished.
            var grips = new[] { Grip.OneHand, Grip.TwoHandLeft, Grip.OneHand, Grip.OneHand, Grip.OneHand };
            for (int i = 0; i < steps.Length; i++)
            {
                Run(1, steps[i].Input);
                Assert.Equal(steps[i].Kind, P.SwapState.Value.Kind);
                Until(() => P.SwapState == null);
                Assert.Equal(grips[i], P.Grip);
                // Two-handing the left hand uses the left weapon's two-handed moveset.
                if (i == 1) Assert.Equal(new Moveset(left, true), P.Moveset());
            }
            // The right weapon advanced once, wrapping modulo the shield's index; the left hand
            // advanced by NextLeftHand.
            Assert.Equal((weapon + 1) % ErData.SHIELD, P.Weapon);
            Assert.Equal(Player.NextLeftHand(left), P.Left);
        }

        [Fact]
        public void L8_SkillsStanceChainsAndWeakForms()
        {
            int w = P.Weapon;
            // Sk builds a skill action id for the current weapon and a given skill index.
            ActionId Sk(int skill, AttackKind k) => ActionId.SkillAction(w, skill, k);
            P.Skill = ErData.DefaultSkills[w];
            Run(1, new Input { Skill = Press });
            Assert.Equal(Sk(P.Skill, AttackKind.Skill1), P.Act.Id);
            Assert.NotNull(ErData.Action(Sk(P.Skill, AttackKind.SkillLight)));
            // Pressing light during the first skill swing chains into the skill's light follow-up.
            Until(() => P.Act.Id.Kind != AttackKind.Skill1, new Input { Light = Press });
            Assert.Equal(Sk(P.Skill, AttackKind.SkillLight), P.Act.Id);
            Settle();

            // A SkillPaid that always refuses forces the weak form. It is reset to null so later
            // presses pay normally.
            P.SkillPaid = _ => false;
            Run(1, new Input { Skill = Press });
            Assert.Equal(Sk(P.Skill, AttackKind.Skill1Weak), P.Act.Id);
            P.SkillPaid = null;
            Settle();

            // A three-part skill chains on repeated presses and starts over after the third.
            P.Skill = Enumerable.Range(0, ErData.Skills.Length).First(i => ErData.Action(Sk(i, AttackKind.Skill3)) != null);
            var seen = new List<AttackKind>();
            float last = -1;
            while (seen.Count < 4)
            {
                Run(1, new Input { Skill = Press });
                // A new action shows as a frame lower than the previous tick's. The very first
                // press is recorded through last < 0.
                if (P.State == StateKind.Act && P.Act.F < last || last < 0) seen.Add(P.Act.Id.Kind);
                last = P.Act.F;
            }
            // Three presses chain Skill1, Skill2 and Skill3; the fourth starts over at Skill1.
            Assert.Equal([AttackKind.Skill1, AttackKind.Skill2, AttackKind.Skill3, AttackKind.Skill1], seen);
            Settle();

            // A stance skill: held past the stance it loops, let go it ends.
            P.Skill = Array.FindIndex(ErData.Skills, s => s.Stance);
            Run(1, new Input { Skill = Press });
            Assert.Equal(Sk(P.Skill, AttackKind.SkillStance), P.Act.Id);
            Assert.True(Player.InStance(P.Act.Id));
            Until(() => P.Act.Id.Kind == AttackKind.SkillLoop, new Input { Skill = Hold });
            // A tick with no input releases the held skill, ending the stance.
            Run(1);
            Assert.Equal(Sk(P.Skill, AttackKind.SkillStanceEnd), P.Act.Id);
        }

        [Fact]
        public void L9_TheDummyStrikesIsBlockedStaggersDiesAndRespawns()
        {
            // A dummy 3 m in front of the player, set to attack.
            var d = new Dummy(new Vec3(0, 0, 3)) { Aggressive = true };
            HitResult? result = null;
            var order = new List<DState> { d.State };
            while (result == null)
            {
                // The player holds guard and locks on to the dummy every tick.
                P.Step(new Input { Guard = Hold }, L, d.Pos, false);
                // A blow from the dummy is applied to the player at once, and the dummy is told it
                // connected.
                if (d.Step(P.Pos, P.IsDead) is Incoming blow) { result = P.ReceiveHit(blow, L); d.Connected = true; }
                // A state is recorded only when it changes, so the list holds transitions, not
                // ticks.
                if (order[^1] != d.State) order.Add(d.State);
            }
            // The dummy must wind up before it strikes, and the held guard blocks the blow.
            Assert.Equal([DState.Idle, DState.Windup, DState.Strike], order);
            Assert.Equal(HitResult.Blocked, result);
            Settle();

            // The player's swings land on it until its poise breaks.
            for (int i = 0; i < 2000 && d.State != DState.Stagger; i++)
            {
                P.Step(new Input { Light = Press }, L, d.Pos, false);
                d.Step(P.Pos, P.IsDead);
                if (P.ActiveHitNow() is ActiveHit h) { d.TakeHit(h.Attack * h.Mv, h.GuardDamage); P.MarkHit(); }
            }
            Assert.Equal(DState.Stagger, d.State);
            Assert.True(d.Hp < Dummy.MAX_HP);
            // A stagger must end within 600 ticks back in Idle.
            for (int i = 0; i < 600 && d.State == DState.Stagger; i++) d.Step(P.Pos, P.IsDead);
            Assert.Equal(DState.Idle, d.State);

            // A blow of the dummy's full HP defeats it, and TakeHit reports that with the returned
            // text.
            Assert.Equal(" - defeated", d.TakeHit(Dummy.MAX_HP, 0));
            Assert.False(d.Alive);
            // Within 600 ticks it comes back hostile with full HP.
            for (int i = 0; i < 600 && !d.Alive; i++) d.Step(P.Pos, P.IsDead);
            Assert.True(d.Hostile);
            Assert.Equal(Dummy.MAX_HP, d.Hp);
        }
    }
}
