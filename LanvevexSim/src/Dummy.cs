/*
 * Drives one enemy through a timed state machine, advanced 1/60 per Step. Idle tracks the player;
 * when aggressive and close, it takes the next swing from a fixed four-entry cycle and winds up.
 * Strike returns an Incoming for each frame the player is in reach, and Recover, Stagger and Dead
 * wait out their timers. Outside code calls TakeHit to subtract health and poise and sets HitStop
 * to freeze the clock. A dead dummy respawns in place by copying a fresh instance, keeping only
 * its position and Aggressive flag.
 */
namespace Lanvevex.Sim
{
    /// <summary>
    /// A demo enemy that fights with the player's own rules (stamina, iframes, stagger).
    /// </summary>
    public class Dummy
    {
        public const float RADIUS = 0.5f;
        public const float HEIGHT = 2.3f;
        public const float HEAD_HEIGHT = 2.45f;
        public const float HEAD_RADIUS = 0.3f;

        public const float MAX_HP = 1200f;
        const float MAX_POISE = 60f;
        const float AGGRO_RANGE = 4.2f;
        const float COOLDOWN = 1.6f;
        /// <summary>
        /// The timings are in seconds, because T grows by 1/60 on each Step.
        /// </summary>
        public const float WINDUP = 0.9f;
        const float TRACK_UNTIL = 0.6f;
        public const float STRIKE = 0.1f;
        const float RECOVER = 1.2f;
        const float STAGGER = 1.6f;
        const float RESPAWN = 4f;

        public Vec3 Pos;
        public float Yaw;
        public float Hp;
        public float Poise;
        public DState State;
        public bool Low;
        public float T;
        public bool Aggressive;
        public bool Connected;
        public bool EvadeLogged;
        public HurtLevel Level;
        public float HitStop;
        /// <summary>
        /// Counts swings and picks the Swings entry. It wraps as a byte, and since 256 is a
        /// multiple of the four entries, the cycle continues unbroken.
        /// </summary>
        byte _next;
        /// <summary>
        /// Seconds since the last hit; after 5 seconds poise refills.
        /// </summary>
        float _sinceHit;

        public Dummy(Vec3 pos)
        {
            Pos = pos;
            Yaw = F.PI;
            Hp = MAX_HP;
            Poise = MAX_POISE;
            State = DState.Idle;
            Level = HurtLevel.Middle;
        }
        public bool Alive => State != DState.Dead;
        public bool Hostile => Aggressive && Alive;
        /// <summary>
        /// Resets T, so each state's timer starts from zero.
        /// </summary>
        void Enter(DState state, bool low = false) { State = state; Low = low; T = 0; }
        /// <summary>
        /// Only the attack states drop back to Idle; Stagger and Dead are left as they are.
        /// </summary>
        public void Calm() { if (State is DState.Windup or DState.Strike or DState.Recover) Enter(DState.Idle); }
        /// <summary>
        /// Death is checked before poise, so a killing blow never reports a poise break. Hitting a
        /// dead dummy enters Dead again and restarts its respawn timer. The returned text is a
        /// suffix that is empty when no state changed.
        /// </summary>
        public string TakeHit(float damage, float poise)
        {
            Hp -= damage;
            _sinceHit = 0;
            if (Hp <= 0)
            {
                Hp = 0;
                Enter(DState.Dead);
                return " - defeated";
            }
            // Example: poise 60 and hits of 25 poise each go 35, then 10, then -15 on the third
            // hit, which staggers and refills to 60.
            Poise -= poise;
            if (Poise <= 0)
            {
                Poise = MAX_POISE;
                Enter(DState.Stagger);
                return " - poise broken";
            }
            return "";
        }

