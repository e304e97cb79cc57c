/*
 * A bubble spawned by a broken oil tank that rises, catches the player and launches them. A
 * four-state machine drives it. FlowUp drifts upward until it touches the player or its lifetime
 * runs out. HoldPlayer pins the player to its centre until they dash or a short timer kills them.
 * Dash hands the player to a custom player state while the sprite follows, and Pop plays out and
 * removes the entity. A static IL patch lets that custom state reach the game's dash-state branch.
 */
using System;
using System.Collections;
using Monocle;
using Microsoft.Xna.Framework;
using MonoMod.Cil;
using Celeste.Mod.Helpers;
using static Mono.Cecil.Cil.Instruction;

namespace Celeste.Mod.ParralaxOvercharge.Entities {
	public class WaterBooster : Entity {
		/// <summary>
		/// Looked up on every access, so it is null whenever the scene has no player.
		/// </summary>
		private Player boostedPlayer => Scene.Tracker.GetEntity<Player>();

		/// <summary>
		/// Fraction of the rise not yet applied as a whole pixel.
		/// </summary>
		private float movementCounter;

		private float speed;

		private float lifeTime;

		private const float DefaultDeathTime = 0.1f;

		private float deathTime;

		private const float FreezeTime = 0.033f;

		public Sprite sprite;

		/// <summary>
		/// Player state index forced in DashBegin and checked by DashUpdate and the IL patch.
		/// </summary>
		public static int CustomPlayerState;

		private StateMachine stateMachine;

		private const int StFlowUp = 0;
		private const int StHoldPlayer = 1;
		private const int StDash = 2;
		private const int StPop = 3;

		public WaterBooster(float speed, float lifeTime, Vector2 position)
			: base(position) {
			deathTime = DefaultDeathTime;
			Position = position;
			Depth = -8500;
			Collider = new Circle(10f);
			this.speed = speed;
			this.lifeTime = lifeTime;
			Add(sprite = GFX.SpriteBank.Create("WaterBooster"));
			stateMachine = new StateMachine(4);
			stateMachine.SetCallbacks(StFlowUp, FlowupUpdate, FlowupCoroutine, FlowupBegin);
			stateMachine.SetCallbacks(StHoldPlayer, HoldPlayerUpdate, HoldPlayerCoroutine, HoldPlayerBegin);
			stateMachine.SetCallbacks(StDash, DashUpdate, DashCoroutine, DashBegin);
			stateMachine.SetCallbacks(StPop, null, PopCoroutine, PopBegin);
			Add(stateMachine);
		}

		private int FlowupUpdate() {
			MoveUp(speed);
			if (CollideCheck<Player>())
				return StHoldPlayer;
			return StFlowUp;
		}

		private IEnumerator FlowupCoroutine() {
			yield return lifeTime;
			Pop();
		}

		private void FlowupBegin() {
			Audio.Play("event:/game/04_cliffside/greenbooster_reappear");
			sprite.Play("appear", false, false);
		}

		private void HoldPlayerBegin() {
			sprite.Play("enter", false, false);
			if (boostedPlayer != null) {
				boostedPlayer.beforeDashSpeed = boostedPlayer.Speed;
				boostedPlayer.StateMachine.ForceState(Player.StNormal);
				// Example: with 0.2 s of dash cooldown left, the player has 0.3 s to dash out
				// before HoldPlayerCoroutine acts.
				deathTime = DefaultDeathTime + boostedPlayer.dashCooldownTimer;
			}
		}

		private int HoldPlayerUpdate() {
			if (boostedPlayer != null) {
				boostedPlayer.Speed = Vector2.Zero;
				// Moves the player by whole pixels each frame so its X matches the booster's
				// position and the two centres line up vertically.
				boostedPlayer.MoveHExact((int)(Position.X - boostedPlayer.Position.X));
				boostedPlayer.MoveVExact((int)(Center.Y - boostedPlayer.Center.Y));
			}
			if (Input.Dash.Pressed || Input.CrouchDash.Pressed) {
				return StDash;
			}

			return StHoldPlayer;
		}

		private IEnumerator HoldPlayerCoroutine() {
			yield return deathTime;
			if (boostedPlayer != null) {
				// With the invincibility assist on, the player is launched instead of killed.
				if (SaveData.Instance.Assists.Invincible) {
					stateMachine.ForceState(StDash);
				}
				else {
					boostedPlayer.Die(Vector2.Zero);
					Pop();
				}
			}
		}

		private void DashBegin() {
			Audio.Play("event:/game/04_cliffside/greenbooster_dash", Position);
			sprite.Play("idle");
			Collidable = false;
			if (boostedPlayer != null)
				boostedPlayer.StateMachine.ForceState(CustomPlayerState);
			Celeste.Freeze(FreezeTime);
		}

		private int DashUpdate() {
			// Stays in Dash only while the player remains in the custom state; any other state
			// pops the bubble.
			if (boostedPlayer != null && boostedPlayer.StateMachine.State == CustomPlayerState) {
				sprite.RenderPosition = boostedPlayer.Center;
				return StDash;
			}
			Pop();
			return StPop;
		}

		private IEnumerator DashCoroutine() {
			yield return null;
			yield return 0.2f;
			Pop();
		}

		private void PopBegin() {
			Collidable = false;
			sprite.Play("pop");
		}

		private IEnumerator PopCoroutine() {
			yield return 0.4f;
			RemoveSelf();
		}

		public override void Added(Scene scene) {
			base.Added(scene);
			stateMachine.State = StFlowUp;
		}

		private void Pop() {
			stateMachine.ForceState(StPop);
		}

		/// <summary>
		/// Moves up by whole pixels and carries the fraction: at 0.4 per frame the counter goes
		/// 0.4, 0.8, then 1.2, giving a 1-pixel step and leaving 0.2.
		/// </summary>
		public void MoveUp(float moveV) {
			movementCounter += moveV - (int)moveV;
			int pixels = (int)moveV;
			if (movementCounter >= 1f) {
				pixels++;
				movementCounter -= 1f;
			}
			Position -= Vector2.UnitY * pixels;
		}

		/// <summary>
		/// Finds the branch taken when the player's state equals 2 (the dash state). Right after
		/// it, the patch inserts a second comparison of the current state with CustomPlayerState
		/// that jumps to the same label, so the custom state runs that dash block too. If the
		/// pattern isn't found, nothing is inserted.
		/// </summary>
		public static void BoosterDashCornerCorrection(ILContext il) {
			ILCursor cursor = new ILCursor(il);
			ILLabel gotoCornerCorrection = il.DefineLabel();
			if (cursor.TryGotoNextBestFit(MoveType.After,
				instr => instr.MatchLdfld<Player>("StateMachine"),
				instr => instr.MatchCallvirt<StateMachine>("get_State"),
				instr => instr.MatchLdcI4(2), // case 2:
				instr => instr.MatchBeq(out gotoCornerCorrection) // Branch to case 2 block, so force the custom player state to behave the same way as the default dash state
			)) {
				cursor.EmitLdarg0();
				cursor.EmitLdfld(typeof(Player).GetField("StateMachine"));
				cursor.EmitCallvirt(typeof(StateMachine).GetProperty("State").GetGetMethod());
				cursor.EmitDelegate<Func<int>>(GetCustomPlayerState);
				cursor.EmitBeq(gotoCornerCorrection);
			}
		}

		private static int GetCustomPlayerState() {
			return CustomPlayerState;
		}

	}
}
