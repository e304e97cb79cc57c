// Plays the host's part for the mod: registers the stand-in mods and then the mod, as the loader does, loads a map,
// steps frames with the input of a script and prints what happens on each frame.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.ParralaxOvercharge;
using FrostHelper;
using Microsoft.Xna.Framework;
using Monocle;

namespace Example;

/// <summary>
/// Keeps what the previous Step saw (entities, hair colour, draw count), so each Step reports only
/// the changes since the frame before; the engine, input and module list it drives are static, so
/// the constructor resets them and Dispose takes its modules back out.
/// </summary>
public class Host : IDisposable
{
    /// <summary>
    /// Made the engine's scene in the constructor, so Engine.Update in Step updates this level.
    /// </summary>
    public readonly Level Level = new();
    public int Frame;
    private readonly Action<string> print;
    private readonly List<EverestModule> modules = new();
    /// <summary>
    /// Starts empty, and LoadMap only queues entities through Level.Add, so the first Step, whose
    /// update moves them into Level.Entities, reports every loaded entity as added.
    /// </summary>
    private HashSet<Entity> lastEntities = new();
    /// <summary>
    /// Null at first, so the first frame with a player always reports its hair colour.
    /// </summary>
    private Color? lastHair;
    private int lastDraws;

    /// <summary>
    /// Null once no Player is tracked, which Step prints as "player dead".
    /// </summary>
    public Player Player => Level.Tracker.GetEntity<Player>();

    /// <param name="hyperline">The Hyperline version the player has installed, or null for none.</param>
    public Host(Action<string> print = null, string hyperline = "0.3.6")
    {
        this.print = print;
        // Engine, input and save data are static, so they are reset here; without this a new Host
        // could start inside a freeze left by an earlier one or with a buffered press still
        // counting.
        Engine.Scene = Level;
        Engine.FreezeTimer = 0f;
        SaveData.Instance = new SaveData();
        foreach (VirtualButton button in new[] { Input.Dash, Input.CrouchDash, Input.Jump })
            button.ConsumePress();
        // Register adds each module to Everest.Modules before its Load and Initialize run, so
        // ParralaxOverchargeModule, registered last, finds FrostHelper and, unless hyperline is
        // null, Hyperline already listed.
        modules.Add(new FrostHelperModule());
        if (hyperline != null)
            modules.Add(new Hyperline.Hyperline(new Version(hyperline)));
        modules.Add(new ParralaxOverchargeModule());
        foreach (EverestModule module in modules)
            Everest.Register(module);
    }

