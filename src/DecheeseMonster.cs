/*
 * Ties a session flag to a charge meter. While the flag is set, the level's VoltageScale is active
 * and its charge drives a flashing light on the player, recoloured hair and sprite, and a 16-tick
 * ring drawn round the player. Clearing the flag completes the scale and undoes the flash. Flash
 * state sits in static fields so the Player.Render hook and the optional Hyperline hair-colour
 * hook can read it; both act only when an OverchargeMark is in the scene. Strike kills the player
 * with a lightning bolt redrawn for half a second.
 */
using Celeste.Mod.Entities;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.RuntimeDetour;
using System;
using System.Reflection;

namespace Celeste.Mod.ParralaxOvercharge;

[CustomEntity("ParralaxMappack/DecheeseMonster")]
[Tracked(true)]
public class DecheeseMonster : Entity
{
    private static float FlashTime;
    private static Color currentColor;
    private const float scaleFlashLimit = 0.5f;
    private const float maxOpacityMult = 0.75f;
    private PlayerSpriteMode savedMode;
    private static float flashTimer = 0f, nextFlashTimer = 0f;
    private VertexLight flashingLight;
    private const int ChargedPoints = 16;
    private static Hook setFlashColor;
    private string flag;
    private float scaleMaxVal;
    private const float ApproachDist = 60f;
    private const float ApproachSpeed = 20f;

    private bool prevActive;
    private bool active;

    private static Color StartFlashColor = new(255, 223, 82), EndFlashColor = new(140, 151, 194),
        CriticalFlashColor = new(207, 245, 255);

    private static Vector2 PlayerOffset = new(0, -3);

    public DecheeseMonster(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        flag = data.String("Flag", "");
        // MaxValue defaults to 20 and is passed to each VoltageScale this entity creates.
        scaleMaxVal = data.Float("MaxValue", ApproachSpeed);
        Depth = -15000;
    }

    public static void Load()
    {
        On.Celeste.Player.Render += DefaultHairFlash;
    }

    public static void Unload()
    {
        On.Celeste.Player.Render -= DefaultHairFlash;
        if (ParralaxOverchargeModule.HyperlineLoaded) UnloadHyperLineHook();
    }

    public static void LoadHyperLineHook()
    {
        setFlashColor = new Hook(typeof(Hyperline.Hyperline).GetMethod("GetHairColor"), SetFlashHairColor);
    }

    public static void UnloadHyperLineHook()
    {
        setFlashColor.Dispose();
    }

    /// <summary>
    /// Replaces Hyperline's hair colour with the flash colour during a flash in a scene with an
    /// OverchargeMark. Otherwise it falls through to Hyperline's own result.
    /// </summary>
    private static Color SetFlashHairColor(Func<On.Celeste.PlayerHair.orig_GetHairColor, PlayerHair, int, Color> orig,
        On.Celeste.PlayerHair.orig_GetHairColor origOrig, PlayerHair origSelf, int origIndex)
    {
        if (origSelf?.Scene?.Tracker?.GetEntity<OverchargeMark>() != null && flashTimer > 0f)
        {
            return currentColor;
        }

        return orig(origOrig, origSelf, origIndex);
    }

    private static void DefaultHairFlash(On.Celeste.Player.orig_Render orig, Player self)
    {
        if (self.Scene.Tracker.GetEntity<OverchargeMark>() != null && flashTimer > 0f)
        {
            self.Hair.Color = currentColor;
            self.Sprite.Color = currentColor;
        }

        orig(self);
    }

    /// <summary>
    /// Each frame this runs down both timers and restores the saved sprite mode once a flash ends.
    /// From half charge on, it starts a new flash whenever nextFlashTimer runs out. FlashTime falls
    /// from 0.25 at 50% to 0.05 at 100%; at 75% it is 0.15, so the player flashes for 0.15 seconds
    /// out of every 0.3.
    /// </summary>
    private void UpdateFlash(Player player)
    {
        if (vs == null)
        {
            flashTimer = 0f;
            nextFlashTimer = 0f;
            return;
        }

        if (flashTimer > 0f)
            flashTimer -= Engine.DeltaTime;
        if (nextFlashTimer > 0f)
            nextFlashTimer -= Engine.DeltaTime;

        if (flashTimer <= 0f && player.Sprite.Mode == PlayerSpriteMode.Playback)
            player.ResetSprite(savedMode);

        float percentCharged = vs.timer / vs.MaxTime;
        if (percentCharged >= scaleFlashLimit)
        {
            FlashTime = Calc.LerpClamp(0.25f, 0.05f, (percentCharged - scaleFlashLimit) / scaleFlashLimit);
            if (nextFlashTimer <= 0)
            {
                savedMode = player.Sprite.Mode;
                player.ResetSprite(PlayerSpriteMode.Playback);
                flashTimer = FlashTime;
                nextFlashTimer = FlashTime * 2f;
            }

            // The blend uses the raw charge fraction, so at 50% the colour is already halfway
            // between start and end. Within half a second of MaxTime it switches to the critical
            // colour.
            currentColor = Color.Lerp(StartFlashColor, EndFlashColor, percentCharged);
            if (vs.MaxTime - vs.timer < 0.5f) currentColor = CriticalFlashColor;
            flashingLight.Color = currentColor;
        }
        else
        {
            flashTimer = 0f;
        }

        // The light grows linearly with charge: at 50% its radii are 8 and 32 and its alpha factor
        // is 2.5.
        flashingLight.Alpha = percentCharged * 5f;
        flashingLight.StartRadius = percentCharged * 16;
        flashingLight.EndRadius = percentCharged * 64;
    }

    private void CompleteFlash()
    {
        flashTimer = 0f;
        Player p = Scene.Tracker.GetEntity<Player>();
        if (p != null && p.Sprite.Mode == PlayerSpriteMode.Playback)
            p.ResetSprite(savedMode);
    }

