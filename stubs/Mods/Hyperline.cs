// Stand-in for Hyperline (that mod cannot be had here): a module that colours each hair segment along its own
// gradient by hooking PlayerHair.GetHairColor.
using System;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;

namespace Hyperline;

public class Hyperline : EverestModule
{
    public static readonly Color Root = new(255, 0, 128), Tip = new(0, 128, 255);

    public Hyperline(Version version) => Metadata = new EverestModuleMetadata { Name = "Hyperline", Version = version };

    public override void Load() => On.Celeste.PlayerHair.GetHairColor += GetHairColor;

    public override void Unload() => On.Celeste.PlayerHair.GetHairColor -= GetHairColor;

    public static Color GetHairColor(On.Celeste.PlayerHair.orig_GetHairColor orig, PlayerHair self, int index) =>
        Color.Lerp(Root, Tip, Math.Clamp(index / 4f, 0f, 1f));
}