        /// <summary>Advances the clock by one frame and says when the own blow hits.</summary>
        public Incoming Step(Vec3 player, bool playerDead)
        {
            // While HitStop runs, no timer advances and no blow can land.
            if (HitStop > 0) { HitStop -= 1f / 60; return null; }
            T += 1f / 60; _sinceHit += 1f / 60;
            if (_sinceHit > 5) Poise = MAX_POISE;
            var to = new Vec3(player.X - Pos.X, 0, player.Z - Pos.Z);
            float distance = to.Length();
            // rate is per second and scaled by 1/60 for one frame. Within 0.01 of the player no
            // turn happens, since the direction there means nothing.
            void Track(float rate)
            {
                if (distance > 0.01f)
                    Yaw = SimMath.TurnToward(Yaw, SimMath.YawOf(to), F.ToRadians(rate) * (1f / 60));
            }

            switch (State)
            {
                case DState.Idle:
                    Track(180);
                    bool closeInHeight = F.Abs(player.Y - Pos.Y) < 1.5f;
                    // A swing starts only after COOLDOWN seconds in Idle, with the player alive,
                    // within AGGRO_RANGE and within 1.5 in height.
                    if (Aggressive && !playerDead && closeInHeight && T >= COOLDOWN && distance <= AGGRO_RANGE)
                    {
                        // Clears the per-swing flags for the new swing.
                        Connected = false;
                        EvadeLogged = false;
                        var (low, level) = Swings[_next % Swings.Length];
                        _next++;
                        Level = level;
                        Enter(DState.Windup, low);
                    }
                    break;
                case DState.Windup:
                    // Tracking stops at TRACK_UNTIL, so the last 0.3 seconds of windup keep a
                    // fixed direction.
                    if (T < TRACK_UNTIL) Track(240);
                    if (T >= WINDUP) Enter(DState.Strike, Low);
                    break;
                // Nothing in this case sets Connected, so unless outside code sets it, an Incoming
                // is returned on every frame of the STRIKE window that the player stays in reach.
                case DState.Strike:
                    if (T >= STRIKE) Enter(DState.Recover);
                    else if (!Connected)
                    {
                        float range = Low ? 3.6f : 3.4f;
                        // The cosine of 180 degrees is -1, so a low swing passes the facing test
                        // from any side, while a high swing needs the player within 40 degrees of
                        // its facing.
                        float cone = Low ? 180 : 40;
                        float baseDamage = Level switch
                        {
                            HurtLevel.Small => 120,
                            HurtLevel.Middle => 160,
                            HurtLevel.Large => 200,
                            _ => 240,
                        };
                        // Each level's poise value is passed on as Incoming.Stamina.
                        float poise = Level switch
                        {
                            HurtLevel.Small => 30,
                            HurtLevel.Middle => 40,
                            HurtLevel.Large => 50,
                            _ => 60,
                        };
                        bool facing = to.NormalizeOrZero().Dot(SimMath.DirOf(Yaw)) >= F.Cos(F.ToRadians(cone));
                        bool withinHeight = F.Abs(player.Y - Pos.Y) < 2.5f;
                        if (distance <= range && facing && withinHeight)
                            return new Incoming
                                   {
                                       Damage = baseDamage, Stamina = poise, From = Pos, Low = Low,
                                       Level = Level
                                   };
                    }
                    break;
                case DState.Recover:
                    if (T >= RECOVER) Enter(DState.Idle);
                    break;
                case DState.Stagger:
                    if (T >= STAGGER) Enter(DState.Idle);
                    break;
                case DState.Dead:
                    // Builds a fresh Dummy at the current spot and copies every field back, so
                    // health, poise, state, timers and swing order all reset.
                    if (T >= RESPAWN)
                    {
                        var aggressive = Aggressive;
                        CopyFrom(new Dummy(Pos) { Aggressive = aggressive });
                    }
                    break;
            }
            return null;
        }

        /// <summary>
        /// Must copy every field, or the one left out would keep its old value through a respawn.
        /// </summary>
        void CopyFrom(Dummy d)
        {
            Pos = d.Pos;
            Yaw = d.Yaw;
            Hp = d.Hp;
            Poise = d.Poise;
            State = d.State;
            Low = d.Low;
            T = d.T;
            Aggressive = d.Aggressive;
            Connected = d.Connected;
            EvadeLogged = d.EvadeLogged;
            Level = d.Level;
            HitStop = d.HitStop;
            _next = d._next;
            _sinceHit = d._sinceHit;
        }

        /// <summary>
        /// The swing cycle indexed by _next modulo its length.
        /// </summary>
        static readonly (bool Low, HurtLevel Level)[] Swings =
        [
            (false, HurtLevel.Middle), (true, HurtLevel.Small), (false, HurtLevel.Large), (false, HurtLevel.ExtraLarge),
        ];
    }
}