    /// <summary>One entity a line: <c>name x y key=value…</c>; <c>#</c> starts a comment.</summary>
    public void LoadMap(string map)
    {
        // Text after '#' is dropped and each line is trimmed, so comment lines, blank lines and
        // the carriage returns of CRLF files are skipped.
        foreach (string line in map.Split('\n').Select(l => l.Split('#')[0].Trim()).Where(l => l != ""))
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Name and both coordinates are required, and fewer than three words throws; "solid 0
            // 170 width=320 height=10" gives position (0,170), Width 320 and Height 10.
            var data = new EntityData { Name = words[0], Position = new Vector2(Number(words[1]), Number(words[2])) };
            // Split with a limit of 2, so "key=a=b" stores "a=b"; a word with no '=' has no
            // pair[1] and throws.
            foreach (string[] pair in words.Skip(3).Select(w => w.Split('=', 2)))
            {
                // width and height go to the EntityData fields, not Values, so they cannot be read
                // back by key; every other value stays a string for String and Float to convert.
                if (pair[0] == "width")
                    data.Width = (int)Number(pair[1]);
                else if (pair[0] == "height")
                    data.Height = (int)Number(pair[1]);
                else
                    data.Values[pair[0]] = pair[1];
            }
            // The four built-in names come first; any other name must match a CustomEntity id of a
            // loaded type, or loading stops with an exception.
            if (data.Name == "player")
                Level.Add(new Player(data.Position));
            else if (data.Name == "solid")
                Level.Add(new Solid(data.Position, data.Width, data.Height, true));
            else if (data.Name == "jumpThru")
                Level.Add(new JumpThru(data.Position, data.Width, true));
            else if (data.Name == "touchSwitch")
                Level.Add(new TouchSwitch(data.Position));
            else if (!Level.LoadCustomEntity(data, Level))
                throw new ArgumentException("Unknown entity: " + data.Name);
        }
    }

    /// <summary>One step of an input script: <c>frames words…</c>, run for that many frames.</summary>
    public void Run(string step)
    {
        string[] words = step.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return;
        // Aim and grab last only for the step that names them; presses, flags and the meter
        // setting carry over to later steps.
        Input.Aim = Vector2.Zero;
        Input.GrabCheck = false;
        foreach (string[] word in words.Skip(1).Select(w => w.Split('=', 2)))
        {
            switch (word[0])
            {
                // A press is Pressed on the next frame and, unless consumed, the four frames after
                // it, so a step shorter than five frames leaves the buffer running into the next
                // step.
                case "dash": Input.Dash.Press(); break;
                case "crouchdash": Input.CrouchDash.Press(); break;
                case "jump": Input.Jump.Press(); break;
                case "grab": Input.GrabCheck = true; break;
                case "aim": Input.Aim = new Vector2(Number(word[1].Split(',')[0]), Number(word[1].Split(',')[1])); break;
                case "flag": Level.Session.SetFlag(word[1]); break;
                case "noflag": Level.Session.SetFlag(word[1], false); break;
                case "meter": ParralaxOverchargeModule.Settings.showMeter = word[1] == "on"; break;
                default: throw new ArgumentException("Unknown input: " + word[0]);
            }
        }
        // The first word must be an integer; zero or less runs no frame, though the inputs above
        // still act on the next frame that runs.
        for (int i = int.Parse(words[0]); i > 0; i--)
            Step();
    }

    /// <summary>One frame of the engine, then a line of what happened on it.</summary>
    public void Step()
    {
        // Taken before the update so that a change of state or dashes during this frame can be
        // seen.
        string before = Key(Player);
        float freeze = Engine.FreezeTimer;
        // The recorders only append, so they are cleared to hold just this frame's sounds, draws
        // and particles.
        Audio.Played.Clear();
        Draw.Calls.Clear();
        Level.Particles.Emitted.Clear();
        Level.ParticlesFG.Emitted.Clear();
        Frame++;
        Engine.Update();
        Level.Render();

        var events = new List<string>();
        var entities = Level.Entities.ToHashSet();
        if (entities.Except(lastEntities).Any())
            events.Add("added " + Names(entities.Except(lastEntities)));
        if (lastEntities.Except(entities).Any())
            events.Add("removed " + Names(lastEntities.Except(entities)));
        lastEntities = entities;
        // Reported only when the timer rises: Engine.Update counts a running freeze down without
        // updating the scene, so a rise means a freeze began this frame, e.g. 0 before and
        // Celeste.Freeze(0.05f) during gives "freeze 0.05s".
        if (Engine.FreezeTimer > freeze)
            events.Add($"freeze {Engine.FreezeTimer:0.###}s");
        if (Audio.Played.Count > 0)
            events.Add("sounds " + string.Join(",", Audio.Played));
        var particles = Level.Particles.Emitted.Concat(Level.ParticlesFG.Emitted).ToList();
        if (particles.Count > 0)
            events.Add($"particles {particles.Count} (alpha {string.Join("/", particles.Select(p => p.Type.Color.A).Distinct())})");
        // Compared with the previous frame's count, so a steady number of draws adds nothing; the
        // meter figure is the height of the second recorded rectangle.
        if (Draw.Calls.Count != lastDraws)
        {
            var rects = Draw.Calls.Where(c => c.Kind == "rect").ToList();
            events.Add($"drawn {Draw.Calls.Count}" + (rects.Count > 1 ? $" (meter fill {rects[1].B.Y:0.#})" : ""));
            lastDraws = Draw.Calls.Count;
        }
        // Read through GetHairColor rather than the Color field, so a hook on
        // On.Celeste.PlayerHair.GetHairColor shows up here.
        Color? hair = Player?.Hair.GetHairColor(0);
        if (hair != lastHair && hair != null)
            events.Add($"hair {hair.Value.R},{hair.Value.G},{hair.Value.B}");
        // Updated even when null, so the colour is reported again when a player reappears.
        lastHair = hair;

        Player p = Player;
        // Position or speed alone never prints a line; a frame needs an event or a change of state
        // name or dashes.
        if (print != null && (events.Count > 0 || Key(p) != before))
            print($"{Frame,4} " + (p == null ? "player dead" : $"{Key(p).Split('|')[0]} pos {p.Position.X:0},{p.Position.Y:0} " +
                $"speed {p.Speed.X:0},{p.Speed.Y:0} dashes {p.Dashes}") + string.Concat(events.Select(e => "; " + e)));
    }

    /// <summary>
    /// Groups by type name: three Debris and one Solid give "Debris x3" beside "Solid".
    /// </summary>
    private static string Names(IEnumerable<Entity> entities) => string.Join(",",
        entities.GroupBy(e => e.GetType().Name).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key));

    /// <summary>The player's state name and dashes: a change of either is worth a line.</summary>
    private static string Key(Player p) => p == null ? "" : $"state {p.StateMachine.GetStateName(p.StateMachine.State)}|{p.Dashes}";

    /// <summary>
    /// Invariant culture, so "1.5" reads as 1.5 whatever the machine's locale.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Unloads the mods, newest first, as the loader does on exit.</summary>
    public void Dispose()
    {
        // Newest first, so ParralaxOverchargeModule unloads before the modules registered ahead of
        // it.
        foreach (EverestModule module in Enumerable.Reverse(modules))
        {
            module.Unload();
            Everest.Modules.Remove(module);
        }
    }
}
