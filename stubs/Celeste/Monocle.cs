// Stand-in for Monocle, the game's engine (not rebuilt): scenes, entities, components, colliders, coroutines and
// state machines do the plain thing from their own state; drawing and particles are recorded in lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Celeste;
using Microsoft.Xna.Framework;

namespace Monocle;

public static class Engine
{
    public static Scene Scene;
    /// <summary>
    /// Fixed at one sixtieth of a second here, unlike Monocle, which sets it each frame from the
    /// elapsed time and the time rate.
    /// </summary>
    public static float DeltaTime = 1f / 60f;
    public static float FreezeTimer;
    public static readonly Pooler Pooler = new();

    /// <summary>One frame: the buttons update, then a running freeze counts down, or else the scene updates.</summary>
    public static void Update()
    {
        VirtualButton.UpdateAll();
        if (FreezeTimer > 0f)
            FreezeTimer = Math.Max(FreezeTimer - DeltaTime, 0f);
        else
            Scene?.Update();
    }
}

public class Pooler
{
    /// <summary>
    /// Always a new object here, unlike Monocle's pooler, which hands back a queued instance of a
    /// pooled type when it has one.
    /// </summary>
    public T Create<T>() where T : new() => new();
}

public class Scene
{
    public readonly Tracker Tracker = new();
    public readonly List<Entity> Entities = new();
    public float TimeActive;
    private readonly List<Entity> toAdd = new(), toRemove = new();

    public void Add(Entity entity) => toAdd.Add(entity);

    public void Remove(Entity entity) => toRemove.Add(entity);

    public virtual void Update()
    {
        while (toAdd.Count > 0 || toRemove.Count > 0)
        {
            Entity[] removed = toRemove.ToArray(), added = toAdd.ToArray();
            toRemove.Clear();
            toAdd.Clear();
            foreach (Entity e in removed.Where(Entities.Remove))
            {
                Tracker.Track(e, false);
                e.Removed(this);
            }
            foreach (Entity e in added)
            {
                Entities.Add(e);
                Tracker.Track(e, true);
                e.Added(this);
            }
            foreach (Entity e in added)
                e.Awake(this);
        }
        TimeActive += Engine.DeltaTime;
        foreach (Entity e in Entities.ToArray())
            e.Update();
    }

    public void Render()
    {
        // Entities render in list order with Depth ignored, unlike Monocle, which renders them
        // sorted by depth.
        foreach (Entity e in Entities.Where(e => e.Visible).ToArray())
            e.Render();
    }

    public bool OnInterval(float interval) =>
        (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);
}

public class Entity
{
    public Vector2 Position;
    public Scene Scene;
    public int Depth;
    public int Tag;
    public bool Visible = true, Collidable = true;
    public readonly List<Component> Components = new();
    private Collider collider;

    public Entity(Vector2 position) => Position = position;

    public Entity() { }

    public Collider Collider
    {
        get => collider;
        set => (collider = value)?.Entity = this;
    }

    public float Width => collider?.Width ?? 0f;
    public float Height => collider?.Height ?? 0f;
    public float Left => Position.X + (collider?.Offset.X ?? 0f);
    public float Top => Position.Y + (collider?.Offset.Y ?? 0f);
    public float Right => Left + Width;
    public float Bottom => Top + Height;
    public Vector2 TopLeft => new(Left, Top);
    public Vector2 TopRight => new(Right, Top);
    public Vector2 BottomLeft => new(Left, Bottom);
    public Vector2 BottomRight => new(Right, Bottom);
    public Vector2 BottomCenter => new(Left + Width / 2f, Bottom);
    public Vector2 Center => new(Left + Width / 2f, Top + Height / 2f);

    public virtual void Added(Scene scene) => Scene = scene;

    public virtual void Awake(Scene scene) { }

    public virtual void Removed(Scene scene) => Scene = null;

    public virtual void Update()
    {
        foreach (Component c in Components.ToArray())
            if (c.Entity == this)
                c.Update();
    }

    public virtual void Render()
    {
        foreach (Component c in Components.Where(c => c.Visible).ToArray())
            c.Render();
    }

    public void Add(Component component)
    {
        if (Components.Contains(component)) return;
        Components.Add(component);
        component.Entity = this;
        Scene?.Tracker.Track(component, true);
    }

    public void Remove(Component component)
    {
        if (Components.Remove(component))
            Scene?.Tracker.Track(component, false);
        component.Entity = null;
    }

    public void RemoveSelf() => Scene?.Remove(this);

    public T SceneAs<T>() where T : Scene => Scene as T;

