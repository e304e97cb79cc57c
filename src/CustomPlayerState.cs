/*
 * Implements a custom player dash state as four callbacks that the module registers together on
 * each player. The begin step resets dash timers and zeroes movement. The coroutine launches the
 * player along the aim after one frame and hands back to the normal state after 0.15 seconds. The
 * update lets a jump turn into a superjump, wall bounce or wall jump, and the end step counts the
 * dash. The registered state id lives in WaterBooster.CustomPlayerState, which the update returns
 * to stay in the dash.
 */
using System;
using System.Collections;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.ParralaxOvercharge;

public static class CustomPlayerState
{
    /// <summary>
    /// Runs on entering the state. Speed and DashDir are zeroed because the coroutine only fills
    /// them in after waiting a frame, and calledDashEvents is reset so this dash gets counted.
    /// Consuming both dash presses keeps one press from starting a second dash, and any
    /// VoltageScale in the scene is told about the dash.
    /// </summary>
    public static void BoosterDashBegin(Player self)
    {
        self.calledDashEvents = false;
        self.dashStartedOnGround = self.onGround;
        self.launched = false;
        self.canCurveDash = true;
        self.dashCooldownTimer = 0.2f;
        self.dashRefillCooldownTimer = 0.1f;
        self.StartedDashing = true;
        self.wallSlideTimer = 1.2f;
        self.dashTrailTimer = 0f;
        self.dashTrailCounter = 0;
        self.dashAttackTimer = 0.3f;
        self.gliderBoostTimer = 0.55f;
        self.Speed = Vector2.Zero;
        self.DashDir = Vector2.Zero;
        // An airborne duck is released if there is room, but a crouch-dash press ducks the player
        // again either way.
        if (!self.onGround && self.Ducking && self.CanUnDuck)
        {
            self.Ducking = false;
        }
        if (Input.CrouchDashPressed)
        {
            self.Ducking = true;
        }

        Input.Dash.ConsumePress();
        Input.CrouchDash.ConsumePress();

        VoltageScale scale = self.Scene.Tracker.GetEntity<VoltageScale>();
        if (scale != null) scale.OnDash();
    }

    /// <summary>
    /// Raises the dash events through CallBoosterDashEvents, which does nothing if calledDashEvents
    /// is already set, then clears demoDashed.
    /// </summary>
    public static void BoosterDashEnd(Player player)
    {
        CallBoosterDashEvents(player);
        player.demoDashed = false;
    }

    public static IEnumerator BoosterDashCoroutine(Player self)
    {
        yield return null;
        Vector2 vector = self.CorrectDashPrecision(self.lastAim);
        // Keeps the faster of the speed held before the dash and 240: entering at 300 keeps 300,
        // entering at 100 gives 240.
        self.Speed = vector * Math.Max(self.beforeDashSpeed.Length(), 240f);
        self.DashDir = vector;
        self.SceneAs<Level>().DirectionalShake(self.DashDir);
        if (self.DashDir.X != 0f)
        {
            self.Facing = (Facings)Math.Sign(self.DashDir.X);
        }

        self.CallDashEvents();
        // A diagonal-down dash started on the ground is flattened into a ducking slide: aim
        // (0.707, 0.707) at 240 gives 169.7 across, and times 1.2 that is about 204, with no
        // vertical speed.
        if (self.onGround && self.DashDir.X != 0f && self.DashDir.Y > 0f && self.Speed.Y > 0f)
        {
            self.DashDir.X = Math.Sign(self.DashDir.X);
            self.DashDir.Y = 0f;
            self.Speed.Y = 0f;
            self.Speed.X *= 1.2f;
            self.Ducking = true;
        }

        SlashFx.Burst(self.Center, self.DashDir.Angle());
        self.CreateTrail();
        if (SaveData.Instance.Assists.SuperDashing)
        {
            self.dashTrailTimer = 0.1f;
            self.dashTrailCounter = 2;
        }
        else
        {
            self.dashTrailTimer = 0.08f;
            self.dashTrailCounter = 1;
        }

        // After 0.15 seconds, dashes aimed sideways or up are cut to 160 along their direction
        // while downward ones keep their speed. Any upward speed is then scaled by 0.75, so a
        // straight-up dash leaves at -120.
        yield return 0.15f;
        self.CreateTrail();
        self.AutoJump = true;
        self.AutoJumpTimer = 0f;
        if (self.DashDir.Y <= 0f)
        {
            self.Speed = self.DashDir * 160f;
        }

        if (self.Speed.Y < 0f)
        {
            self.Speed.Y *= 0.75f;
        }

        self.StateMachine.State = Player.StNormal;
    }

