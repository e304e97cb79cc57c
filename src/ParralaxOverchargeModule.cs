/*
 * Registers the mod's hooks: the booster dash player state, entity hooks, a pair of
 * freeze-shortening hooks, and two IL edits. The IL edits skip a RefillWall freeze and a
 * FrostHelper lightning bloom pass when an OverchargeMark is in the scene. Load and Unload attach
 * and detach the same set. The Hyperline hook is added in Initialize, and only if that mod is
 * present.
 */
using System;
using System.Reflection;
using Celeste.Mod.Entities;
using Celeste.Mod.ParralaxOvercharge.Entites;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using MonoMod.Utils;
using VivHelper.Entities;
using FrostHelper;

namespace Celeste.Mod.ParralaxOvercharge
{
    public class ParralaxOverchargeModule : EverestModule
    {
        public static ParralaxOverchargeModule Instance { get; private set; }

        public override Type SettingsType => typeof(ParralaxOverchargeModuleSettings);
        public static ParralaxOverchargeModuleSettings Settings => (ParralaxOverchargeModuleSettings)Instance._Settings;

        public override Type SessionType => typeof(ParralaxOverchargeModuleSession);
        public static ParralaxOverchargeModuleSession Session => (ParralaxOverchargeModuleSession)Instance._Session;

        public override Type SaveDataType => typeof(ParralaxOverchargeModuleSaveData);
        public static ParralaxOverchargeModuleSaveData SaveData => (ParralaxOverchargeModuleSaveData)Instance._SaveData;

        private static bool shortenFF = false;
        public static bool HyperlineLoaded = false;
        private static ILHook refillWallRoutineHook, lightningRendererHook;

        public ParralaxOverchargeModule()
        {
            Instance = this;
            Logger.SetLogLevel(nameof(ParralaxOverchargeModule), LogLevel.Verbose);
        }

        /// <summary>
        /// Logs at Info under the Overcharge tag, writing "null" for a null value.
        /// </summary>
        public static void Log(object var)
        {
            Logger.Log(LogLevel.Info, "Overcharge", var == null ? "null" : var.ToString());
        }

        public override void Load()
        {
            Everest.Events.Player.OnRegisterStates += Player_addStates;
            TouchSwitchHooks.Load();
            DecheeseMonster.Load();
            VoltageScale.Load();
            IL.Celeste.Player.OnCollideH += WaterBooster.BoosterDashCornerCorrection;
            On.Celeste.Player.WallJumpCheck += OilTank.DontWjOffOiltanks;
            On.Celeste.Player.DashBegin += DetectCustomBoost;
            On.Celeste.Celeste.Freeze += ShortenTime;
            refillWallRoutineHook = new ILHook(typeof(RefillWall).GetMethod("RefillRoutine", BindingFlags.Instance | BindingFlags.NonPublic).GetStateMachineTarget(), NoFreeze);
            lightningRendererHook = new ILHook(typeof(FrostHelper.CustomLightningRenderer).GetMethod("OnRenderBloom", BindingFlags.Instance | BindingFlags.NonPublic), RemoveWhiteBorder);
        }

        public override void Unload()
        {
            Everest.Events.Player.OnRegisterStates -= Player_addStates;
            TouchSwitchHooks.Unload();
            DecheeseMonster.Unload();
            VoltageScale.Unload();
            IL.Celeste.Player.OnCollideH -= WaterBooster.BoosterDashCornerCorrection;
            On.Celeste.Player.WallJumpCheck -= OilTank.DontWjOffOiltanks;
            On.Celeste.Player.DashBegin -= DetectCustomBoost;
            On.Celeste.Celeste.Freeze -= ShortenTime;
            refillWallRoutineHook.Dispose();
            lightningRendererHook.Dispose();
        }

        /// <summary>
        /// Marks the next Freeze for halving when a dash starts right after a state named "Custom
        /// Boost" in a scene with an OverchargeMark. The mark is cleared after DashBegin whether or
        /// not a freeze used it.
        /// </summary>
        private static void DetectCustomBoost(On.Celeste.Player.orig_DashBegin orig, Player self)
        {
            if (self.Scene.Tracker.GetEntity<OverchargeMark>() == null)
            {
                orig(self);
                return;
            }

            if (self.StateMachine.GetStateName(self.StateMachine.PreviousState) == "Custom Boost")
            {
                shortenFF = true;
            }

            orig(self);
            shortenFF = false;
        }

        /// <summary>
        /// Halves only the first freeze while the mark is set, so 0.05 becomes 0.025, then clears
        /// it.
        /// </summary>
        private static void ShortenTime(On.Celeste.Celeste.orig_Freeze orig, float time)
        {
            if (shortenFF)
            {
                time /= 2f;
                shortenFF = false;
            }

            orig(time);
        }

        /// <summary>
        /// BoosterDashUpdate returns the id stored here to stay in the state.
        /// </summary>
        private void Player_addStates(Player self)
        {
            WaterBooster.CustomPlayerState = self.AddState("ParralaxMappack/BoosterDash",
                CustomPlayerState.BoosterDashUpdate, CustomPlayerState.BoosterDashCoroutine,
                CustomPlayerState.BoosterDashBegin, CustomPlayerState.BoosterDashEnd);
        }

        public override void Initialize()
        {
            base.Initialize();
            // HyperlineLoaded is also read by DecheeseMonster.Unload to decide whether to dispose
            // the Hyperline hook.
            HyperlineLoaded = Everest.Loader.DependencyLoaded(new EverestModuleMetadata() { Name = "Hyperline", Version = new Version("0.3.6") }); 
            if (HyperlineLoaded) DecheeseMonster.LoadHyperLineHook();
        }

        /// <summary>
        /// Finds the first Freeze call in the RefillRoutine coroutine and steps back one
        /// instruction. It inserts a branch there that skips that instruction and the call together
        /// when the current scene has an OverchargeMark.
        /// </summary>
        private static void NoFreeze(ILContext il)
        {
            ILCursor cursor = new(il);
            ILLabel label = il.DefineLabel();
            if (cursor.TryGotoNext(MoveType.Before, i => i.MatchCall<global::Celeste.Celeste>("Freeze")))
            {
                cursor.Index--;
                cursor.EmitDelegate<Func<bool>>(InOverchargeNoReference);
                cursor.EmitBrtrue(label);
                cursor.GotoNext(MoveType.After, i => i.MatchCall<global::Celeste.Celeste>("Freeze"));
                cursor.MarkLabel(label);
            }
        }

        /// <summary>
        /// At the start of OnRenderBloom, tests the entity in argument 0. When its scene has an
        /// OverchargeMark, it jumps to the first return, skipping the body before it.
        /// </summary>
        private static void RemoveWhiteBorder(ILContext il)
        {
            ILCursor cursor = new(il);
            ILLabel label = il.DefineLabel();
            cursor.EmitLdarg0();
            cursor.EmitDelegate<Func<Entity, bool>>(InOvercharge);
            cursor.EmitBrtrue(label);
            cursor.GotoNext(MoveType.Before, i => i.MatchRet());
            cursor.MarkLabel(label);
        }

        private static bool InOvercharge(Entity e) { return e.Scene.Tracker.GetEntity<OverchargeMark>() != null; }

        private static bool InOverchargeNoReference() { return Engine.Scene?.Tracker?.GetEntity<OverchargeMark>() != null; }

    }
}
