/*
 * Compares other mods' entities with and without a Mark entity in the map. In a marked level,
 * freezes are shortened or dropped, lightning borders are hidden and touch-switch particles are
 * dimmed.
 */
using Celeste;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Tests;

public class MarkTests : Play
{
    private void StartBoth(bool marked, string map) => Start(Floor + map + (marked ? "\nParralaxMappack/Mark 0 0" : ""));

    [Fact]
    public void InAMarkedLevelADashFromTheCustomBoostFreezesHalfAsLong()
    {
        StartBoth(true, "player 40 160\nFrostHelper/YellowBooster 40 154");
        Assert.Equal("Custom Boost", Player.StateMachine.GetStateName(Player.StateMachine.State));
        Host.Run("1 dash aim=1,0");
        // 0.025 is half the 0.05 freeze that the later ordinary dash gets.
        Assert.Equal(0.025f, Engine.FreezeTimer, 4);

        Host.Run("40");
        // Gives back the dash spent above so that a second dash can happen.
        Player.Dashes = 1;
        Host.Run("1 dash aim=-1,0");
        Assert.Equal(0.05f, Engine.FreezeTimer, 4);
    }

    [Fact]
    public void TheRefillWallRefillsWithoutAFreezeOnlyInAMarkedLevel()
    {
        foreach (bool marked in new[] { true, false })
        {
            StartBoth(marked, "player 40 160\nVivHelper/RefillWall 30 140 width=20 height=20");
            Player.Dashes = 0;
            Host.Run("2");
            Assert.Equal(1, Player.Dashes);
            Assert.Equal(marked ? 0f : 0.05f, Engine.FreezeTimer);
        }
    }

    [Fact]
    public void TheLightningBorderIsNotDrawnInAMarkedLevel()
    {
        foreach (bool marked in new[] { true, false })
        {
            StartBoth(marked, "player 40 160\nFrostHelper/CustomLightning 100 20 width=40 height=40");
            // An unmarked level makes four draw calls for the lightning border; a marked one makes
            // none.
            Assert.Equal(marked ? 0 : 4, Draw.Calls.Count);
        }
    }

    [Fact]
    public void AMovingTouchSwitchEmitsSixDimParticlesInAMarkedLevel()
    {
        foreach (bool marked in new[] { true, false })
        {
            StartBoth(marked, "player 40 160\nOutbackHelper/MovingTouchSwitch 40 150");
            Host.Step();
            Assert.Equal(marked ? 6 : 16, Host.Level.Particles.Emitted.Count);
            Assert.All(Host.Level.Particles.Emitted, p => Assert.Equal(marked ? Color.White * 0.25f : Color.White, p.Type.Color));
            // The shared particle type stays white after a marked run, so the next unmarked run is
            // not dimmed.
            Assert.Equal(Color.White, TouchSwitch.P_FireWhite.Color);
        }
    }
}