    /// <summary>
    /// Returns the state to use next frame: the normal state after a jump, otherwise the booster
    /// dash state, which keeps the dash going.
    /// </summary>
    public static int BoosterDashUpdate(Player self)
    {
        // Only near-horizontal dashes (vertical part under 0.1) can snap onto jump-through tops or
        // be jumped out of as a superjump.
        if (Math.Abs(self.DashDir.Y) < 0.1f)
        {
            foreach (JumpThru entity in self.Scene.Tracker.GetEntities<JumpThru>())
            {
                // A jump-through whose top is at most 6 pixels above the player's bottom lifts the
                // player onto it, unless dash correction already handles that offset.
                if (self.CollideCheck(entity) && self.Bottom - entity.Top <= 6f && !self.DashCorrectCheck(Vector2.UnitY * (entity.Top - self.Bottom)))
                {
                    self.MoveVExact((int)(entity.Top - self.Bottom));
                }
            }

            if (self.CanUnDuck && Input.Jump.Pressed && self.jumpGraceTimer > 0f)
            {
                CustomSuperjump(self);
                return Player.StNormal;
            }
        }

        // When the dash angle qualifies, a jump beside a wall becomes a WallBounce away from it:
        // WallJumpCheck(1) finds a wall on the right, so the bounce goes left (-1).
        if (self.SuperWallJumpAngleCheck)
        {
            if (Input.Jump.Pressed && self.CanUnDuck)
            {
                if (self.WallJumpCheck(1))
                {
                    WallBounce(self, -1);
                    return Player.StNormal;
                }

                if (self.WallJumpCheck(-1))
                {
                    WallBounce(self, 1);
                    return Player.StNormal;
                }
            }
        }
        else if (Input.Jump.Pressed && self.CanUnDuck)
        {
            if (self.WallJumpCheck(1))
            {
                self.WallJump(-1);
                return Player.StNormal;
            }

            // A left wall while facing left, with grab held, stamina left, nothing carried and no
            // climb blocker 3 pixels left, gives a climb jump instead.
            if (self.WallJumpCheck(-1))
            {
                if (self.Facing == Facings.Left && Input.GrabCheck && self.Stamina > 0f && self.Holding == null &&
                    !ClimbBlocker.Check(self.Scene, self, self.Position + Vector2.UnitX * -3f))
                {
                    self.ClimbJump();
                }
                else
                {
                    self.WallJump(1);
                }

                return Player.StNormal;
            }
        }

        if (self.Speed != Vector2.Zero && self.level.OnInterval(0.02f))
        {
            ParticleType type = (!self.wasDashB) ? Player.P_DashA :
                ((self.Sprite.Mode != PlayerSpriteMode.MadelineAsBadeline) ? Player.P_DashB : Player.P_DashBadB);
            self.level.ParticlesFG.Emit(type, self.Center + Calc.Range(Calc.Random, Vector2.One * -2f, Vector2.One * 2f), self.DashDir.Angle());
        }

        return WaterBooster.CustomPlayerState;
    }