    private VoltageScale vs => Scene?.Tracker?.GetEntity<VoltageScale>();

    /// <summary>
    /// Keeps one VoltageScale per scene by removing existing ones before adding a fresh one, and
    /// clears the flag so each load starts inactive.
    /// </summary>
    public override void Added(Scene scene)
    {
        base.Added(scene);
        if (scene.Tracker.GetEntity<VoltageScale>() != null)
        {
            foreach (VoltageScale entity in scene.Tracker.GetEntities<VoltageScale>())
            {
                entity.RemoveSelf();
            }
        }

        (scene as Level)!.Session.SetFlag(flag, false);
        scene.Add(new VoltageScale(scaleMaxVal));
        flashTimer = nextFlashTimer = 0f;
    }

    public override void Awake(Scene scene)
    {
        base.Awake(scene);
        Player e = scene.Tracker.GetEntity<Player>();
        if (e != null) e.Add(flashingLight = new VertexLight(e.Center - e.Position, StartFlashColor, 0, 8, 24));
    }

    public override void Update()
    {
        base.Update();
        active = SceneAs<Level>().Session.GetFlag(flag);
        // Acts only on flag edges. Setting the flag activates the scale, creating one if needed;
        // clearing it completes the scale, restores the sprite mode and removes the light.
        if (active && !prevActive)
        {
            if (vs == null)
            {
                VoltageScale scale = new VoltageScale(scaleMaxVal);
                Scene.Add(scale);
                scale.Activate();
            }
            else vs.Activate();
            // Clearing the flag takes the light off the player; adding it while it is on does nothing.
            Scene.Tracker.GetEntity<Player>()?.Add(flashingLight);
        }
        else if (!active && prevActive)
        {
            vs.Complete();
            CompleteFlash();
            flashingLight.RemoveSelf();
        }

        if (active)
        {
            Player p = Scene.Tracker.GetEntity<Player>();
            if (p != null) UpdateFlash(p);
        }

        prevActive = SceneAs<Level>().Session.GetFlag(flag);

        if (lightningTimer > 0f)
        {
            lightningTimer -= Engine.DeltaTime;
            if (Scene.OnInterval(0.05f))
                GenerateLightining(deathPos, Calc.Range(Random.Shared, 2, 5));
        }
    }

    private float lightningTimer = 0f;

    /// <summary>
    /// Holds the bolt for 0.5 seconds at the death spot: the feet on the ground, the centre in the
    /// air. Update regenerates the bolt there every 0.05 seconds. The death direction runs from the
    /// second-to-last node, the one just above the player, to the player's centre.
    /// </summary>
    public void Strike(Player player)
    {
        lightningTimer = 0.5f;
        deathPos = player.onGround ? player.BottomCenter : player.Center;
        int nodeAmount = Calc.Range(Random.Shared, 2, 5);
        GenerateLightining(player.Position, nodeAmount);
        Audio.Play("event:/new_content/game/10_farewell/lightning_strike");
        player.Die(Calc.SafeNormalize(player.Center - lightningNodes[nodeAmount - 2]));
    }

    private Vector2[] lightningNodes;
    private Vector2 deathPos;

    /// <summary>
    /// Splits the height from the level top down to playerPos into nodeAmount bands, one node per
    /// band, each jittered up to 20 pixels either side of the player's X. The first node is lifted
    /// 64 pixels above the top and the last is the player position. For example, 3 nodes with the
    /// player 150 below the top give bands 50 tall.
    /// </summary>
    private void GenerateLightining(Vector2 playerPos, int nodeAmount)
    {
        lightningNodes = new Vector2[nodeAmount];
        int top = SceneAs<Level>().Bounds.Top;
        int diff = Math.Abs((int)(top - playerPos.Y) / nodeAmount);
        for (int i = 0; i < nodeAmount; i++)
        {
            lightningNodes[i] = new Vector2(
                Calc.Range(Random.Shared, playerPos.X - ApproachSpeed, playerPos.X + ApproachSpeed),
                Calc.Range(Random.Shared, top + (diff * i), top + (diff * (i + 1))));
        }

        lightningNodes[0].Y = top - 64;
        lightningNodes[nodeAmount - 1] = playerPos;
    }

    public override void Removed(Scene scene)
    {
        CompleteFlash();
        flashingLight.RemoveSelf();
        base.Removed(scene);
    }

    public override void Render()
    {
        base.Render();
        if (lightningTimer > 0f)
        {
            // Segments get thinner toward the player: with 4 nodes the widths are 4, 3 and 2.
            for (int i = 0; i < lightningNodes.Length - 1; i++)
            {
                Draw.Line(lightningNodes[i], lightningNodes[i + 1], Color.White, lightningNodes.Length - i);
            }
        }
        else if (vs != null)
        {
            if (Scene.Tracker.GetEntity<Player>()?.Center is not { } v) return;
            // Spreads the charge over 16 ticks of up to 1 each. At 40% the charge is 6.4, so six
            // ticks are full, the seventh is 0.4 and the rest are empty, drawn with zero length
            // and 0.3 alpha.
            float charge = vs.timer / vs.MaxTime * ChargedPoints;
            for (int i = 0; i < ChargedPoints; i++)
            {
                float fill = Math.Min(charge, 1f);
                // Each tick steps one sixteenth of a turn, starting straight up.
                float a = 0.3926991f * i - MathF.PI / 2f;
                Draw.Line(v + PlayerOffset + Calc.AngleToVector(a, 10 + fill * 1), v + PlayerOffset + Calc.AngleToVector(a, 10 + fill * 4), Color.White * (0.3f + fill * 0.3f));
                charge -= fill;
            }
        }
    }
}
