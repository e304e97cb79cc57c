/*
 * An entity with no behaviour of its own; the module's overcharge checks look only for its
 * presence in a scene.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using Celeste.Mod.ParralaxOvercharge;

namespace Celeste.Mod.ParralaxOvercharge;

[CustomEntity("ParralaxMappack/Mark")]
[Tracked(true)]
public class OverchargeMark(EntityData data, Vector2 offset) : Entity(data.Position + offset)
{
}