    /// <summary>
    /// Launches along Facing with horizontal size plus 20 (240 becomes 260) and vertical -105, plus
    /// lift boost. When ducking, X is then scaled by 1.2 and Y halved, so with no lift boost it
    /// leaves at 312 across and -52.5 up.
    /// </summary>
    private static void CustomSuperjump(Player self)
    {
        Input.Jump.ConsumeBuffer();
        self.jumpGraceTimer = 0f;
        self.varJumpTimer = 0.2f;
        self.AutoJump = false;
        self.dashAttackTimer = 0f;
        self.gliderBoostTimer = 0f;
        self.wallSlideTimer = 1.2f;
        self.wallBoostTimer = 0f;
        self.Speed.X = (Math.Abs(self.Speed.X) + 20f) * (int)self.Facing;
        self.Speed.Y = -105f;
        self.Speed += self.LiftBoost;
        self.gliderBoostTimer = 0.55f;
        self.Play("event:/char/madeline/jump");
        if (self.Ducking)
        {
            self.Ducking = false;
            self.Speed.X *= 1.2f;
            self.Speed.Y *= 0.5f;
            self.Play("event:/char/madeline/jump_superslide");
            self.gliderBoostDir = Calc.AngleToVector(-0.58904862f, 1f);
        }
        else
        {
            self.gliderBoostDir = Calc.AngleToVector(-(float)Math.PI / 4f, 1f);
            self.Play("event:/char/madeline/jump_super");
        }

        self.varJumpSpeed = self.Speed.Y;
        self.launched = true;
        self.Sprite.Scale = new Vector2(0.6f, 1.4f);
        int index = -1;
        Platform platformByPriority = SurfaceIndex.GetPlatformByPriority(self.CollideAll<Platform>(self.Position + Vector2.UnitY));
        if (platformByPriority != null)
        {
            index = platformByPriority.GetLandSoundIndex(self);
        }

        Dust.Burst(self.BottomCenter, -1.57079637f, 4, self.DustParticleFromSurfaceIndex(index));
    }

    /// <summary>
    /// Sets a fixed 170 horizontal speed in direction dir, away from the wall. The vertical speed
    /// is the leftover found below: from Speed.Y 240 it is sqrt(57600 - 28900), about 169 upward.
    /// The platform probe sits 4 pixels toward the wall, opposite dir, to choose the wall's sound
    /// and dust.
    /// </summary>
    private static void WallBounce(Player self, int dir)
    {
        self.Ducking = false;
        Input.Jump.ConsumeBuffer();
        self.jumpGraceTimer = 0f;
        self.varJumpTimer = 0.25f;
        self.AutoJump = false;
        self.dashAttackTimer = 0f;
        self.gliderBoostTimer = 0.55f;
        self.gliderBoostDir = -Vector2.UnitY;
        self.wallSlideTimer = 1.2f;
        self.wallBoostTimer = 0f;
        self.Speed.X = 170f * dir;
        // 28900 is 170 squared, so the vertical speed carries the dash speed left over after the
        // fixed 170 horizontal part, or none if Speed.Y is below 170 in size (e.g. after a ceiling).
        self.Speed.Y = -(float)Math.Sqrt(Math.Max(0f, self.Speed.Y * self.Speed.Y - 28900f));
        self.Speed += self.LiftBoost;
        self.varJumpSpeed = self.Speed.Y;
        self.launched = true;
        self.Play((dir < 0) ? "event:/char/madeline/jump_wall_right" : "event:/char/madeline/jump_wall_left");
        self.Play("event:/char/madeline/jump_superwall");
        self.Sprite.Scale = new Vector2(0.6f, 1.4f);
        int index = -1;
        Platform platformByPriority = SurfaceIndex.GetPlatformByPriority(
            self.CollideAll<Platform>(self.Position - Vector2.UnitX * dir * 4f, self.temp));
        if (platformByPriority != null)
        {
            index = platformByPriority.GetWallSoundIndex(self, dir);
        }

        if (dir == -1)
        {
            Dust.Burst(self.Center + Vector2.UnitX * 2f, -2.3561945f, 4, self.DustParticleFromSurfaceIndex(index));
        }
        else
        {
            Dust.Burst(self.Center + Vector2.UnitX * -2f, -0.78539819f, 4, self.DustParticleFromSurfaceIndex(index));
        }
    }


    /// <summary>
    /// Counts a dash once until calledDashEvents is reset. It bumps the session dash count and the
    /// dash stat, then passes DashDir to each DashListener in the scene that has an OnDash
    /// callback.
    /// </summary>
    private static void CallBoosterDashEvents(Player player)
    {
        if (player.calledDashEvents)
        {
            return;
        }

        player.calledDashEvents = true;
        player.level.Session.Dashes++;
        Stats.Increment(Stat.DASHES);
        foreach (DashListener component in player.Scene.Tracker.GetComponents<DashListener>())
        {
            if (component.OnDash != null)
            {
                component.OnDash(player.DashDir);
            }
        }
    }
}
