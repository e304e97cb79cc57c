/*
 * Tests the DecheeseMonster's charge meter by loading small maps, running frames with the charge
 * flag set or cleared, and reading the VoltageScale entity and the player. They cover the
 * lightning strike, dash penalties, flashing, fade-out and the meter drawing. A Mark entity in the
 * map switches on the hair colouring.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.ParralaxOvercharge;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace Tests;

public class DecheeseMonsterTests : Play
{
    private const string Monster = "player 40 160\nParralaxMappack/DecheeseMonster 0 0 Flag=charge MaxValue=2\n";
    private const string Marked = "ParralaxMappack/Mark 0 0\n";

    private VoltageScale Meter => Find<VoltageScale>();

    [Fact]
    public void AtFullChargeTheLightningStrikesThePlayer()
    {
        // MaxValue=1 lowers the limit so the meter fills within the 70-frame wait. The strike
        // leaves the timer at MaxTime and draws a line starting at y -64.
        Start(Floor + Monster.Replace("MaxValue=2", "MaxValue=1"));
        Host.Run("1 flag=charge");
        StepUntil(() => Player == null, 70);
        Assert.Equal(Meter.MaxTime, Meter.timer);
        Assert.Contains(Draw.Calls, c => c.Kind == "line" && c.A.Y == -64);
    }

    [Fact]
    public void DashesTakeTimeOffTheMeterButNotBelowZero()
    {
        Start(Floor + Monster);
        Host.Run("6 flag=charge");
        Host.Run("1 dash aim=1,0");
        // The dash penalty outweighs seven frames of charge, so the timer is clamped at zero. The
        // small upper bound allows for charge gained after the dash.
        Assert.InRange(Meter.timer, 0f, 0.02f);

        Host.Run("60");
        float before = Meter.timer;
        // Entering the booster-dash state takes 0.15 off at once, without stepping a frame.
        Player.StateMachine.State = WaterBooster.CustomPlayerState;
        Assert.Equal(before - 0.15f, Meter.timer, 4);
    }

    [Fact]
    public void ThePlayerFlashesFromHalfChargeAndTheHairOnlyInAMarkedLevel()
    {
        foreach (bool marked in new[] { true, false })
        {
            Start(Floor + Monster + (marked ? Marked : ""));
            // With MaxValue=2, half charge is one second, about 60 frames: there is no flash at 59
            // frames, but there is one three frames later.
            Host.Run("59 flag=charge");
            Assert.Equal(PlayerSpriteMode.Madeline, Player.Sprite.Mode);
            Assert.Equal(Color.Red, Player.Hair.Color);
            Host.Run("3");
            Assert.Equal(PlayerSpriteMode.Playback, Player.Sprite.Mode);
            Assert.Equal(marked, Player.Hair.Color != Color.Red);
        }
    }

    [Fact]
    public void ClearingTheFlagFadesTheMeterOutAndStopsTheFlashAsLeavingTheRoomDoes()
    {
        Start(Floor + Monster + Marked);
        Host.Run("62 flag=charge");
        Host.Run("1 noflag=charge");
        Assert.Equal(PlayerSpriteMode.Madeline, Player.Sprite.Mode);
        Assert.DoesNotContain(Player.Components, c => c is VertexLight);
        // The fade-out lasts more than 28 frames but no more than 31.
        Host.Run("28");
        Assert.NotNull(Meter);
        Host.Run("3");
        Assert.Null(Meter);

        Start(Floor + Monster + Marked);
        Host.Run("62 flag=charge");
        Host.Level.Remove(Find<DecheeseMonster>());
        Host.Step();
        Assert.Equal(PlayerSpriteMode.Madeline, Player.Sprite.Mode);
    }

    [Fact]
    public void TheMeterIsDrawnOnlyWithTheSettingOn()
    {
        Start(Floor + Monster);
        Host.Run("30 flag=charge");
        Assert.DoesNotContain(Draw.Calls, c => c.Kind == "rect");
        Host.Run("1 meter=on");
        var rects = Draw.Calls.Where(c => c.Kind == "rect").ToList();
        Assert.Equal(2, rects.Count);
        // The second rectangle's height is the timer's share of MaxValue 2 spread over 52 pixels,
        // so 0.5 seconds of charge gives 13.
        Assert.Equal(52f * Meter.timer / 2f, rects[1].B.Y, 3);
    }
}
