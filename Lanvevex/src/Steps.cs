namespace Lanvevex;

using System.Reflection;
using Lanvevex.Anim;
using Lanvevex.Sim;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Feet on this entity's own terms, not the engine's: a step is taken when an animated
/// foot lifts and plants again. The step itself stays with the engine — OnFoot plays
/// the surface's effects.
/// </summary>
public class Steps
{
    static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
    static readonly MethodInfo OnFoot = AccessTools.Method(typeof(FootStep), "OnFoot", new[] { typeof(Transform) });

    static readonly AccessTools.FieldRef<Character, bool> Running =
        AccessTools.FieldRefAccess<Character, bool>("m_running");
    static readonly AccessTools.FieldRef<Character, bool> Walking =
        AccessTools.FieldRefAccess<Character, bool>("m_walking");
    /// <summary>
    /// Hysteresis: a foot counts as lifted above 6 cm and planted below 2.5 cm, so wobble in
    /// between never makes a second step.
    /// </summary>
    const float LIFT = 0.06f, PLANT = 0.025f;

    readonly Transform[] _feet = new Transform[2];
    readonly float[] _rest = new float[2];
    readonly bool[] _lifted = new bool[2];
    readonly global::Player _vp;
    readonly FootStep _footStep;
    readonly ZSyncAnimation _zanim;
    readonly int[] _erFeet;

    StateKind _lastState;
    ActionId _lastAct;
    float _lastF;
    public string Last = "";

    public enum Started
    {
        None,
        Jump,
        Dodge,
    }

    public Steps(global::Player vp, Clips clips)
    {
        _vp = vp;
        _footStep = vp.GetComponent<FootStep>();
        _zanim = Traverse.Create(vp).Field("m_zanim").GetValue<ZSyncAnimation>();
        _erFeet = new[] {
                clips.Bone("L_Foot"),
                clips.Bone("R_Foot")
            };
        // Each foot's lift is measured from its rest-pose height. A foot bone that is missing
        // stays at -1 and is skipped in Feet.
        for (int s = 0; s < 2; s++)
            _rest[s] = _erFeet[s] >= 0 ? clips.Rest.Pos[_erFeet[s]].y : 0f;

        if (_footStep)
            foreach (var t in _footStep.m_feet)
                if (t)
                    _feet[t.name.Contains("Left") || t.name.StartsWith("L") ? 0 : 1] = t;
    }

    public void Silence()
    {
        // a moving blend drags feet of its own on top
        if (_zanim)
        {
            _zanim.SetFloat(ForwardSpeed, 0f);
            _zanim.SetFloat(SidewaySpeed, 0f);
        }
    }

    public Started AfterTick(Sim.Player p)
    {
        var started = Started.None;
        bool acting = p.State == StateKind.Act;
        // An action starts on entering Act, on a new action id, or when the frame goes back,
        // which means the same action began again.
        if (acting && (_lastState != StateKind.Act || !p.Act.Id.Equals(_lastAct) || p.Act.F < _lastF))
        {
            switch (p.Act.Id.Tag)
            {
                case ActionTag.Roll:
                case ActionTag.Backstep:
                case ActionTag.CrouchRoll:
                    _vp.m_dodgeEffects.Create(
                        _vp.transform.position,
                        Quaternion.identity,
                        _vp.transform,
                        1f,
                        -1,
                        _vp.GetZDOID()
                    );
                    Last = "dodge";
                    started = Started.Dodge;
                    break;
                case ActionTag.Jump:
                    _vp.m_jumpEffects.Create(
                        _vp.transform.position,
                        _vp.transform.rotation,
                        _vp.transform,
                        1f,
                        -1,
                        _vp.GetZDOID()
                    );
                    Last = "jump";
                    started = Started.Jump;
                    break;
            }
        }
        _lastState = p.State;
        if (acting)
        {
            // These are kept only from Act ticks; on the way back in, the state check alone
            // starts the action.
            _lastAct = p.Act.Id;
            _lastF = p.Act.F;
        }
        return started;
    }

    public void Feet(Sim.Player p, ErPose shown, float speed)
    {
        bool grounded =
            !p.Airborne()
            && !(p.State == StateKind.Act && p.Act.Id.IsRollLike)
            && !(p.State == StateKind.Act && p.Act.Id.Tag == ActionTag.Backstep);
        for (int s = 0; s < 2; s++)
        {
            if (_erFeet[s] < 0)
                continue;
            float lift = shown.Pos[_erFeet[s]].y - _rest[s];
            if (lift > LIFT)
                _lifted[s] = true;
            else if (_lifted[s] && lift < PLANT)
            {
                _lifted[s] = false;
                if (grounded && 0.3f < speed) // a step has to leave the ground first
                    Step(p, s, speed);
            }
        }
    }

    void Step(Sim.Player p, int side, float speed)
    {
        if (!_footStep || OnFoot == null)
            return;

        // speed alone said "step, not run" for the whole middle of the range — the body was running while the sounds were walking
        bool wasRunning = Running(_vp);
        bool wasWalking = Walking(_vp);
        // Up to 0.3 above walking speed still counts as a walk, unless the player is sprinting.
        bool walk = !p.Sprinting && speed <= ErData.WALK_SPEED + 0.3f;
        (Running(_vp), Walking(_vp)) = (p.Sprinting, walk);
        Last = p.Sprinting ? "run step" : walk ? "walk step" : "step";

        try
        {
            OnFoot.Invoke(_footStep, new object[]
            {
            _feet[side] ? _feet[side] : _vp.transform
            });
        }
        finally
        {
            (Running(_vp), Walking(_vp)) = (wasRunning, wasWalking);
        }
    }
}
