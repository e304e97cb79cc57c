// Stand-in for VivHelper's refill wall (that mod cannot be had here): a player inside it with dashes to refill gets
// them back, and its refill routine freezes the game for a moment.
using System.Collections;
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace VivHelper.Entities;

[CustomEntity("VivHelper/RefillWall")]
public class RefillWall : Entity
{
    public RefillWall(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);

    public override void Update()
    {
        base.Update();
        Player player = Scene.Tracker.GetEntity<Player>();
        if (player != null && CollideCheck(player) && player.RefillDash())
            Add(new Coroutine(RefillRoutine(player)));
    }

    private IEnumerator RefillRoutine(Player player)
    {
        global::Celeste.Celeste.Freeze(0.05f);
        yield break;
    }
}
