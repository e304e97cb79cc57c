// Stand-in for the game Celeste (not rebuilt): levels, sessions, solids, actors and the few game objects the mod
// touches, each doing the plain thing from its own state; sounds, shakes and effects are recorded in lists.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class Celeste
{
    public static void Freeze(float time) => Engine.FreezeTimer = Math.Max(Engine.FreezeTimer, time);
}

public class Level : Scene
{
    public Session Session = new();
    /// <summary>
    /// A fixed 320 by 180 room at the origin, so LoadCustomEntity always passes a zero offset; the
    /// game takes a level's bounds from its map data.
    /// </summary>
    public Rectangle Bounds = new(0, 0, 320, 180);
    public ParticleSystem Particles = new(), ParticlesFG = new();
    public readonly List<Vector2> Shakes = new();

    public void DirectionalShake(Vector2 dir) => Shakes.Add(dir);

    /// <summary>Builds the entity whose CustomEntity id is the data's name; false when no type has that id.</summary>
    public static bool LoadCustomEntity(EntityData data, Level level)
    {
        Type type = Tracker.ModTypes().FirstOrDefault(t => t.GetCustomAttribute<CustomEntityAttribute>()?.IDs.Contains(data.Name) == true);
        if (type == null)
            return false;
        Vector2 offset = new(level.Bounds.Left, level.Bounds.Top);
        ConstructorInfo withId = type.GetConstructor([typeof(EntityData), typeof(Vector2), typeof(EntityID)]);
        level.Add((Entity)(withId != null ? withId.Invoke([data, offset, new EntityID()]) : Activator.CreateInstance(type, data, offset)));
        return true;
    }
}

public class Session
{
    private readonly HashSet<string> flags = new();
    public int Dashes;

    public void SetFlag(string flag, bool setTo = true)
    {
        if (setTo)
            flags.Add(flag);
        else
            flags.Remove(flag);
    }

    public bool GetFlag(string flag) => flags.Contains(flag);
}

public class SaveData
{
    public static SaveData Instance = new();
    public Assists Assists;
}

public struct Assists
{
    public bool SuperDashing, Invincible;
}

public enum Stat { DASHES }

public static class Stats
{
    public static readonly Dictionary<Stat, int> Counts = new();

    public static void Increment(Stat stat) => Counts[stat] = Counts.GetValueOrDefault(stat) + 1;
}

/// <summary>No sound bank here: each sound played is recorded.</summary>
public static class Audio
{
    public static readonly List<string> Played = new();

    public static void Play(string path) => Played.Add(path);

    /// <summary>
    /// The position is not recorded, and neither overload returns the started event instance as the
    /// game's Audio.Play does.
    /// </summary>
    public static void Play(string path, Vector2 position) => Played.Add(path);
}

public static class Tags
{
    public const int HUD = 1;
}

public static class GFX
{
    public static readonly Atlas Game = new("Gameplay");
    public static readonly SpriteBank SpriteBank = new();
    public static readonly Autotiler FGAutotiler = new();
}

public class Autotiler
{
    public class Generated
    {
        public TileGrid TileGrid = new();
    }

    /// <summary>
    /// Always an empty grid, whatever the id and size, unlike the game's autotiler, which builds
    /// the tiles.
    /// </summary>
    public Generated GenerateBox(char id, int tilesX, int tilesY) => new();
}

public struct CollisionData
{
    public Vector2 Direction;
    public Platform Hit;
}

public enum DashCollisionResults { Rebound, NormalCollision }

public delegate DashCollisionResults DashCollision(Player player, Vector2 direction);

[Tracked(true)]
public abstract class Platform(Vector2 position) : Entity(position)
{
    public DashCollision OnDashCollide;
    public int SurfaceSoundIndex = 8;

    public int GetLandSoundIndex(Entity entity) => SurfaceSoundIndex;

    public int GetWallSoundIndex(Player player, int side) => SurfaceSoundIndex;
}

[Tracked(true)]
public class Solid : Platform
{
    public Solid(Vector2 position, float width, float height, bool safe) : base(position) => Collider = new Hitbox(width, height);
}

/// <summary>Blocks only what comes down onto it from above.</summary>
[Tracked(true)]
public class JumpThru : Platform
{
    public JumpThru(Vector2 position, int width, bool safe) : base(position) => Collider = new Hitbox(width, 5f);
}

