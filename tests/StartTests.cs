/*
 * Loads the mod once without Hyperline and checks its settings, session, save data, registered
 * player state and particle hook. It then disposes the host and checks that the hook is gone.
 */
using Celeste;
using Celeste.Mod.ParralaxOvercharge;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Microsoft.Xna.Framework;
using Xunit;

namespace Tests;

public class StartTests : Play
{
    [Fact]
    public void RegisterLoadsTheModAndUnloadTakesItsHooksOut()
    {
        Start(Floor + "player 40 160\nParralaxMappack/Mark 0 0\ntouchSwitch 40 150", hyperline: null);
        Assert.False(ParralaxOverchargeModule.Settings.showMeter);
        Assert.NotNull(ParralaxOverchargeModule.Session);
        Assert.NotNull(ParralaxOverchargeModule.SaveData);
        Assert.Equal("ParralaxMappack/BoosterDash", Player.StateMachine.GetStateName(WaterBooster.CustomPlayerState));
        Assert.Equal(6, Host.Level.Particles.Emitted.Count);

        Host.Dispose();
        Host.Level.Add(new TouchSwitch(new Vector2(40, 150)));
        Host.Step();
        // The marked level's 6 particles plus 26 from the switch added after unloading make 32.
        Assert.Equal(32, Host.Level.Particles.Emitted.Count);
    }
}