    public bool CollideCheck(Entity other) =>
        other != this && other.Collidable && collider != null && other.collider != null && collider.Collide(other.collider);

    public bool CollideCheck<T>() where T : Entity => CollideCheck<T>(Position);

    public bool CollideCheck<T>(Vector2 at) where T : Entity => CollideAll<T>(at).Count > 0;

    public List<Entity> CollideAll<T>(Vector2 at) where T : Entity => CollideAll<T>(at, new List<Entity>());

    public List<Entity> CollideAll<T>(Vector2 at, List<Entity> into) where T : Entity
    {
        Vector2 was = Position;
        Position = at;
        into.Clear();
        into.AddRange(Scene.Tracker.Entities[typeof(T)].Where(CollideCheck));
        Position = was;
        return into;
    }
}

public class Component
{
    public Entity Entity;
    public bool Visible = true;

    public Scene Scene => Entity?.Scene;

    public virtual void Update() { }

    public virtual void Render() { }

    public void RemoveSelf() => Entity?.Remove(this);
}

[AttributeUsage(AttributeTargets.Class)]
public class TrackedAttribute(bool inherited = false) : Attribute
{
    public readonly bool Inherited = inherited;
}

public class Tracker
{
    public readonly Dictionary<Type, List<Entity>> Entities = new();
    public readonly Dictionary<Type, List<Component>> Components = new();
    private readonly HashSet<Type> inherited = new();

    /// <summary>Every type of the loaded assemblies that are built against the stand-ins.</summary>
    public static IEnumerable<Type> ModTypes()
    {
        Assembly stubs = typeof(Tracker).Assembly;
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a == stubs || !a.IsDynamic && a.GetReferencedAssemblies().Any(n => n.Name == stubs.GetName().Name))
            .SelectMany(a => a.GetTypes());
    }

    public Tracker()
    {
        foreach (Type t in ModTypes())
        {
            if (t.GetCustomAttribute<TrackedAttribute>(false) is not { } tracked)
                continue;
            if (tracked.Inherited)
                inherited.Add(t);
            if (typeof(Component).IsAssignableFrom(t))
                Components[t] = new List<Component>();
            else
                Entities[t] = new List<Entity>();
        }
    }

    internal void Track(Entity entity, bool add)
    {
        Track(Entities, entity, add);
        foreach (Component c in entity.Components)
            Track(Components, c, add);
    }

    internal void Track(Component component, bool add) => Track(Components, component, add);

    private void Track<T>(Dictionary<Type, List<T>> lists, T item, bool add)
    {
        foreach ((Type type, List<T> list) in lists)
        {
            if (type != item.GetType() && !(inherited.Contains(type) && type.IsInstanceOfType(item)))
                continue;
            if (add)
                list.Add(item);
            else
                list.Remove(item);
        }
    }

    public T GetEntity<T>() where T : Entity => (T)Entities[typeof(T)].FirstOrDefault();

    public List<Entity> GetEntities<T>() where T : Entity => Entities[typeof(T)];

    public List<Component> GetComponents<T>() where T : Component => Components[typeof(T)];
}

public abstract class Collider
{
    public Entity Entity;

    /// <summary>Top left corner of the collider's box, relative to the entity.</summary>
    public abstract Vector2 Offset { get; }
    public abstract float Width { get; }
    public abstract float Height { get; }

    public Vector2 AbsoluteTopLeft => (Entity?.Position ?? Vector2.Zero) + Offset;

    public bool Collide(Collider other)
    {
        if (this is Circle a && other is Circle b)
            return Vector2.Distance(a.AbsoluteCenter, b.AbsoluteCenter) < a.Radius + b.Radius;
        if (this is Circle || other is Circle)
        {
            Circle c = this as Circle ?? (Circle)other;
            Collider box = c == this ? other : this;
            Vector2 near = Vector2.Clamp(c.AbsoluteCenter, box.AbsoluteTopLeft, box.AbsoluteTopLeft + new Vector2(box.Width, box.Height));
            return Vector2.Distance(near, c.AbsoluteCenter) < c.Radius;
        }
        Vector2 p = AbsoluteTopLeft, q = other.AbsoluteTopLeft;
        return p.X < q.X + other.Width && q.X < p.X + Width && p.Y < q.Y + other.Height && q.Y < p.Y + Height;
    }
}

public class Hitbox(float width, float height, float x = 0f, float y = 0f) : Collider
{
    public override Vector2 Offset => new(x, y);
    public override float Width => width;
    public override float Height => height;
}

