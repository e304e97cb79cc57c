// Stand-in for the game's Player (not rebuilt): a normal state with gravity, the dash state, movement with
// collisions, and the members the mod touches, under their names.
using System;
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

[Tracked]
public class Player : Actor
{
    public const int StNormal = 0, StDash = 2;
    public static ParticleType P_DashA = new(), P_DashB = new(), P_DashBadB = new();
    private static readonly ParticleType dustParticle = new();

    public Vector2 Speed, DashDir, lastAim, beforeDashSpeed, gliderBoostDir;
    public bool onGround, calledDashEvents, dashStartedOnGround, launched, canCurveDash, StartedDashing, demoDashed, AutoJump, wasDashB;
    public float dashCooldownTimer, dashRefillCooldownTimer, wallSlideTimer, dashTrailTimer, dashAttackTimer, gliderBoostTimer,
        AutoJumpTimer, jumpGraceTimer, varJumpTimer, wallBoostTimer, varJumpSpeed, Stamina = 110f;
    public int dashTrailCounter, Dashes = 1, MaxDashes = 1;
    public Facings Facing = Facings.Right;
    public Entity Holding;
    public Level level;
    public List<Entity> temp = new();
    public readonly PlayerSprite Sprite = new(PlayerSpriteMode.Madeline);
    public readonly PlayerHair Hair = new();
    public readonly StateMachine StateMachine = new();
    private bool ducking;

    public Player(Vector2 position) : base(position)
    {
        Collider = new Hitbox(8f, 11f, -4f, -11f);
        Add(Hair);
        Add(Sprite);
        Add(StateMachine);
        StateMachine.SetCallbacks(StNormal, NormalUpdate);
        StateMachine.SetCallbacks(StDash, () => StDash, DashCoroutine, DashBegin);
        Everest.Events.Player.RegisterStates(this);
    }

    public bool DashAttacking => dashAttackTimer > 0f;

    public bool Ducking
    {
        get => ducking;
        set => Collider = (ducking = value) ? new Hitbox(8f, 6f, -4f, -6f) : new Hitbox(8f, 11f, -4f, -11f);
    }

    public bool CanUnDuck => !Ducking || !CollideCheck<Solid>(Position - Vector2.UnitY * 5f);

    public bool SuperWallJumpAngleCheck => Math.Abs(DashDir.X) <= 0.2f && DashDir.Y <= -0.75f;

    public override void Added(Scene scene)
    {
        base.Added(scene);
        level = SceneAs<Level>();
        StateMachine.State = StNormal;
    }

    public override void Update()
    {
        lastAim = Input.Aim != Vector2.Zero ? Input.Aim.SafeNormalize() : Vector2.UnitX * (int)Facing;
        dashCooldownTimer = Math.Max(dashCooldownTimer - Engine.DeltaTime, 0f);
        dashRefillCooldownTimer = Math.Max(dashRefillCooldownTimer - Engine.DeltaTime, 0f);
        dashAttackTimer = Math.Max(dashAttackTimer - Engine.DeltaTime, 0f);
        jumpGraceTimer = onGround ? 0.1f : Math.Max(jumpGraceTimer - Engine.DeltaTime, 0f);
        base.Update();
        MoveH(Speed.X * Engine.DeltaTime, OnCollideH);
        MoveV(Speed.Y * Engine.DeltaTime, OnCollideV);
        onGround = Speed.Y >= 0f && CollideAll<Platform>(Position + Vector2.UnitY).Exists(p => !CollideCheck(p));
    }

    public override void Render()
    {
        base.Render();
    }

    private int NormalUpdate()
    {
        if (Input.Dash.Pressed && Dashes > 0 && dashCooldownTimer <= 0f)
        {
            Input.Dash.ConsumeBuffer();
            return StDash;
        }
        Speed.Y = Calc.Approach(Speed.Y, 160f, 900f * Engine.DeltaTime);
        return StNormal;
    }

    private void DashBegin()
    {
        global::Celeste.Celeste.Freeze(0.05f);
        calledDashEvents = false;
        Dashes = Math.Max(0, Dashes - 1);
        beforeDashSpeed = Speed;
        Speed = DashDir = Vector2.Zero;
        dashCooldownTimer = 0.2f;
        dashRefillCooldownTimer = 0.1f;
        dashAttackTimer = 0.3f;
    }

    private IEnumerator DashCoroutine()
    {
        yield return null;
        DashDir = CorrectDashPrecision(lastAim);
        Speed = DashDir * 240f;
        CallDashEvents();
        yield return 0.15f;
        StateMachine.State = StNormal;
    }

