// Stand-in for FrostHelper (that mod cannot be had here): its module registers the "Custom Boost" player state, its
// yellow booster puts a touching player in that state, and its lightning renderer draws a region's white border.
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace FrostHelper;

public class FrostHelperModule : EverestModule
{
    public static int CustomBoostState;

    public override void Load() => Everest.Events.Player.OnRegisterStates += AddStates;

    public override void Unload() => Everest.Events.Player.OnRegisterStates -= AddStates;

    private static void AddStates(Player player) => CustomBoostState = player.AddState("Custom Boost", CustomBoostUpdate);

    /// <summary>Held in the booster until a dash press starts the normal dash.</summary>
    private static int CustomBoostUpdate(Player player)
    {
        player.Speed = Vector2.Zero;
        if (!Input.Dash.Pressed)
            return CustomBoostState;
        Input.Dash.ConsumeBuffer();
        return Player.StDash;
    }
}

/// <summary>Takes a touching player into the Custom Boost state, then rests for a second.</summary>
[CustomEntity("FrostHelper/YellowBooster")]
public class YellowBooster : Entity
{
    private float cooldown;

    public YellowBooster(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Circle(10f);

    public override void Update()
    {
        base.Update();
        Player player = Scene.Tracker.GetEntity<Player>();
        if ((cooldown -= Engine.DeltaTime) > 0f || player == null || !CollideCheck(player))
            return;
        cooldown = 1f;
        player.StateMachine.State = FrostHelperModule.CustomBoostState;
    }
}

[CustomEntity("FrostHelper/CustomLightning")]
public class CustomLightningRenderer : Entity
{
    public CustomLightningRenderer(EntityData data, Vector2 offset) : base(data.Position + offset) => Collider = new Hitbox(data.Width, data.Height);

    public override void Render() => OnRenderBloom();

    private void OnRenderBloom()
    {
        Vector2[] corners = [TopLeft, TopRight, BottomRight, BottomLeft];
        for (int i = 0; i < 4; i++)
            Draw.Line(corners[i], corners[(i + 1) % 4], Color.White);
    }
}
