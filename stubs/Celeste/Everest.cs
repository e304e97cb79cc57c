// Stand-in for Everest, the game's mod loader (not rebuilt): module registration, the player-state event, the
// logger, custom entity ids, an IL search helper and the generated On./IL. hook events (on the MonoMod stand-in).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;

namespace Celeste.Mod
{
    public class EverestModuleSettings { }
    public class EverestModuleSession { }
    public class EverestModuleSaveData { }

    public class EverestModuleMetadata
    {
        public string Name;
        public Version Version;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class SettingNameAttribute(string name) : Attribute
    {
        public readonly string Name = name;
    }

    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata;
        public EverestModuleSettings _Settings;
        public EverestModuleSession _Session;
        public EverestModuleSaveData _SaveData;

        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public virtual Type SaveDataType => null;

        public abstract void Load();
        public abstract void Unload();
        public virtual void Initialize() { }
    }

    public static class Everest
    {
        public static readonly List<EverestModule> Modules = new();

        /// <summary>As the loader does for each mod: settings, session and save data, then Load and Initialize.</summary>
        public static void Register(EverestModule module)
        {
            static object Create(Type type) => type == null ? null : Activator.CreateInstance(type);
            // Fresh instances each time here, and Metadata is left as the module sets it; the
            // loader reads saved settings from disk and fills in Metadata from the mod's manifest
            // before registering.
            module._Settings = (EverestModuleSettings)Create(module.SettingsType);
            module._Session = (EverestModuleSession)Create(module.SessionType);
            module._SaveData = (EverestModuleSaveData)Create(module.SaveDataType);
            Modules.Add(module);
            module.Load();
            module.Initialize();
        }

        public static class Loader
        {
            /// <summary>A registered module of that name, of the same major version and not older.</summary>
            public static bool DependencyLoaded(EverestModuleMetadata dependency) => Modules.Any(m => m.Metadata?.Name == dependency.Name &&
                m.Metadata.Version.Major == dependency.Version.Major && m.Metadata.Version >= dependency.Version);
        }

        public static class Events
        {
            public static class Player
            {
                public static event Action<global::Celeste.Player> OnRegisterStates;

                internal static void RegisterStates(global::Celeste.Player player) => OnRegisterStates?.Invoke(player);
            }
        }
    }

    public enum LogLevel { Verbose, Info }

    public static class Logger
    {
        private static readonly Dictionary<string, LogLevel> levels = new();

        public static void SetLogLevel(string tag, LogLevel level) => levels[tag] = level;

        public static void Log(LogLevel level, string tag, string message)
        {
            if (level >= levels.GetValueOrDefault(tag, LogLevel.Info))
                Console.Error.WriteLine($"[{level}] {tag}: {message}");
        }
    }
}

namespace Celeste.Mod.Entities
{
    [AttributeUsage(AttributeTargets.Class)]
    public class CustomEntityAttribute(params string[] ids) : Attribute
    {
        public readonly string[] IDs = ids;
    }
}

namespace Celeste.Mod.Helpers
{
    public static class ILCursorExtensions
    {
        /// <summary>
        /// The predicates in order, other instructions allowed between them: the tightest such run at or after the
        /// cursor.
        /// </summary>
        public static bool TryGotoNextBestFit(this ILCursor cursor, MoveType moveType, params Func<Instruction, bool>[] predicates)
        {
            List<Instruction> instrs = cursor.Context.Instrs;
            int[] best = null;
            for (int start = cursor.Index; start < instrs.Count; start++)
            {
                if (!predicates[0](instrs[start]))
                    continue;
                int[] run = new int[predicates.Length];
                int i = run[0] = start;
                for (int k = 1; k < predicates.Length && i < instrs.Count; k++)
                {
                    do i++;
                    while (i < instrs.Count && !predicates[k](instrs[i]));
                    run[k] = i;
                }
                if (i < instrs.Count && (best == null || i - start < best[^1] - best[0]))
                    best = run;
            }
            if (best == null)
                return false;
            for (int k = 0; k < predicates.Length; k++)
                predicates[k](instrs[best[k]]); // again on the chosen run, so that out values come from it
            cursor.Index = moveType == MoveType.Before ? best[0] : best[^1] + 1;
            return true;
        }
    }
}