    private void OnCollideH(CollisionData data)
    {
        if (DashAttacking && data.Hit?.OnDashCollide != null && data.Direction.X == Math.Sign(DashDir.X))
        {
            if (data.Hit.OnDashCollide(this, data.Direction) == DashCollisionResults.Rebound)
            {
                Rebound(-Math.Sign(Speed.X));
                return;
            }
        }
        if (StateMachine.State == 2 || StateMachine.State == 5)
        {
            // Corner correction: a blocked sideways dash with no vertical speed slips up to 4 px over the corner.
            for (int up = 1; up <= 4 && Speed.Y == 0f; up++)
            {
                if (!CollideCheck<Solid>(Position + new Vector2(Math.Sign(Speed.X), -up)))
                {
                    MoveVExact(-up);
                    MoveHExact(Math.Sign(Speed.X));
                    return;
                }
            }
        }
        Speed.X = 0f;
    }

    private void OnCollideV(CollisionData data) => Speed.Y = 0f;

    public bool WallJumpCheck(int dir) => CollideCheck<Solid>(Position + Vector2.UnitX * dir * 3f);

    public void WallJump(int dir)
    {
        Speed = new Vector2(130f * dir, -105f);
        Facing = (Facings)dir;
    }

    public void ClimbJump()
    {
        Speed.Y = -105f;
        Stamina -= 27.5f;
    }

    public void Rebound(int direction = 0)
    {
        Speed = new Vector2(direction * 120f, -120f);
        dashAttackTimer = 0f;
        StateMachine.State = StNormal;
    }

    public bool RefillDash()
    {
        if (Dashes >= MaxDashes)
            return false;
        Dashes = MaxDashes;
        return true;
    }

    /// <summary>Does nothing under the Invincible assist; otherwise the player is removed.</summary>
    public void Die(Vector2 direction)
    {
        if (!SaveData.Instance.Assists.Invincible)
            RemoveSelf();
    }

    /// <summary>
    /// This stub only switches the Mode of the existing sprite. Celeste's ResetSprite removes the
    /// sprite and adds a new PlayerSprite of that mode in its place.
    /// </summary>
    public void ResetSprite(PlayerSpriteMode mode) => Sprite.Mode = mode;

    public Vector2 CorrectDashPrecision(Vector2 dir) =>
        new(Math.Abs(dir.X) < 0.001f ? 0f : dir.X, Math.Abs(dir.Y) < 0.001f ? 0f : dir.Y);

    public bool DashCorrectCheck(Vector2 add) => CollideCheck<Solid>(Position + add);

    /// <summary>
    /// The body is empty in this stub, so a dash leaves no trail behind. In Celeste, this method
    /// adds an afterimage of the player through TrailManager.
    /// </summary>
    public void CreateTrail() { }

    /// <summary>Once per dash: the session's and the stats' dash counts, then every DashListener.</summary>
    public void CallDashEvents()
    {
        if (calledDashEvents)
            return;
        calledDashEvents = true;
        level.Session.Dashes++;
        Stats.Increment(Stat.DASHES);
        foreach (DashListener listener in Scene.Tracker.GetComponents<DashListener>())
            listener.OnDash?.Invoke(DashDir);
    }

    public void Play(string sound) => Audio.Play(sound, Center);

    /// <summary>
    /// This stub ignores the surface index and always returns the same particle type. In Celeste,
    /// the index selects the dust particle for that kind of surface.
    /// </summary>
    public ParticleType DustParticleFromSurfaceIndex(int index) => dustParticle;

    /// <summary>Loader addition: registers a custom state whose callbacks take this player.</summary>
    public int AddState(string name, Func<Player, int> onUpdate, Func<Player, IEnumerator> coroutine = null,
        Action<Player> begin = null, Action<Player> end = null) =>
        StateMachine.AddState(name, () => onUpdate(this), coroutine == null ? null : () => coroutine(this),
            begin == null ? null : () => begin(this), end == null ? null : () => end(this));
}

/// <summary>Touched by the player, it activates once; the activation emits 32 white fire particles.</summary>
[Tracked]
public class TouchSwitch : Entity
{
    // The constructor that holds the activation lambda must stay the 17th member (index 16): the compiler names
    // the lambda after that place, <.ctor>b__16_0, and the mod's hook looks it up by that name.
    public static ParticleType P_FireWhite = new() { Color = Color.White };
    public static Vector2 Size { get; } = new(16f, 16f);
    public bool Activated { get; private set; }
    protected Action OnActivate { get; set; }
    protected Level Level => SceneAs<Level>();

    public TouchSwitch(EntityData data, Vector2 offset) : this(data.Position + offset) { }

    public override void Update()
    {
        base.Update();
        if (!Activated && CollideCheck<Player>())
        {
            Activated = true;
            OnActivate();
        }
    }

    public TouchSwitch(Vector2 position) : base(position)
    {
        Collider = new Hitbox(Size.X, Size.Y, -Size.X / 2f, -Size.Y / 2f);
        OnActivate = () =>
        {
            for (int i = 0; i < 32; i++)
                Level.Particles.Emit(P_FireWhite, Position, MathF.PI / 16f * i);
        };
    }
}
