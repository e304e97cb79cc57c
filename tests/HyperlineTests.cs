/*
 * Checks how the meter's flash colours Hyperline hair. With a supported Hyperline the flash
 * overrides it only while the flash shows; with no Hyperline or an older one, only the default
 * flash paints the hair.
 */
using Celeste.Mod.ParralaxOvercharge;
using Xunit;

namespace Tests;

public class HyperlineTests : Play
{
    private const string Map = Floor + "player 40 160\nParralaxMappack/Mark 0 0\nParralaxMappack/DecheeseMonster 0 0 Flag=charge MaxValue=2";

    [Fact]
    public void WithHyperlineTheHairTakesTheFlashColourOnlyDuringAFlash()
    {
        Start(Map);
        Assert.True(ParralaxOverchargeModule.HyperlineLoaded);
        Host.Run("62 flag=charge");
        Assert.Equal(Player.Hair.Color, Player.Hair.GetHairColor(0));
        // After 62 frames the flash is on, so segment 0 shows the flash colour rather than
        // Hyperline's root.
        Assert.NotEqual(Hyperline.Hyperline.Root, Player.Hair.GetHairColor(0));
        Host.Run("15");
        Assert.Equal(Hyperline.Hyperline.Root, Player.Hair.GetHairColor(0));
        Assert.Equal(Hyperline.Hyperline.Tip, Player.Hair.GetHairColor(4));

        StepUntil(() => Player.Sprite.Mode == Celeste.PlayerSpriteMode.Playback);
        ParralaxOverchargeModule.Instance.Unload();
        Assert.Equal(Hyperline.Hyperline.Root, Player.Hair.GetHairColor(0));
    }

    [Fact]
    public void WithoutHyperlineOrWithAnOlderOneOnlyTheDefaultFlashPaintsTheHair()
    {
        // Null means no Hyperline, and 0.3.5 is below the 0.3.6 that Start loads by default.
        foreach (string hyperline in new[] { null, "0.3.5" })
        {
            Start(Map, hyperline);
            Assert.False(ParralaxOverchargeModule.HyperlineLoaded);
            Host.Run("62 flag=charge");
            Assert.NotEqual(Microsoft.Xna.Framework.Color.Red, Player.Hair.Color);
            Assert.Equal(hyperline == null ? Player.Hair.Color : Hyperline.Hyperline.Root, Player.Hair.GetHairColor(0));
        }
    }
}