namespace Celeste.Mod
{
    /// <summary>What the loader's generated hook events do: each add makes a hook, each remove disposes it.</summary>
    internal static class HookEvents
    {
        private static readonly Dictionary<(MethodBase, Delegate), IDisposable> hooks = new();

        private static MethodBase Find(Type type, string name) =>
            type.GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        public static void On(Type type, string name, Delegate hook)
        {
            MethodBase method = Find(type, name);
            hooks[(method, hook)] = new Hook(method, hook);
        }

        public static void IL(Type type, string name, ILContext.Manipulator manipulator)
        {
            MethodBase method = Find(type, name);
            hooks[(method, manipulator)] = new ILHook(method, manipulator);
        }

        public static void Off(Type type, string name, Delegate hook)
        {
            if (hooks.Remove((Find(type, name), hook), out IDisposable h))
                h.Dispose();
        }
    }
}

namespace On.Celeste
{
    using HookEvents = global::Celeste.Mod.HookEvents;

    public static class Player
    {
        public delegate void orig_Render(global::Celeste.Player self);
        public delegate void hook_Render(orig_Render orig, global::Celeste.Player self);
        public delegate void orig_DashBegin(global::Celeste.Player self);
        public delegate void hook_DashBegin(orig_DashBegin orig, global::Celeste.Player self);
        public delegate bool orig_WallJumpCheck(global::Celeste.Player self, int dir);
        public delegate bool hook_WallJumpCheck(orig_WallJumpCheck orig, global::Celeste.Player self, int dir);

        public static event hook_Render Render
        {
            add => HookEvents.On(typeof(global::Celeste.Player), nameof(Render), value);
            remove => HookEvents.Off(typeof(global::Celeste.Player), nameof(Render), value);
        }

        public static event hook_DashBegin DashBegin
        {
            add => HookEvents.On(typeof(global::Celeste.Player), nameof(DashBegin), value);
            remove => HookEvents.Off(typeof(global::Celeste.Player), nameof(DashBegin), value);
        }

        public static event hook_WallJumpCheck WallJumpCheck
        {
            add => HookEvents.On(typeof(global::Celeste.Player), nameof(WallJumpCheck), value);
            remove => HookEvents.Off(typeof(global::Celeste.Player), nameof(WallJumpCheck), value);
        }
    }

    public static class Celeste
    {
        public delegate void orig_Freeze(float time);
        public delegate void hook_Freeze(orig_Freeze orig, float time);

        public static event hook_Freeze Freeze
        {
            add => HookEvents.On(typeof(global::Celeste.Celeste), nameof(Freeze), value);
            remove => HookEvents.Off(typeof(global::Celeste.Celeste), nameof(Freeze), value);
        }
    }

    public static class PlayerHair
    {
        public delegate Color orig_GetHairColor(global::Celeste.PlayerHair self, int index);
        public delegate Color hook_GetHairColor(orig_GetHairColor orig, global::Celeste.PlayerHair self, int index);

        public static event hook_GetHairColor GetHairColor
        {
            add => HookEvents.On(typeof(global::Celeste.PlayerHair), nameof(GetHairColor), value);
            remove => HookEvents.Off(typeof(global::Celeste.PlayerHair), nameof(GetHairColor), value);
        }
    }
}

namespace IL.Celeste
{
    public static class Player
    {
        public static event ILContext.Manipulator OnCollideH
        {
            add => global::Celeste.Mod.HookEvents.IL(typeof(global::Celeste.Player), nameof(OnCollideH), value);
            remove => global::Celeste.Mod.HookEvents.Off(typeof(global::Celeste.Player), nameof(OnCollideH), value);
        }
    }
}
