/*
 * Drives the combat features through the shared host world and checks what they report. Each test
 * sends command lines through host.Run, which steps frames until results.log gains a marker, and
 * then reads the new text with regexes: damage, stamina, adrenaline, guard reactions, grips,
 * skills and their costs. Line and Num pull the last log line that holds a marker and one number
 * out of it. Frames steps the engine directly for a span of game time while a callback samples
 * live scene state, such as drawn panel boxes, effect components or line renderers. All tests
 * share one world, so each one turns off, clears or removes what it set before it returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Lanvevex;
using Lanvevex.Host;
using StandIn;
using UnityEngine;
using Xunit;

namespace PluginTests
{
    /// <summary>Jobs P5-P8 and P15: attacks, incoming hits, equipment, weapon skills and the overlays.</summary>
    [Collection("host")]
    public class CombatTests(HostWorld host)
    {
        /// <summary>
        /// Takes the last matching line, so when a batch runs a command such as status more than
        /// once, the latest report wins; if no line holds the part, Last throws and the test fails.
        /// </summary>
        static string Line(string log, string part) => log.Split('\n').Last(l => l.Contains(part));

        static float Num(string line, string pattern)
        {
            // The match is checked before parsing so that a miss fails with the pattern and the
            // line in the message; group 1 is parsed with the invariant culture so a log figure
            // like "87.5" reads the same under any locale.
            var m = Regex.Match(line, pattern);
            Assert.True(m.Success, pattern + " in " + line);
            return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }

        /// <summary>Runs frames for the given game seconds, calling each after every frame.</summary>
        static void Frames(float seconds, Action each)
        {
            // The end time is fixed once before the loop, and the loop runs until game time
            // reaches it, so at least one frame runs for any positive span and the frame count
            // depends on World.FrameTime.
            for (float end = UnityEngine.Time.time + seconds; UnityEngine.Time.time < end;)
            {
                Engine.Frame(World.FrameTime);
                // The callback runs after each frame, so it sees the state that frame left behind.
                each();
            }
        }

        [Fact]
        public void P5_AttacksDamageACreature()
        {
            // The first argument of Run is the text it waits for; the closing "log ready" writes
            // that text, so every command before it has run. The stamina and adrenaline read here
            // are the baselines for the light attack.
            string log = host.Run("] ready", "setting CombatLog true", "setting EventLog true", "wait 0.5", "target TrainingDummy 1.3", "status", "adrenaline", "log ready");
            float stamina = Num(Line(log, "status:"), @"stamina (\S+)/"), adrenaline = Num(Line(log, "adrenaline:"), @"adrenaline: (\S+)/");
            log = host.Run("] light", "press LightAttack", "wait 1.2", "near 8", "status", "adrenaline", "log light");
            // Reads the number in parentheses after the x token on the hit line; for example " Hit
            // TrainingDummy x1.2 (34.5)" yields 34.5.
            float dealt = Num(Line(log, "  Hit TrainingDummy"), @" x\S+ \((\S+)\)");
            // The dummy starts at 100000 hp, so 100000 minus its reported hp is the damage it
            // took, and that must equal the logged damage within half a point to allow for
            // rounding in the printed figures.
            Assert.InRange(100000f - Num(Line(log, "near: TrainingDummy"), @"hp (\S+),"), dealt - 0.5f, dealt + 0.5f);
            Assert.Contains("  stamina: Attack(Longsword, Light1) hit 1", log);
            // A light hit must both spend stamina and gain adrenaline compared with the readings
            // taken before it.
            Assert.True(Num(Line(log, "status:"), @"stamina (\S+)/") < stamina);
            Assert.True(Num(Line(log, "adrenaline:"), @"adrenaline: (\S+)/") > adrenaline);
            // The combat log's panel lists the stamina and the damage.
            string panel = Drawn.Boxes.Single(b => b.Contains("Stamina used"));
            Assert.Contains("Attack(Longsword, Light1) → TrainingDummy", panel);
            Assert.Contains("Damage dealt", panel);

            // Clearing the dummy and placing a new one brings it back to full health, so the same
            // 100000 baseline holds for the charged heavy hit.
            float hp = 100000f;
            log = host.Run("] heavy", "clear TrainingDummy", "target TrainingDummy 1.3", "wait 0.5", "hold HeavyAttack", "wait 1", "release HeavyAttack", "wait 1.5", "near 8", "log heavy");
            Assert.Contains("swing: Attack(Longsword, Heavy1Charge)", log);
            dealt = Num(Line(log, "  Hit TrainingDummy"), @" x\S+ \((\S+)\)");
            Assert.InRange(hp - Num(Line(log, "near: TrainingDummy"), @"hp (\S+),"), dealt - 0.5f, dealt + 0.5f);

            host.Run("] done", "setting CombatLog false", "setting EventLog false", "clear TrainingDummy", "wait 0.1", "log done");
            // After CombatLog is turned off and a frame has passed, no drawn box may still show
            // the panel.
            Assert.DoesNotContain(Drawn.Boxes, b => b.Contains("Stamina used"));
        }

        [Fact]
        public void P6_IncomingHits()
        {
            // Healing first means the plain hit lands on full health and is reported in full.
            string log = host.Run("] stood", "heal", "wait 1", "hitme 5", "log stood");
            Assert.Contains("| taken Hit 5.0", Line(log, "hitme:"));
            // The hit arrives 0.3 s into the roll, so it lands while the dodge avoids it and is
            // reported as taking nothing.
            log = host.Run("] rolled", "press Dodge", "wait 0.3", "hitme 5", "wait 1", "log rolled");
            Assert.Contains("| taken Dodged 0.0", Line(log, "hitme:"));

            // Guarded: the game's block takes the blow; one filling GuardBlowPercent of its meter throws the
            // guard back, one filling it breaks the guard.
            log = host.Run("] guarded", "give ShieldBanded", "equip ShieldBanded", "wait 1", "hold Guard", "wait 0.5", "hitme 5", "wait 0.6",
                "hitme 36", "wait 1", "hitme 10", "hitme 36", "log guarded");
            // Each hitme writes one line. The hits come in the order 5, 36, 10, 36, and the last
            // two come with no wait between them, so the expected reaction rises from GuardHit to
            // GuardBreak.
            var hits = log.Split('\n').Where(l => l.Contains("hitme:")).ToArray();
            Assert.Contains("| Act GuardHit f0.0", hits[0]);
            Assert.Contains("| Act GuardBlow f0.0", hits[1]);
            Assert.Contains("| Act GuardHit f0.0", hits[2]);
            Assert.Contains("| Act GuardBreak f0.0", hits[3]);
            Assert.All(hits, h => Assert.Contains("| taken Blocked 0.0", h));

            // Over KnockdownPercent (50) of the maximum health knocks down.
            log = host.Run("] knocked", "release Guard", "wait 2", "hitme 60", "log knocked");
            // 60 is more than half of the player's maximum health of 100, so this hit goes over
            // the knockdown threshold.
            Assert.Contains("| Act Hurt(Knockdown, Front) f0.0", Line(log, "hitme:"));
            Assert.Contains("| taken Hit 60.0 knocked down", Line(log, "hitme:"));
            // The three-second wait lets the knockdown finish before healing and taking the shield
            // away, so later tests start standing and unshielded.
            host.Run("] done", "wait 3", "heal", "remove ShieldBanded", "log done");
        }

        [Fact]
        public void P7_Equipment()
        {
            // "give Nope" covers an unknown item; "equip Club left" puts the club in the left hand
            // beside the axe.
            string log = host.Run("] equipped", "setting EventLog true", "give AxeBronze", "give Club", "give Nope", "equip AxeBronze", "wait 1", "equip Club left", "wait 1", "inv", "status",
                "log equipped");
            Assert.Contains("give: AxeBronze ok", log);
            Assert.Contains("give: Nope not found", log);
            Assert.Contains("equip: Club ok; right AxeBronze left Club", log);
            Assert.Contains("  swap: NextLeft to Hand Axe/Morning Star OneHand", log);
            // The regex checks the star and @ marks on both weapons, and the (L) mark on the club
            // only.
            Assert.Matches(@"inv: .*AxeBronze\*@.*Club\*\(L\)@", log);
            Assert.Contains("| grip OneHand Hand Axe/Morning Star", Line(log, "status:"));

            log = host.Run("] looked", "items axe", "skillof AxeBronze", "skillof Nope", "duals", "dumpvis", "log looked");
            Assert.Contains("items: AxeBronze [$item_axebronze, OneHandedWeapon, Axes]", log);
            Assert.Contains("skillof: AxeBronze Wild Strikes", log);
            Assert.Contains("skillof: Nope no such item", log);
            Assert.Contains("SwordDualBlackmetal [$item_sworddualblackmetal, dual_sword]", Line(log, "duals:"));
            Assert.Contains("dumpvis m_leftItemInstance: attach(Clone)", log);

            // The modifier with Light two-hands the right weapon in an animated swap, the left one hung on the back;
            // again, back to one hand.
            log = host.Run("] two", "hold TwoHandModifier", "wait 0.1", "press LightAttack", "wait 0.1", "status", "release TwoHandModifier", "wait 0.6", "status", "log two");
            // The first status line, taken 0.1 s after the press, must still show the swap under
            // way; the last one, after the 0.6 s wait, shows the grip it ended in.
            Assert.Contains(" swap ToTwoHandRight f", log.Split('\n').First(l => l.Contains("status:")));
            Assert.Contains("| grip TwoHandRight Hand Axe/Morning Star", Line(log, "status:"));
            // The same input a second time toggles the grip back to one hand.
            log = host.Run("] one", "hold TwoHandModifier", "wait 0.1", "press LightAttack", "wait 0.1", "release TwoHandModifier", "wait 0.6", "status", "log one");
            Assert.Contains("| grip OneHand Hand Axe/Morning Star", Line(log, "status:"));

            log = host.Run("] removed", "unequip Club", "wait 1", "remove Club", "remove AxeBronze", "equip SwordIron", "wait 1", "inv", "log removed");
            Assert.Contains("remove: Club x1", log);
            // EndsWith makes SwordIron the only item left, listed at 0,0.
            Assert.EndsWith("] inv: SwordIron*@0,0", Line(log, "inv:"));
            host.Run("] done", "setting EventLog false", "log done");
        }

        /// <summary>
        /// Gathers every live instance of each effect component type into one sequence using spread
        /// elements.
        /// </summary>
        static IEnumerable<MonoBehaviour> Effects() =>
        [
            .. UnityEngine.Object.FindObjectsOfType<Shot>(), .. UnityEngine.Object.FindObjectsOfType<Flare>(), .. UnityEngine.Object.FindObjectsOfType<Tornado>(),
            .. UnityEngine.Object.FindObjectsOfType<GroundRing>(), .. UnityEngine.Object.FindObjectsOfType<Shockwave>(), .. UnityEngine.Object.FindObjectsOfType<IceCrystal>(),
            .. UnityEngine.Object.FindObjectsOfType<LightFlash>(), .. UnityEngine.Object.FindObjectsOfType<Ribbon>(), .. UnityEngine.Object.FindObjectsOfType<Repeat>(),
            .. UnityEngine.Object.FindObjectsOfType<FadeOut>(),
        ];

        [Fact]
        public void P8_WeaponSkills()
        {
            // host.Log is the whole log since the world started, so this checks a message written
            // at startup.
            Assert.Contains("sound: no player_sounds.bin (see README); the guard counter plays Valheim's swing only", host.Log);
            var made = new List<MonoBehaviour>();
            // ToArray finishes the Except over made before AddRange changes made; adding to the
            // list while that query still enumerates it would throw.
            void Watch() => made.AddRange(Effects().Except(made).ToArray());
            host.Run("] set", "setting EventLog true", "wait 0.5", "log set");
            foreach (string skill in new[] { "Lightning Slash", "Ice Spear", "Bloody Slash", "Palm Blast", "Black Flame Tornado", "Flame of the Redmanes", "Hoarfrost Stomp", "Chilling Mist" })
            {
                // Each skill gets exactly 50 adrenaline before it fires, so the remaining amount
                // can be checked against the cost.
                string log = host.Run("skill: ", $"setting Skill OneHandedSwords {skill}", "wait 0.1", "adrenaline 50", "press Skill");
                float cost = Num(Line(log, "skill: "), @"\((\d+) adrenaline\)");
                Assert.Contains($"skill: Attack(Longsword {skill}, Skill1)", log);
                // For example a cost of 20 must log "adrenaline: -20.0 (...) now 30.0"; a skill
                // that costs nothing is not checked for a spend line.
                if (cost > 0) Assert.Contains($"adrenaline: -{cost:0.0} (Attack(Longsword {skill}, Skill1)) now {50 - cost:0.0}", log);
                Frames(1.5f, Watch);
            }
            // Distinct and Order turn the names seen across all eight skills into a sorted set,
            // and all ten effect types must have appeared.
            Assert.Equal(["FadeOut", "Flare", "GroundRing", "IceCrystal", "LightFlash", "Repeat", "Ribbon", "Shockwave", "Shot", "Tornado"],
                made.Select(m => m.GetType().Name).Distinct().Order());
            // Each runs its course and goes.
            for (int i = 0; i < 900 && made.Any(m => m != null); i++) Engine.Frame(World.FrameTime);
            Assert.DoesNotContain(made, m => m != null);
            host.Run("] done", "setting Skill OneHandedSwords Class default", "setting EventLog false", "log done");
        }

        [Fact]
        public void P8_SkillCostAndChoice()
        {
            // Short of adrenaline: the weak version, and the bar pulses red, then gets its colour back.
            host.Run("] short", "setting Skill OneHandedSwords Ice Spear", "adrenaline 0", "wait 1", "log short");
            // The bar's images are fetched once; their colours are read again on every frame.
            var bar = Hud.instance.m_adrenalineBarRoot.GetComponentsInChildren<UnityEngine.UI.Image>();
            string log = host.Run("status:", "press Skill", "wait 0.2", "status");
            Assert.Contains("| Act Attack(Longsword Ice Spear, Skill1Weak)", Line(log, "status:"));
            float green = 1f;
            // Keeps the lowest green channel seen on any bar image over half a second; below 0.5
            // means the pulse happened.
            Frames(0.5f, () => green = Math.Min(green, bar.Min(i => i.color.g)));
            Assert.True(green < 0.5f, green.ToString());
            Frames(1f, () => { });
            // One second later, every image must have its green channel back at 1.
            Assert.All(bar, i => Assert.Equal(1f, i.color.g));
            // SkillsFree: the full version at no cost.
            log = host.Run("adrenaline:", "setting SkillsFree true", "press Skill", "wait 0.2", "status", "adrenaline");
            Assert.Contains("| Act Attack(Longsword Ice Spear, Skill1)", Line(log, "status:"));
            // With SkillsFree on, adrenaline stays at 0.0 even though the full version fired.
            Assert.Contains("adrenaline: 0.0/50", log);
            // A type's pick comes before a unique weapon's own skill, which comes before the class default.
            log = host.Run("] picked", "skillof MaceSilver", "setting Skill OneHandedClubs Ice Spear", "skillof MaceSilver", "setting Skill OneHandedClubs Class default",
                "setting Skill OneHandedSwords Class default", "setting SkillsFree false", "skillof SwordIron", "log picked");
            // Since . stops at a line break, each \s.* crosses exactly one, so the three skillof
            // reports must sit on consecutive log lines: MaceSilver first with its own skill, then
            // with the type pick, then SwordIron on the class default once both picks are reset.
            Assert.Matches(@"skillof: MaceSilver Hoarfrost Stomp\s.*skillof: MaceSilver Ice Spear\s.*skillof: SwordIron Square Off", log);
        }

        [Fact]
        public void P15_Overlays()
        {
            var boxes = new List<string>();
            var colours = new HashSet<Color>();
            // Each frame adds every drawn box and the start colour of every enabled hitbox line
            // renderer; the set keeps each colour once.
            void Watch()
            {
                boxes.AddRange(Drawn.Boxes);
                colours.UnionWith(UnityEngine.Object.FindObjectsOfType<LineRenderer>().Where(l => l.name == "lanvevex-hitbox" && l.enabled).Select(l => l.startColor));
            }
            string log = host.Run("] on", "setting IframeDebug true", "setting HitboxDebug true", "wait 1", "find lanvevex-hitbox", "press Dodge", "log on");
            // With HitboxDebug on, exactly one hitbox renderer exists and it is enabled.
            Assert.Matches(@"find: lanvevex-hitbox .* renderers 1 \(1 on\)", log);
            Frames(0.6f, Watch);
            // During the dodge, a box that starts with "Backstep frame" must show the i-frames and
            // end with INVINCIBLE.
            Assert.Contains(boxes, b => b.StartsWith("Backstep frame") && b.Contains("i-frames") && b.EndsWith("INVINCIBLE"));
            host.Run("] hit", "wait 1", "press LightAttack", "log hit");
            Frames(0.6f, Watch);
            // All three of these colours must have appeared on a hitbox line during the attack;
            // other colours may appear too.
            Assert.Superset(new HashSet<Color> { new(0.2f, 1f, 0.3f, 0.35f), new(1f, 0.15f, 0.1f, 0.55f), new(0.3f, 0.8f, 1f, 0.3f) }, colours);
            log = host.Run("] off", "setting IframeDebug false", "setting HitboxDebug false", "wait 1", "find lanvevex-hitbox", "log off");
            // With both overlays off, find may report no hitbox renderer that is still on.
            Assert.DoesNotMatch(@"find: lanvevex-hitbox .*\([1-9] on\)", log);
        }
    }
}