public class Circle(float radius) : Collider
{
    public readonly float Radius = radius;
    public override Vector2 Offset => new(-Radius, -Radius);
    public override float Width => Radius * 2f;
    public override float Height => Radius * 2f;
    public Vector2 AbsoluteCenter => Entity?.Position ?? Vector2.Zero;
}

public static class Calc
{
    public static Random Random = new();

    public static float Approach(float val, float target, float maxMove) =>
        val > target ? Math.Max(val - maxMove, target) : Math.Min(val + maxMove, target);

    public static float LerpClamp(float value1, float value2, float lerp) => MathHelper.Lerp(value1, value2, MathHelper.Clamp(lerp, 0f, 1f));

    public static float Range(this Random random, float min, float max) => min + random.NextSingle() * (max - min);

    public static int Range(this Random random, int min, int max) => min + random.Next(max - min);

    public static Vector2 Range(this Random random, Vector2 min, Vector2 max) => new(random.Range(min.X, max.X), random.Range(min.Y, max.Y));

    public static T Choose<T>(this Random random, params T[] choices) => choices[random.Next(choices.Length)];

    public static Vector2 AngleToVector(float angleRadians, float length) => new Vector2(MathF.Cos(angleRadians), MathF.Sin(angleRadians)) * length;

    public static Vector2 SafeNormalize(this Vector2 vec) => vec == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(vec);

    public static float Angle(this Vector2 vector) => MathF.Atan2(vector.Y, vector.X);
}

/// <summary>Steps an IEnumerator: null waits a frame, a float waits that many seconds.</summary>
public class Coroutine : Component
{
    private IEnumerator routine;
    private float waitTimer;
    private readonly bool removeOnComplete;

    public Coroutine(IEnumerator routine, bool removeOnComplete = true)
    {
        this.routine = routine;
        this.removeOnComplete = removeOnComplete;
        Visible = false;
    }

    internal void Replace(IEnumerator next)
    {
        routine = next;
        waitTimer = 0f;
    }

    public override void Update()
    {
        if (waitTimer > 0f)
        {
            waitTimer -= Engine.DeltaTime;
            return;
        }
        IEnumerator current = routine;
        bool more = current?.MoveNext() ?? true;
        if (routine != current)
            return; // replaced while it ran
        if (more)
            waitTimer = current?.Current is float f ? f : 0f;
        else
        {
            routine = null;
            if (removeOnComplete)
                RemoveSelf();
        }
    }
}

public class StateMachine : Component
{
    private readonly List<Func<int>> updates = new();
    private readonly List<Func<IEnumerator>> coroutines = new();
    private readonly List<Action> begins = new(), ends = new();
    private readonly List<string> names = new();
    private readonly Coroutine coroutine = new(null, false);
    private int state = -1;

    public int PreviousState { get; private set; }

    public StateMachine(int maxStates = 10)
    {
        for (int i = 0; i < maxStates; i++)
            AddState(null, null);
        Visible = false;
    }

    public int State
    {
        get => state;
        set
        {
            if (value != state)
                ForceState(value);
        }
    }

    public void ForceState(int toState)
    {
        PreviousState = state;
        state = toState;
        if (PreviousState >= 0)
            ends[PreviousState]?.Invoke();
        begins[state]?.Invoke();
        coroutine.Replace(coroutines[state]?.Invoke());
    }

    public void SetCallbacks(int state, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null)
    {
        updates[state] = onUpdate;
        coroutines[state] = coroutine;
        begins[state] = begin;
        ends[state] = end;
    }

    /// <summary>Loader addition: a new named state after the others; returns its index.</summary>
    public int AddState(string name, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null)
    {
        names.Add(name);
        updates.Add(null);
        this.coroutines.Add(null);
        begins.Add(null);
        ends.Add(null);
        SetCallbacks(names.Count - 1, onUpdate, coroutine, begin, end);
        return names.Count - 1;
    }

    public string GetStateName(int state) => state >= 0 && state < names.Count ? names[state] ?? state.ToString() : state.ToString();

    public override void Update()
    {
        if (state >= 0 && updates[state] != null)
            State = updates[state]();
        coroutine.Update();
    }
}

public class MTexture(string path)
{
    public readonly string Path = path;
}

/// <summary>The images under Graphics/Atlases/&lt;name&gt;/ beside the DLL.</summary>
public class Atlas(string name)
{
    public MTexture this[string id]
    {
        get
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Graphics", "Atlases", name, id + ".png");
            return File.Exists(file) ? new MTexture(file) : throw new FileNotFoundException("No texture " + id, file);
        }
    }
}