public class Actor(Vector2 position) : Entity(position)
{
    private Vector2 remainder;

    public Vector2 LiftBoost => Vector2.Zero; // nothing carries an actor in the stand-in

    public bool MoveH(float moveH, Action<CollisionData> onCollide = null) => MoveHExact(TakeWholePixels(ref remainder.X, moveH), onCollide);

    public bool MoveV(float moveV, Action<CollisionData> onCollide = null) => MoveVExact(TakeWholePixels(ref remainder.Y, moveV), onCollide);

    /// <summary>Adds the move to what is left over and takes out the whole pixels, keeping the rest.</summary>
    private static int TakeWholePixels(ref float remainder, float move)
    {
        remainder += move;
        int whole = (int)Math.Round(remainder);
        remainder -= whole;
        return whole;
    }

    public bool MoveHExact(int move, Action<CollisionData> onCollide = null) => MoveExact(Vector2.UnitX, move, onCollide);

    public bool MoveVExact(int move, Action<CollisionData> onCollide = null) => MoveExact(Vector2.UnitY, move, onCollide);

    /// <summary>Pixel steps that stop at a solid, or at a jump-through when stepping down onto it.</summary>
    private bool MoveExact(Vector2 axis, int move, Action<CollisionData> onCollide)
    {
        Vector2 step = axis * Math.Sign(move);
        for (; move != 0; move -= Math.Sign(move))
        {
            Platform hit = (Platform)CollideAll<Solid>(Position + step).FirstOrDefault()
                ?? (step.Y > 0 ? CollideAll<JumpThru>(Position + step).Cast<Platform>().FirstOrDefault(j => !CollideCheck(j)) : null);
            if (hit != null)
            {
                onCollide?.Invoke(new CollisionData { Direction = step, Hit = hit });
                return true;
            }
            Position += step;
        }
        return false;
    }
}

public enum PlayerSpriteMode { Madeline, MadelineAsBadeline, Playback }

public enum Facings { Right = 1, Left = -1 }

public class PlayerSprite(PlayerSpriteMode mode) : Sprite
{
    public PlayerSpriteMode Mode = mode;
}

public class PlayerHair : Component
{
    public Color Color = Color.Red;

    public Color GetHairColor(int index) => Color;
}

public static class Input
{
    public static readonly VirtualButton Dash = new(), CrouchDash = new(), Jump = new();
    public static Vector2 Aim;
    public static bool GrabCheck;

    public static bool CrouchDashPressed => CrouchDash.Pressed;
}

[Tracked]
public class DashListener(Action<Vector2> onDash) : Component
{
    public Action<Vector2> OnDash = onDash;
}

public static class SurfaceIndex
{
    public static Platform GetPlatformByPriority(List<Entity> platforms) => platforms.OfType<Platform>().FirstOrDefault();
}

/// <summary>The stand-in has no climb blockers.</summary>
public static class ClimbBlocker
{
    public static bool Check(Scene scene, Entity entity, Vector2 at) => false;
}

public static class SlashFx
{
    /// <summary>
    /// Empty here; the game's SlashFx.Burst adds a slash effect entity to the scene, so none
    /// appears in the host's added list.
    /// </summary>
    public static void Burst(Vector2 position, float direction) { }
}

public static class Dust
{
    public static void Burst(Vector2 position, float direction, int count, ParticleType particleType) { }
}

public class Debris : Entity
{
    public Debris Init(Vector2 position, char tileset)
    {
        Position = position;
        return this;
    }

    public Debris BlastFrom(Vector2 from) => this;
}

public class LightOcclude(float alpha) : Component
{
    public float Alpha = alpha;
}

public class TileInterceptor(TileGrid grid, bool highPriority) : Component
{
    public TileGrid Grid = grid;
}

public class EntityData
{
    public string Name;
    public Vector2 Position;
    public int Width, Height;
    public Dictionary<string, object> Values = new();

    public string String(string key, string defaultValue = null) => Values.TryGetValue(key, out object v) ? v.ToString() : defaultValue;

    public float Float(string key, float defaultValue = 0f) =>
        Values.TryGetValue(key, out object v) ? Convert.ToSingle(v, System.Globalization.CultureInfo.InvariantCulture) : defaultValue;
}

public struct EntityID
{
}
