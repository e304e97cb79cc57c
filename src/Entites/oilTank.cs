/*
 * Implements a breakable solid block that shatters when the player dashes into it. A DashListener
 * stores the player's speed when each dash starts. The dash-collision callback copies that speed
 * and starts a coroutine. After a short freeze and one frame, the coroutine reads the jump button,
 * refills or rebounds the player, and calls Break. Break disables and hides the block, throws
 * debris and particle bursts, optionally sends the player back along the stored momentum, spawns a
 * WaterBooster and removes the tank. A static flag covers the time from impact to break, and a
 * wall-jump hook reads it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using Celeste;
using System.Collections;
using Celeste.Mod.ParralaxOvercharge.Entities;
using Celeste.Mod.Entities;

namespace Celeste.Mod.ParralaxOvercharge.Entites {
	[CustomEntity("ParralaxMappack/OilTank")]
	[Tracked(true)]
	public class OilTank : Solid {
		/// <summary>
		/// Player speed read when the player's latest dash began; OnDashed copies it into
		/// enterMomentum at impact.
		/// </summary>
		private Vector2 playerDashSpeed;
		private DashListener dashListener;
		private float boosterSpeed;
		private float boosterLifeTime;
		private Vector2 boosterPosition;
		private WaterBooster booster;
		/// <summary>
		/// Set from the jump button one frame after impact; when true, Break reverses the entry
		/// momentum instead of using the normal rebound.
		/// </summary>
		private bool reverseBounce = false;
		private Vector2 enterMomentum = Vector2.Zero;
		private TileGrid tileGrid;
		private Sprite oilSign;
		private ParticleType smashParticle;
		/// <summary>
		/// Number of 8-pixel tiles around the edge: (Width + Height) / 4 equals 2 × (Width/8 +
		/// Height/8), so a 16 by 24 block gives 10.
		/// </summary>
		private int perimeter;
		/// <summary>
		/// Static, so it is shared by every tank: set in BreakCoroutine, cleared in Break, and read
		/// by DontWjOffOiltanks.
		/// </summary>
		private static bool justBroken = false;

		public OilTank(EntityData data, Vector2 offset, EntityID id)
			: base(data.Position + offset, data.Width, data.Height, false) {
			this.perimeter = (int) (base.Width + base.Height) / 4;
			boosterSpeed = data.Float("boosterSpeed", 0.4f);
			boosterLifeTime = data.Float("boosterLifeTime", 4f);
			this.OnDashCollide = OnDashed;
			this.SurfaceSoundIndex = 42;
		}

		public override void Added(Scene scene) {
			base.Added(scene);
			Add(dashListener = new DashListener(OnDash));
		}

		private void OnDash(Vector2 uselessDashdir) {
			if (Scene.Tracker.GetEntity<Player>() != null)
				playerDashSpeed = Scene.Tracker.GetEntity<Player>().Speed;
		}

		public override void Awake(Scene scene) {
			base.Awake(scene);
			// Size is counted in whole 8-pixel tiles, so any remainder of Width or Height gets no
			// tile.
			tileGrid = GFX.FGAutotiler.GenerateBox('F', (int)base.Width / 8, (int)base.Height / 8).TileGrid;
			Add(new LightOcclude(1f));
			Add(tileGrid);
			Add(new TileInterceptor(tileGrid, true));
			Add(oilSign = GFX.SpriteBank.Create("oilSign"));
			// Sprite positions are relative to the entity, so subtracting Position centres the
			// sign in the block.
			oilSign.Position = Center - Position;
			// A tank that overlaps the player when the scene wakes removes itself at once.
			if (CollideCheck<Player>())
				RemoveSelf();
		}

		public override void Removed(Scene scene) {
			base.Removed(scene);
		}

		public void Break(Vector2 from, Vector2 direction, Player player) {
			Audio.Play("event:/OiltankExplosion", Position);
			Audio.Play("event:/OiltankLiquid", Position);
			// Collision and visuals are switched off straight away; the entity itself is only
			// removed at the end of this method.
			base.Collidable = false;
			tileGrid.Visible = false;
			oilSign.Visible = false;
			// One debris piece per 8-pixel tile, placed at the tile's centre (offset 4) and
			// blasted away from the player's centre.
			for (int i = 0; i < base.Width / 8f; i++) {
				for (int k = 0; k < base.Height / 8f; k++)
					base.Scene.Add(Engine.Pooler.Create<Debris>().Init(Position + new Vector2(4 + i * 8, 4 + k * 8), 'F').BlastFrom(from));
			}
			EmitLiquidParticles();
			// Walks the outline one tile step at a time: left edge first, then top, then right,
			// then bottom, with the counter passed on rebased to the start of that edge.
			for (int i = 0; i <= perimeter; i++) {
				string randint = Calc.Choose(Random.Shared, "1", "2", "3", "4", "5");
				if (i < base.Height / 8f)
					EmitSideParticles(-MathF.PI, randint, i, 1);
				else if (i > base.Height / 8f && i - base.Height / 8f < base.Width / 8f)
					EmitSideParticles(-MathF.PI / 2, randint, i - (int)base.Height / 8, 2);
				else if (i > base.Height / 8f + base.Width / 8f && i - base.Height / 8f - base.Width / 8f < base.Height / 8f)
					EmitSideParticles(0, randint, i - (int)base.Height / 8 - (int)base.Width / 8, 3);
				else if (i > base.Height / 4f + base.Width / 8f && i <= perimeter)
					EmitSideParticles(-3 * MathF.PI / 2, randint, i - (int)base.Height / 4 - (int)base.Width / 8, 4);
			}
			EmitDiagParticles();
			// Example: a rightward dash that started at X speed 240 leaves the player with Speed.X
			// = -264 (reversed, times 1.1); dash timers are cleared and the state set to normal.
			if (reverseBounce) {
				player.dashAttackTimer = 0;
				player.dashCooldownTimer = 0;
				player.StateMachine.State = Player.StNormal;
				if (direction.X != 0)
					player.Speed.X = -direction.X * Math.Abs(enterMomentum.X) * 1.1f;
				if (direction.Y != 0)
					player.Speed.Y = -direction.Y * Math.Abs(enterMomentum.Y * 1.1f);
			}
			// Booster appears centred horizontally, 12 pixels below the block's top edge.
			boosterPosition = new Vector2(Center.X, Position.Y + 12);
			booster = new WaterBooster(boosterSpeed, boosterLifeTime, boosterPosition);
			base.Scene.Add(booster);
			justBroken = false;
			RemoveSelf();
		}

		/// <summary>
		/// Fills the lower half of the block with falling drops, one every 2 pixels across and
		/// Height/4 rows 2 pixels apart going up; a 16 by 16 block emits 8 × 4 = 32. Direction PI/2
		/// points down because screen Y grows downward.
		/// </summary>
		private void EmitLiquidParticles() {
			for (int i = 0; i < base.Width / 2f; i++) {
				for (int j = 0; j < base.Height / 4f; j++) {
					Vector2 spawnPos = new Vector2(base.BottomLeft.X + i * 2, base.BottomLeft.Y - j * 2);
					smashParticle = new ParticleType() {
						Source = GFX.Game["particles/OilTank/liquid" + Calc.Choose(Random.Shared, "1", "2", "3", "4", "5", "6")],
						Color = Color.White,
						LifeMin = 0.75f,
						LifeMax = 2,
						Acceleration = new Vector2(0, 7),
						Size = 1,
						Direction = MathF.PI / 2,
						DirectionRange = 0.05f,
						SpeedMin = 75,
						SpeedMax = 125,
						ScaleOut = true
					};
					SceneAs<Level>().ParticlesFG.Emit(smashParticle, 1, spawnPos, Vector2.One * 2f, MathF.PI / 2);
				}
			}
		}

		/// <summary>
		/// Emits one chip on the given side. The side picks the edge the counter steps along in
		/// 8-pixel units and the texture facing that side; the direction comes from Break.
		/// </summary>
		private void EmitSideParticles(float direction, string randint, int counter, int side) {
			// Default, kept only when side is outside 1 to 4.
			Vector2 spawnPos = new Vector2(base.BottomLeft.X, base.BottomLeft.Y - counter * 8);
			MTexture image = GFX.Game["particles/OilTank/smashedUP" + randint];
			switch (side) {
				case 1:
					spawnPos = new Vector2(base.BottomLeft.X, base.BottomLeft.Y - counter * 8);
					image = GFX.Game["particles/OilTank/smashedLEFT" + randint];
					break;
				case 2:
					spawnPos = new Vector2(base.TopLeft.X + counter * 8, base.TopLeft.Y);
					image = GFX.Game["particles/OilTank/smashedUP" + randint];
					break;
				case 3:
					spawnPos = new Vector2(base.TopRight.X, base.TopRight.Y + counter * 8);
					image = GFX.Game["particles/OilTank/smashedRIGHT" + randint];
					break;
				case 4:
					spawnPos = new Vector2(base.BottomRight.X - counter * 8, base.BottomRight.Y);
					image = GFX.Game["particles/OilTank/smashedDOWN" + randint];
					break;
			}
			smashParticle = new ParticleType() {
				Source = image,
				Color = Color.White,
				LifeMin = 0.018f,
				LifeMax = 0.24f,
				Size = 1,
				Direction = direction,
				Friction = 50,
				FadeMode = ParticleType.FadeModes.Late,
				RotationMode = ParticleType.RotationModes.None,
				SpinMin = -0.1f,
				SpinMax = 0.1f,
				SpeedMin = 40,
				SpeedMax = 60,
				ScaleOut = true
			};
			SceneAs<Level>().ParticlesFG.Emit(smashParticle, 1, spawnPos, Vector2.One * 2f, direction);
		}

		/// <summary>
		/// The angle runs PI/4, 3PI/4, 5PI/4 and 7PI/4, and the counter pairs them with
		/// bottom-right, bottom-left, top-left and top-right, so each corner fires away from the
		/// block in Y-down coordinates.
		/// </summary>
		private void EmitDiagParticles() {
			int counter = 0;
			for (float i = MathF.PI/4; i < 2 * MathF.PI; i += MathF.PI/2) {
				Vector2 spawnPos;
				switch (counter) {
					case 0:
						spawnPos = base.BottomRight;
						break;
					case 1:
						spawnPos = base.BottomLeft;
						break;
					case 2:
						spawnPos = base.TopLeft;
						break;
					default:
						spawnPos = base.TopRight;
						break;
				}
				smashParticle = new ParticleType() {
					Source = GFX.Game["particles/OilTank/smashedRIGHT" + Calc.Choose(Random.Shared, "1", "2", "3", "4", "5")],
					Color = Color.White,
					LifeMin = 0.18f,
					LifeMax = 0.24f,
					Size = 1,
					Direction = i,
					Friction = 50,
					FadeMode = ParticleType.FadeModes.Late,
					RotationMode = ParticleType.RotationModes.SameAsDirection,
					SpinMin = -0.1f,
					SpinMax = 0.1f,
					SpeedMin = 40,
					SpeedMax = 60,
					ScaleOut = true
				};
				SceneAs<Level>().ParticlesFG.Emit(smashParticle, 1, spawnPos, Vector2.One * 2f, i);
				counter++;
			}
		}

		/// <summary>
		/// The freeze and one-frame wait come before the jump check, giving the player a window for
		/// the reverse bounce; the jump press is then consumed.
		/// </summary>
		private IEnumerator BreakCoroutine(Player player, Vector2 direction) {
			justBroken = true;
			global::Celeste.Celeste.Freeze(0.033f);
			yield return null;
			reverseBounce = Input.Jump.Pressed;
			Input.Jump.ConsumeBuffer();
			if (player.Dashes < player.MaxDashes) player.RefillDash();
			// Without a reverse bounce the player gets the normal horizontal rebound, opposite to
			// the dash's X direction.
			if (!reverseBounce) player.Rebound(MathF.Sign(-direction.X));
			Break(player.Center, direction, player);
		}

		/// <summary>
		/// Momentum comes from the dash-start speed, and the break itself waits for the coroutine
		/// while Rebound is returned to the collision.
		/// </summary>
		private DashCollisionResults OnDashed(Player player, Vector2 direction) {
			enterMomentum = playerDashSpeed;
			Add(new Coroutine(BreakCoroutine(player, direction), true));
			return DashCollisionResults.Rebound;
		}

		/// <summary>
		/// Wall-jump check hook: it fails if a tank lies 3 pixels away in direction dir while the
		/// player is dash attacking or any tank is mid-break; otherwise the original result is
		/// returned.
		/// </summary>
		public static bool DontWjOffOiltanks(On.Celeste.Player.orig_WallJumpCheck orig, Player self, int dir) {
			if (self.CollideCheck<OilTank>(self.Position + Vector2.UnitX * dir * 3) && (self.DashAttacking || justBroken)) {
				return false;
			}
			return orig(self, dir);
		}
 	}
}
