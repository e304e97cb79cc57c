/*
 * HUD meter that fills up to a time limit and strikes the player when full. While active, the
 * timer rises each frame up to MaxTime, each dash takes off 0.15 s, and in the last half second
 * the fill turns toward the warning colour. Complete stops the timer, lightens the fill and fades
 * the meter out, then removes it. A static DashBegin hook passes each dash to the tracked meter.
 */
using Monocle;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using System;

namespace Celeste.Mod.ParralaxOvercharge {
	[Tracked(true)]
    public class VoltageScale : Entity {
        public float timer;
        public float MaxTime;
        private float opacity = 0f;
        private static Color MainColor = new Color(93, 202, 252);
        private static Color WarningColor = new Color(255, 67, 54);
        private static Color CurrentColor;
        private static Vector2 Pos = new Vector2(1830f, 60f);
        /// <summary>
        /// Static, so the height set in the constructor applies to every meter.
        /// </summary>
        private static Vector2 Size = new Vector2(30f, 120f);
        private bool completed = false;
        private bool active = false;

        public static void Load() {
            On.Celeste.Player.DashBegin += DoOnDash;
        }

        public static void Unload() {
            On.Celeste.Player.DashBegin -= DoOnDash;
		}

        private static void DoOnDash(On.Celeste.Player.orig_DashBegin orig, Player self) {
            orig.Invoke(self);
            self.Scene.Tracker.GetEntity<VoltageScale>()?.OnDash();
        }

        private Color TintWhite(Color val) {
            // Lightens each channel by 30, capped at 255: (93, 202, 252) becomes (123, 232, 255).
            return new Color(Math.Min(255, val.R + 30), Math.Min(255, val.G + 30), Math.Min(255, val.B + 30));
        }

        public VoltageScale(float max) {
            timer = 0f;
            MaxTime = max;
            active = completed = false;
            opacity = 0f;
            // Height is 30 pixels per second of limit: MaxTime 4 gives 120.
            Size.Y = Size.X * MaxTime;
            Tag = Tags.HUD;
        }

        public void Activate() {
            active = true;
        }

        public void Complete() {
            active = false;
            completed = true;
        }

        public override void Update() {
            base.Update();
            if (!active) {
                if (completed) {
                    // Fades at 2 per second, so a fully visible meter is gone after 0.5 s and then
                    // removes itself.
                    opacity = Calc.Approach(opacity, 0f, Engine.DeltaTime * 2f);
                    if (opacity == 0f)
                        RemoveSelf();
                }
                return;
            }
            opacity = Math.Min(1f, opacity + Engine.DeltaTime * 2f);
            // The timer is clamped at MaxTime, so once it gets there Strike is called every frame
            // while the meter stays active.
            if (timer == MaxTime) {
                Player player = base.Scene.Tracker.GetEntity<Player>();
                if (player != null)
                    base.Scene.Tracker.GetEntity<DecheeseMonster>().Strike(player);
            }
            if (!completed)
                timer = Math.Min(timer + Engine.DeltaTime, MaxTime);
            // Example: with MaxTime 5 and timer 4.75, 0.25 s is left, so the colour is halfway
            // between main and warning.
            if (MaxTime - timer <= 0.5f)
                CurrentColor = Color.Lerp(MainColor, WarningColor, (0.5f - (MaxTime - timer)) / 0.5f);
            else
                CurrentColor = MainColor;
        }

        public void OnDash() {
            if (completed)
                return;
            // Clamped so a dash never takes the timer below zero.
            timer = Math.Max(timer - 0.15f, 0);
		}

        public override void Render() {
            base.Render();
            if (!ParralaxOverchargeModule.Settings.showMeter || (!active && !completed))
                return;
            Draw.Rect(Pos.X, Pos.Y, Size.X, Size.Y, new Color(50,50,50) * opacity);
            float width = 4;
            // Inner fill is inset by the 4-pixel border and grows from the bottom: with Size.Y 120
            // the inner height is 112, and a half-full timer draws 56 pixels in the lower half.
            float height = Size.Y - 2 * width;
            float fillHeight = height * (timer / MaxTime);
            Draw.Rect(Pos.X + width, Pos.Y + width + (height - fillHeight), Size.X - 2 * width, fillHeight, (completed ? TintWhite(CurrentColor) : CurrentColor) * opacity);
            // Four white border lines of width 4, drawn just outside the background rectangle.
            Draw.Line(Pos - new Vector2(1, 0.5f) * width, Pos + new Vector2(Size.X + width, -width / 2), Color.White * opacity, width);
            Draw.Line(Pos + new Vector2(Size.X + width / 2, 0), Pos + Size + Vector2.UnitX * width / 2, Color.White * opacity, width);
            Draw.Line(Pos + Size + new Vector2(1, 0.5f) * width, Pos + new Vector2(-width, Size.Y + width / 2), Color.White * opacity, width);
            Draw.Line(Pos + new Vector2(-width / 2, Size.Y), Pos - Vector2.UnitX * width / 2, Color.White * opacity, width);
		}
    }
}
