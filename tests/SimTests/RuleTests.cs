/*
 * Checks the timing and choice rules the job tests stand on, with the same harness: each test
 * feeds scripted inputs to a fresh Player and asserts on the action id, buffer or stamina the sim
 * leaves. The rules covered are the light chain's cancel windows, which attack a situation
 * selects, the guard counter's tick limit, stamina gating and sprint drain, landing speed with
 * better jumping, and requests buffered through a swap. Tests that need a clean start for each
 * case make their own Player.
 */
using System.Collections.Generic;
using Lanvevex.Sim;
using Xunit;

namespace SimTests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests : SimTest
    {
        [Fact]
        public void ALightChainTakesEachPressAtItsCancelWindowAndStartsOverAfterTheLastSwing()
        {
            // At frame 0 of the first light swing InputFrom is more than half a frame away. The
            // press on the next tick is therefore neither taken nor buffered.
            Run(1, new Input { Light = Press });
            // Before InputFrom a press is not taken.
            Assert.True(P.Act.Id.Def().InputFrom > P.Act.F + 0.5f);
            Run(1, new Input { Light = Press });
            Assert.Null(P.Buffer);

            var seen = new List<AttackKind> { P.Act.Id.Kind };
            // Light is pressed every tick. A new swing shows as the frame dropping below the
            // previous tick's.
            while (seen.Count < 6)
            {
                var before = P.Act;
                Run(1, new Input { Light = Press });
                if (P.Act.F >= before.F) continue;
                float window = before.Id.Def().CancelLight;
                // The switch happens on the tick the frame crosses CancelLight. The previous frame
                // was below the window, and half a frame later (one tick) it was at or past it.
                Assert.True(before.F < window && before.F + 0.5f >= window);
                seen.Add(P.Act.Id.Kind);
            }
            int last = 0;
            while (P.Moveset().Has(AttackKind.Light1 + last + 1)) last++;
            var expected = new List<AttackKind>();
            // Six swings cycle through the chain. A chain of four expects Light1 to Light4, then
            // Light1 and Light2.
            for (int i = 0; i < 6; i++) expected.Add(AttackKind.Light1 + i % (last + 1));
            Assert.Equal(expected, seen);
        }

        [Fact]
        public void AttacksFollowFromSprintRollBackstepCrouchAndTheLeftHand()
        {
            // A sprint held for 30 ticks followed by a light press gives the running light attack.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Press });
            Run(30, new Input { Mv = new Vec2(0, 1), Dodge = Hold });
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Hold, Light = Press });
            Assert.Equal(Atk(AttackKind.RunLight), P.Act.Id);
            Settle();

            // Light is pressed each tick through a roll until an attack starts, which must be the
            // roll attack; a backstep gives the backstep attack.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Tap });
            Until(() => P.Act.Id.IsAttack, new Input { Light = Press });
            Assert.Equal(Atk(AttackKind.RollAttack), P.Act.Id);
            Settle();
            Run(1, new Input { Dodge = Tap });
            Until(() => P.Act.Id.IsAttack, new Input { Light = Press });
            Assert.Equal(Atk(AttackKind.BackstepAttack), P.Act.Id);
            Settle();
            // A crouch tick followed by a light press gives the crouching attack.
            Run(1, new Input { Crouch = true });
            Run(1, new Input { Light = Press });
            Assert.Equal(Atk(AttackKind.CrouchAttack), P.Act.Id);
            Settle();

            // The same weapon in both hands pairs; another one swings from the left.
            P.Left = P.Weapon;
            Assert.True(P.Paired());
            // While paired, the guard button attacks with the paired light.
            Run(1, new Input { Guard = Press });
            Assert.Equal(Atk(AttackKind.PairedLight1), P.Act.Id);
            Settle();
            // A different left weapon: the next left hand, or the torch when that next one would
            // equal the right weapon. It must make the left button attack with the left weapon's
            // one-handed moveset.
            P.Left = Player.NextLeftHand(P.Left) == P.Weapon ? ErData.TORCH : Player.NextLeftHand(P.Left);
            Assert.Equal(LeftButton.Attack, P.LeftButtonDoes());
            Run(1, new Input { Guard = Press });
            Assert.Equal(ActionId.Attack(new Moveset(P.Left), AttackKind.LeftLight1), P.Act.Id);
        }

        [Fact]
        public void AHeavyWithin40TicksOfABlockIsAGuardCounter()
        {
            // The heavy lands on tick 39 or tick 40 after the block. Only 39 gives a guard
            // counter; 40 falls back to the ordinary chargeable heavy.
            foreach (var (ticks, kind) in new[] { (39, AttackKind.GuardCounter), (40, AttackKind.Heavy1Charge) })
            {
                // A fresh player for each case, so the earlier case's counter cannot carry over.
                P = new Player(Vec3.Zero);
                Run(1, new Input { Guard = Press });
                Assert.Equal(HitResult.Blocked, P.ReceiveHit(new Incoming { Damage = 100, Stamina = 20, From = new Vec3(0, 0, 2) }, L));
                Assert.True(P.GuardCounterReady());
                // The block came from a direct call with no tick, so ticks - 1 held ticks plus the
                // heavy tick put the press on tick number ticks.
                Run(ticks - 1, new Input { Guard = Hold });
                Run(1, new Input { Heavy = Press });
                Assert.Equal(Atk(kind), P.Act.Id);
            }
        }

        [Fact]
        public void WithoutStaminaNothingStartsAndASprintRunsDry()
        {
            P.Stamina = 0;
            // With zero stamina, neither the light nor the roll starts, and nothing is buffered
            // for later.
            Run(1, new Input { Light = Press, Mv = new Vec2(0, 1), Dodge = Tap });
            Assert.Equal(StateKind.Ground, P.State);
            Assert.Null(P.Buffer);
            P.Stamina = ErData.MAX_STAMINA;
            // A CanAfford that always refuses blocks a light even at full stamina. It is reset to
            // null afterwards.
            P.CanAfford = _ => false;
            Run(1, new Input { Light = Press });
            Assert.Equal(StateKind.Ground, P.State);
            P.CanAfford = null;

            // In combat a sprint drains stamina until it stops, and stays stopped until let go.
            Run(1, new Input { Mv = new Vec2(0, 1), Dodge = Press });
            int ticks = 0;
            // The last Step argument is true here, unlike Run. Ticks are counted while the sprint
            // lasts, at least 20, with a 2000 cap.
            for (; ticks < 2000 && (ticks < 20 || P.Sprinting); ticks++)
                P.Step(new Input { Mv = new Vec2(0, 1), Dodge = Hold }, L, null, true);
            // At 11 stamina a second, the 100 max stamina the writer emits lasts 100 / 11 × 60 ≈
            // 545 ticks. Up to 25 ticks of slack are allowed.
            Assert.InRange(ticks, (int)(ErData.MAX_STAMINA / 11 * 60), (int)(ErData.MAX_STAMINA / 11 * 60) + 25);
            // Sixty more ticks of holding lets stamina come back, but the sprint must not restart
            // while the button stays held.
            for (int i = 0; i < 60; i++) P.Step(new Input { Mv = new Vec2(0, 1), Dodge = Hold }, L, null, true);
            Assert.True(P.Stamina > 0);
            Assert.False(P.Sprinting);
        }

        [Fact]
        public void ABetterJumpingLandingRunsOnAtTheAirSpeedOfItsLastTick()
        {
            // Better jumping with an air speed of 6 and air acceleration of 10.
            P.BetterJumping = true; P.AirSpeed = 6; P.AirAccel = 10;
            var run = Stick(0, 1);
            Run(20, run);
            Run(1, new Input { Mv = new Vec2(0, 1), Jump = Press });
            // Air control still speeds the player up on the landing tick.
            float air = 0;
            Until(() =>
            {
                // The horizontal air speed is kept from each airborne tick. The loop stops on the
                // first tick that is grounded after some air speed was seen.
                if (P.State == StateKind.Air) air = new Vec3(P.Air.Vel.X, 0, P.Air.Vel.Z).Length();
                return air > 0 && P.State != StateKind.Air;
            }, run);
            Assert.Equal(StateKind.Ground, P.State);
            Assert.True(P.Speed > air);
        }

        [Fact]
        public void RequestsWaitOutTheBusyPartOfASwap()
        {
            // A light press just after starting a grip swap is held as a buffered request; the
            // player stays on the ground.
            Run(1, new Input { TwoHandRight = true });
            Run(1, new Input { Light = Press });
            Assert.Equal(StateKind.Ground, P.State);
            Assert.Equal(Req.Light, P.Buffer);
            // The buffered light starts once the swap frees up. For this swap StartLen 8 and
            // FreeFrom 8 / 4 = 2, so the swap frame is 10 at that point.
            Until(() => P.State == StateKind.Act);
            var sd = ErData.Swap(SwapKind.ToTwoHandRight);
            Assert.False(P.SwapBusy());
            Assert.Equal(sd.StartLen + sd.FreeFrom, P.SwapState.Value.F);
        }
    }
}
