/*
 * Dashes the player into an OilTank and checks what the break leaves behind, the bounce from
 * jumping during the break's freeze, and which wall jumps are refused near the tank.
 */
using Celeste;
using Celeste.Mod.ParralaxOvercharge.Entites;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Tests;

public class OilTankTests : Play
{
    private const string Tank = "ParralaxMappack/OilTank 100 128 width=32 height=32 boosterSpeed=0\n";

    [Fact]
    public void DashIntoTheTankBreaksItIntoAWaterBooster()
    {
        Start(Floor + "player 60 160\n" + Tank);
        Host.Run("1 dash aim=1,0");
        StepUntil(() => Find<OilTank>() == null);

        // The tank spans x 100 to 132, so the booster appears at its horizontal middle, 116.
        Assert.Equal(new Vector2(116, 140), Find<WaterBooster>().Position);
        Assert.Equal(16, Host.Level.Entities.FindAll(e => e is Debris).Count);
        // Breaking the tank gives the dash back.
        Assert.Equal(1, Player.Dashes);
    }

    [Fact]
    public void JumpDuringTheBreakFreezeBouncesBack()
    {
        Start(Floor + "player 60 160\n" + Tank);
        Host.Run("5 dash aim=1,0");
        StepUntil(() => Engine.FreezeTimer > 0f);
        Host.Run("3 jump");

        // The jump sends the player back left at 264 in the normal state, with the dash attack and
        // its cooldown cleared.
        Assert.Equal(-264f, Player.Speed.X, 2);
        Assert.Equal(0, Player.StateMachine.State);
        Assert.False(Player.DashAttacking);
        Assert.Equal(0f, Player.dashCooldownTimer);
    }

    [Fact]
    public void NoWallJumpOffATankWhileDashAttackingOrBreaking()
    {
        Start(Floor + "player 96 160\nsolid 84 100 width=8 height=60\n" + Tank);
        // The solid at x 84 to 92 lies left of the player and the tank lies to the right, so each
        // side can be checked on its own.
        Assert.True(Player.WallJumpCheck(1));
        Player.dashAttackTimer = 0.3f;
        Assert.False(Player.WallJumpCheck(1));
        Assert.True(Player.WallJumpCheck(-1));

        Player.dashAttackTimer = 0f;
        Host.Run("5 dash aim=1,0");
        StepUntil(() => Engine.FreezeTimer > 0f);
        Assert.False(Player.DashAttacking);
        Assert.False(Player.WallJumpCheck(1));
        StepUntil(() => Find<OilTank>() == null);
    }
}