/// <summary>The sprites of Graphics/Sprites.xml beside the DLL.</summary>
public class SpriteBank
{
    private XElement xml;

    public Sprite Create(string id)
    {
        xml ??= XElement.Load(Path.Combine(AppContext.BaseDirectory, "Graphics", "Sprites.xml"));
        XElement e = xml.Element(id) ?? throw new KeyNotFoundException("No sprite " + id);
        var sprite = new Sprite();
        foreach (XElement anim in e.Elements())
            sprite.Animations[(string)anim.Attribute("id")] = GFX.Game[(string)e.Attribute("path") + (string)anim.Attribute("path") + "00"];
        return sprite;
    }
}

public class Sprite : Component
{
    public readonly Dictionary<string, MTexture> Animations = new();
    public Vector2 Position;
    public Vector2 Scale = Vector2.One;
    public Color Color = Color.White;
    public string CurrentAnimationID = "";

    public Vector2 RenderPosition
    {
        get => (Entity?.Position ?? Vector2.Zero) + Position;
        set => Position = value - (Entity?.Position ?? Vector2.Zero);
    }

    public void Play(string id, bool restart = false, bool randomizeFrame = false)
    {
        if (!Animations.ContainsKey(id))
            throw new KeyNotFoundException("No animation " + id);
        // restart and randomizeFrame are ignored and no frames advance, unlike Monocle's Sprite,
        // which animates and can restart or start on a random frame.
        CurrentAnimationID = id;
    }
}

public class ParticleType
{
    public enum FadeModes { None, Late }
    public enum RotationModes { None, SameAsDirection }

    public MTexture Source;
    public Color Color = Color.White;
    public float LifeMin, LifeMax, Size, Direction, DirectionRange, SpeedMin, SpeedMax, Friction, SpinMin, SpinMax;
    public Vector2 Acceleration;
    public bool ScaleOut;
    public FadeModes FadeMode;
    public RotationModes RotationMode;

    public ParticleType() { }

    public ParticleType(ParticleType copy)
    {
        foreach (FieldInfo f in typeof(ParticleType).GetFields())
            f.SetValue(this, f.GetValue(copy));
    }
}

/// <summary>Records each particle emitted: its type, position and direction.</summary>
public class ParticleSystem
{
    public readonly List<(ParticleType Type, Vector2 Position, float Direction)> Emitted = new();

    public void Emit(ParticleType type, Vector2 position, float direction) => Emitted.Add((type, position, direction));

    public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange, float direction)
    {
        for (int i = 0; i < amount; i++)
            Emit(type, position + Calc.Random.Range(-positionRange, positionRange), direction);
    }
}

/// <summary>Records what is drawn: the kind, two points (a rectangle's corner and size) and the colour.</summary>
public static class Draw
{
    public static readonly List<(string Kind, Vector2 A, Vector2 B, Color Color)> Calls = new();

    public static void Rect(float x, float y, float width, float height, Color color) => Calls.Add(("rect", new(x, y), new(width, height), color));

    public static void Line(Vector2 start, Vector2 end, Color color) => Line(start, end, color, 1f);

    /// <summary>
    /// The thickness is dropped from the record, unlike Monocle's Draw.Line, which draws with it.
    /// </summary>
    public static void Line(Vector2 start, Vector2 end, Color color, float thickness) => Calls.Add(("line", start, end, color));
}

/// <summary>
/// A button the host presses: Pressed is true on the press's frame and, buffered, for the next 0.08 s of frames,
/// frozen or not.
/// </summary>
public class VirtualButton
{
    private static readonly List<VirtualButton> all = new();
    private int framesSincePress = int.MaxValue;
    private bool buffered;

    public VirtualButton() => all.Add(this);

    public bool Pressed => framesSincePress == 0 || (buffered && framesSincePress > 0);

    public void Press()
    {
        framesSincePress = -1;
        buffered = true;
    }

    internal static void UpdateAll()
    {
        foreach (VirtualButton b in all.Where(b => b.framesSincePress != int.MaxValue))
        {
            b.framesSincePress++;
            b.buffered &= b.framesSincePress * Engine.DeltaTime <= 0.08f;
        }
    }

    public void ConsumeBuffer() => buffered = false;

    public void ConsumePress()
    {
        buffered = false;
        framesSincePress = int.MaxValue;
    }
}

public class VertexLight(Vector2 position, Color color, float alpha, int startFade, int endFade) : Component
{
    public Vector2 Position = position;
    public Color Color = color;
    public float Alpha = alpha, StartRadius = startFade, EndRadius = endFade;
}

public class TileGrid : Component
{
}
