/*
 * Enumerations shared by the sim and the plug-in. StateKind, ActionTag, Grip and SwapKind travel
 * as single bytes in PoseState records, so their numeric order is part of that format.
 */
namespace Lanvevex.Sim
{
    /// <summary>
    /// Each chain (Light, LeftLight, PairedLight) is six consecutive values; all left-hand kinds
    /// and all paired kinds are contiguous, and 0 is a light kind.
    /// </summary>
    public enum AttackKind
    {
        Light1,
        Light2,
        Light3,
        Light4,
        Light5,
        Light6,
        Heavy1,
        Heavy1Charge,
        Heavy2,
        Heavy2Charge,
        Feint1,
        Feint2,
        RunLight,
        RunHeavy,
        RollAttack,
        BackstepAttack,
        CrouchAttack,
        GuardCounter,
        JumpLightLand,
        JumpLightLandShort,
        JumpHeavyLand,
        JumpHeavyLandShort,
        /// <summary>
        /// LeftLight1 is 22 and LeftLight6 is 27. They follow the 22 kinds from Light1 (0) to
        /// JumpHeavyLandShort (21).
        /// </summary>
        LeftLight1,
        LeftLight2,
        LeftLight3,
        LeftLight4,
        LeftLight5,
        LeftLight6,
        /// <summary>
        /// Paired kinds run from PairedLight1 (28) to PairedJumpLandShort (38).
        /// </summary>
        PairedLight1,
        PairedLight2,
        PairedLight3,
        PairedLight4,
        PairedLight5,
        PairedLight6,
        PairedRun,
        PairedRoll,
        PairedBackstep,
        PairedJumpLand,
        PairedJumpLandShort,
        /// <summary>
        /// From Skill1 (39) onward, most skill kinds come in pairs, with the Weak form one value
        /// later. SkillStance and SkillStanceEnd have no Weak form.
        /// </summary>
        Skill1,
        Skill1Weak,
        Skill2,
        Skill2Weak,
        Skill3,
        Skill3Weak,
        SkillLight,
        SkillLightWeak,
        SkillHeavy,
        SkillHeavyWeak,
        SkillStance,
        SkillStanceEnd,
        SkillLoop,
        SkillLoopWeak,
        SkillRelease,
        SkillReleaseWeak,
        SkillBack,
        SkillBackWeak,
        SkillLeft,
        SkillLeftWeak,
        SkillRight,
        SkillRightWeak,
    }

    /// <summary>
    /// ActionTag goes out as one byte. PoseState.Read checks it only through ErData.Action, and
    /// only when the state is Act.
    /// </summary>
    public enum ActionTag
    {
        Roll,
        CrouchRoll,
        Backstep,
        Jump,
        SprintStop,
        LandLight,
        LandRun,
        LandSprint,
        LandHeavy,
        LandFall,
        LandStrafeWalk,
        LandStrafe,
        Attack,
        GuardHit,
        GuardBreak,
        GuardBlow,
        Hurt,
    }

    public enum StateKind
    {
        Ground,
        Act,
        Air,
        Dead,
        /// <summary>
        /// Swim and Hang lie above Dead, and PoseState.Read refuses any state above Dead, so
        /// neither arrives through a pose record.
        /// </summary>
        Swim,
        Hang,
    }

    /// <summary>255 is kept free: the plug-in uses (Grip)255 for none.</summary>
    public enum Grip : byte
    {
        OneHand,
        TwoHandRight,
        /// <summary>
        /// PoseState.Read refuses a player grip above this value (2), so (Grip)255 never arrives
        /// there as a player's grip.
        /// </summary>
        TwoHandLeft,
    }

    /// <summary>The values index the six swap entries of the data file, in its order.</summary>
    public enum SwapKind : byte
    {
        ToTwoHandRight,
        ToTwoHandLeft,
        ToOneHandFromRight,
        ToOneHandFromLeft,
        NextWeapon,
        /// <summary>
        /// PoseState.Read refuses a swap kind above NextLeft (5), the sixth entry.
        /// </summary>
        NextLeft,
    }

    public enum Req
    {
        Dodge,
        Jump,
        Light,
        Heavy,
        Left,
        Skill,
    }

    public enum Dir : byte
    {
        Front,
        Back,
        Left,
        Right,
    }

    public enum HurtLevel : byte
    {
        Small,
        Middle,
        Large,
        ExtraLarge,
        Knockdown,
    }

    public enum Load : byte
    {
        Empty,
        Medium,
    }

    public enum JumpKind : byte
    {
        Stand,
        Walk,
        Run,
        Sprint,
        WalkBack,
        RunBack,
        WalkLeft,
        RunLeft,
        WalkRight,
        RunRight,
    }

    public enum DState
    {
        Idle,
        Windup,
        Strike,
        Recover,
        Stagger,
        Dead,
    }

    public enum LeftButton
    {
        Guard,
        Attack,
    }

    public enum HitResult
    {
        Ignored,
        Dodged,
        Jumped,
        Blocked,
        GuardBroken,
        Hit,
        Killed,
    }
}
