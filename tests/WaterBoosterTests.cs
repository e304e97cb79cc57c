/*
 * Tests the WaterBooster and the booster-dash state it registers: catching and launching the
 * player, the booster's lifetime, killing a player held too long, jumps out of the dash, and the
 * corner correction hooked into Player.OnCollideH. Most tests skip the booster and set the state
 * directly through BoosterDash.
 */
using System;
using Celeste;
using Celeste.Mod.ParralaxOvercharge.Entites;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests;

public class WaterBoosterTests : Play
{
    private WaterBooster AddBooster(Vector2 at, float lifeTime = 4f)
    {
        var booster = new WaterBooster(0f, lifeTime, at);
        Host.Level.Add(booster);
        // One frame lets the level add the booster before the caller reads it.
        Host.Step();
        return booster;
    }

    private void BoosterDash(string input)
    {
        // Setting the state skips the booster, so the dash starts from wherever the player stands.
        Player.StateMachine.State = WaterBooster.CustomPlayerState;
        Host.Run(input);
    }

    [Fact]
    public void TheTanksBoosterHoldsThePlayerAndLaunchesTheBoosterDash()
    {
        Start(Floor + "player 60 160\nParralaxMappack/OilTank 100 128 width=32 height=32 boosterSpeed=0\n");
        Host.Run("1 dash aim=1,0");
        StepUntil(() => Find<WaterBooster>() != null);
        Host.Run("1 dash aim=1,0");
        WaterBooster booster = Find<WaterBooster>();
        StepUntil(() => booster.sprite.CurrentAnimationID == "enter");
        Host.Run("5 dash aim=1,-1");

        Assert.Equal(WaterBooster.CustomPlayerState, Player.StateMachine.State);
        // Aiming 1,-1 gives a diagonal at 240, about 169.7 on each axis.
        Assert.Equal(240f, Player.Speed.Length(), 1);
        Assert.Equal(Player.Speed.X, -Player.Speed.Y, 2);
        StepUntil(() => Player.StateMachine.State == 0);
        Host.Step();
        Assert.Equal("pop", booster.sprite.CurrentAnimationID);
        // One is counted for each of the three dashes made.
        Assert.Equal(3, Host.Level.Session.Dashes);
    }

    [Fact]
    public void AnUntouchedBoosterPopsAfterItsLifetime()
    {
        Start(Floor + "player 20 160");
        WaterBooster booster = AddBooster(new Vector2(200, 100), lifeTime: 0.5f);
        // With a 0.5 second life, or 30 frames, the booster is still appearing after the added
        // frame plus 29 more, and it pops within three more frames.
        Host.Run("29");
        Assert.Equal("appear", booster.sprite.CurrentAnimationID);
        Host.Run("3");
        Assert.Equal("pop", booster.sprite.CurrentAnimationID);
        Host.Run("30");
        Assert.Null(Find<WaterBooster>());
    }

    [Fact]
    public void HeldTooLongThePlayerDiesUnlessInvincible()
    {
        Start(Floor + "player 60 160");
        Player.dashCooldownTimer = 0.2f;
        WaterBooster booster = AddBooster(Player.Center);
        // A held player survives 18 frames and is dead by frame 21.
        Host.Run("17");
        Assert.NotNull(Player);
        Host.Run("3");
        Assert.Null(Player);
        Assert.Equal("pop", booster.sprite.CurrentAnimationID);

        Start(Floor + "player 60 160");
        SaveData.Instance.Assists.Invincible = true;
        AddBooster(Player.Center);
        Host.Run("10");
        Assert.Equal(WaterBooster.CustomPlayerState, Player.StateMachine.State);
    }

    [Fact]
    public void JumpInAGroundDashSuperjumpsAndDuckingMakesItAHyper()
    {
        Start(Floor + "player 60 160");
        BoosterDash("3 aim=1,0");
        Host.Run("1 jump");
        Assert.Equal(new Vector2(260, -105), Player.Speed);

        Start(Floor + "player 60 160");
        BoosterDash("3 aim=1,1");
        Assert.True(Player.Ducking);
        // Ducking multiplies the down-right dash's horizontal part by 1.2: 169.71 times 1.2 is
        // about 203.65. The hyper then adds 20 and scales by 1.2 again, giving about 268.38, with
        // half the superjump's upward speed.
        Assert.Equal(240f * MathF.Sqrt(0.5f) * 1.2f, Player.Speed.X, 2);
        Host.Run("1 jump");
        Assert.Equal((240f * MathF.Sqrt(0.5f) * 1.2f + 20f) * 1.2f, Player.Speed.X, 2);
        Assert.Equal(-52.5f, Player.Speed.Y, 2);
    }

    [Fact]
    public void JumpInAnUpwardDashBesideAWallBouncesOffIt()
    {
        Start(Floor + "player 60 100\nsolid 64 0 width=8 height=160");
        BoosterDash("3 aim=0,-1");
        Host.Run("1 jump");
        Assert.Equal(-170f, Player.Speed.X);
        // The wall bounce sets X to -170 and keeps the speed at 240, so Y is -sqrt(57600 - 28900),
        // about -169.41. With a ceiling above the player, Y is 0 instead.
        Assert.Equal(-MathF.Sqrt(240f * 240f - 28900f), Player.Speed.Y, 2);

        Start(Floor + "player 60 100\nsolid 64 0 width=8 height=160\nsolid 40 80 width=24 height=8");
        BoosterDash("3 aim=0,-1");
        Host.Run("1 jump");
        Assert.Equal(new Vector2(-170f, 0f), Player.Speed);
    }

    [Fact]
    public void ABlockedSidewaysBoosterDashIsCornerCorrectedOnlyThroughTheHook()
    {
        string map = "player 60 100\nsolid 80 98 width=16 height=20\nsolid 0 120 width=60 height=8";
        Start(map);
        BoosterDash("8 aim=1,0");
        // With the hook, the player is lifted 2 pixels onto the block's top at y 98 and carries on
        // past x 80.
        Assert.True(Player.Position.X > 80 && Player.Position.Y == 98);

        Start(map);
        IL.Celeste.Player.OnCollideH -= WaterBooster.BoosterDashCornerCorrection;
        BoosterDash("8 aim=1,0");
        // Without the hook, the player halts at x 76 against the block's left side at 80.
        Assert.Equal(new Vector2(76, 100), Player.Position);
    }
}
