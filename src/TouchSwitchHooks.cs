/*
 * Thins out touch switch particle effects while an OverchargeMark entity is in the scene. Load
 * puts IL hooks on a non-public TouchSwitch method and on the TriggeredSwitch coroutine body of a
 * moving touch switch. Both hooks use ReduceParticles, which routes the white fire particle type
 * through ReduceOpacity and a following 16 or 32 loop bound through ReduceAmount. Unload disposes
 * both hooks.
 */
using Celeste.Mod.Helpers;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Celeste.Mod.ParralaxOvercharge.Entites;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using Mono.Cecil.Cil;
using System;
using System.Reflection;
using Monocle;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.ParralaxOvercharge {
    public static class TouchSwitchHooks {
        public static ILHook ctorHook;
        static ILHook customTriggerHook;

        private static void Log(object var) => Logger.Log(LogLevel.Info, "Overcharge", var == null ? "null" : var.ToString());

        public static void Load() {
            ctorHook = new ILHook(typeof(TouchSwitch).GetMethod("<.ctor>b__16_0", BindingFlags.Instance | BindingFlags.NonPublic), ReduceParticles);
            customTriggerHook = new ILHook(typeof(global::Celeste.Mod.OutbackHelper.MovingTouchSwitch).GetMethod("TriggeredSwitch", BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), ReduceParticles);
        }

        public static void Unload() {
            ctorHook.Dispose();
            customTriggerHook.Dispose();
        }

        private static void ReduceParticles(ILContext il) {
            var cursor = new ILCursor(il);
            while (cursor.TryGotoNext(MoveType.Before, i => i.MatchCallvirt<ParticleSystem>("Emit"))) {
                // Inserted right after the static P_FireWhite load, so that particle type passes,
                // with the switch, through ReduceOpacity before reaching Emit.
                if (cursor.TryGotoPrev(MoveType.After, i => i.MatchLdsfld<TouchSwitch>("P_FireWhite"))) {
                    cursor.EmitLdarg0();
                    cursor.EmitDelegate<Func<ParticleType, TouchSwitch, ParticleType>>(ReduceOpacity);
                }
                cursor.GotoNext(MoveType.After, i => i.MatchCallvirt<ParticleSystem>("Emit"));
                // Searches for a 16 or 32 constant followed by clt or blt; Index - 1 is the
                // comparison, so emitting there runs the constant through ReduceAmount before it
                // is compared.
                int firstDir = -1;
                int secondDir = -1;
                if (
                    cursor.TryGotoNext(MoveType.After, i => i.MatchLdcI4(16), i => i.MatchClt())
                    ||
                    cursor.TryGotoNext(MoveType.After, i => i.MatchLdcI4(16), i => i.MatchBlt(out _))
                )
                    firstDir = cursor.Index - 1;
                if (
                    cursor.TryGotoNext(MoveType.After, i => i.MatchLdcI4(32), i => i.MatchClt())
                    ||
                    cursor.TryGotoNext(MoveType.After, i => i.MatchLdcI4(32), i => i.MatchBlt(out _))
                )
                    secondDir = cursor.Index - 1;
                // Only the earlier of the found matches is patched; -1 means that constant wasn't
                // found.
                if (firstDir != -1 && (firstDir < secondDir || secondDir == -1)) {
                    cursor.Index = firstDir;
                    cursor.EmitLdarg0();
                    cursor.EmitDelegate<Func<int, TouchSwitch, int>>(ReduceAmount);
                }
                else if (secondDir != -1 && (secondDir < firstDir || firstDir == -1)) {
                    cursor.Index = secondDir;
                    cursor.EmitLdarg0();
                    cursor.EmitDelegate<Func<int, TouchSwitch, int>>(ReduceAmount);
                }
            }
        }

        /// <summary>
        /// Copies the shared particle type before scaling, so the static P_FireWhite keeps its
        /// colour while the copy's colour is quartered.
        /// </summary>
        private static ParticleType ReduceOpacity(ParticleType orig, TouchSwitch self) {
            if (Engine.Scene.Tracker.Entities[typeof(OverchargeMark)].Count == 0)
                return orig;
            orig = new ParticleType(orig);
            orig.Color *= 0.25f;
            return orig;
        }

        /// <summary>
        /// Example: a loop bound of 16 becomes 6 while a mark exists, so that loop runs 6 times
        /// instead of 16.
        /// </summary>
        private static int ReduceAmount(int orig, TouchSwitch self) {
            if (Engine.Scene.Tracker.Entities[typeof(OverchargeMark)].Count == 0)
                return orig;
            return 6;
        }
    }
}
