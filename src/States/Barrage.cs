/*
 * Runs a timed melee combo against one target. On entry the authority picks a target, teleports
 * beside it and syncs the pick through OnSerialize; other copies resolve the synced reference
 * instead. FixedUpdate then spaces the hits evenly over the profile duration, optionally blinking
 * around the target before each. Once all hits are dealt it runs the finisher, which is a blast, a
 * beam from FireFinisherBeam, and/or a Hakai launch. Only the authority deals the blast and beam
 * damage and ends the state; sounds and visuals run on every copy.
 */
using System.Linq;
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States;
// Barrage: closes in on the target, lands a timed punch combo (optionally
// blinking around it), then a finisher blast or beam, or a Hakai erase.
public abstract class Barrage : EntityStates.BaseSkillState
{
	protected abstract BarrageProfile Profile { get; }
	/// <summary>
	/// dealt counts hits so far; timer counts down to the next hit and starts at 0, so the first
	/// hit lands on the first FixedUpdate.
	/// </summary>
	HurtBox target; int dealt; float timer;
	bool finished;
	bool syncedFound;
	bool proxyHasTarget;
	HurtBoxReference syncedTarget;
	DBZBeamVisual finisherBeam;
	const float BlowRadius = 3.5f;
	const float FinisherRadius = 6f;
	Effects.AfterimageHopTracker ghosts;

	public override void OnEnter()
	{
		base.OnEnter();
		HurtBox t = null;
		if (isAuthority)
		{
			// Pick the target before the barrage starts.
			t = Moves.FindTarget(this, characterBody, Profile.range, 60f);
			syncedFound = t;
			syncedTarget = HurtBoxReference.FromHurtBox(t);
			if (!t)
			{
				Util.PlaySound("Play_UI_insufficient_funds", gameObject);
				KiHudBar.PopupIfLocal(characterBody, "No target in range", Color.gray);
			}
		}
		else
		{
			// Non-authority copies rely on OnDeserialize having filled syncedTarget from the
			// authority's pick.
			t = syncedTarget.ResolveHurtBox();
		}
		// Proxies use the synced flag rather than their own resolve, so charge, buff and visuals
		// match the authority even if the hurtbox did not resolve locally.
		bool ready = isAuthority ? t : syncedFound;
		if (ready)
		{
			Modules.KiCost.SpendServer(characterBody, Profile.cost());
		}
		// Guard is at least 100 for the whole move and is reset to 0 in OnExit.
		GohanStateUtil.SetGuard(this, Mathf.Max(100, Profile.guard));
		if (Profile.announce)
		{
			Moves.Popup(characterBody, Profile.name + "!", Profile.color);
		}
		// Invincible during the barrage (timed) so a hit can't stop it.
		if (ready && NetworkServer.active)
		{
			// Buff length equals the finisher exit time (duration + 0.3), so invincibility lasts
			// until the state ends.
			characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, Profile.duration + 0.3f);
		}
		if (ready && !string.IsNullOrEmpty(Profile.chargeAnim))
		{
			Anim.Pose(this, Profile.chargeAnim, null, "Gesture, Override");
		}
		if (ready && Profile.sword)
		{
			Components.DrawnSword.Draw(GetModelTransform(), Profile.duration + 0.6f);
		}
		GohanStateUtil.AntiGravity(characterMotor, true);
		target = t;
		proxyHasTarget = ready;
		if (Profile.blinkPerHit && ready)
		{
			ghosts = new AfterimageHopTracker();
			ghosts.Begin(transform, GetModelTransform(), Profile.color, 0.45f);
		}
		if (isAuthority && target)
		{
			// Close in: already on the target before the barrage starts.
			Vector3 aim = target.transform.position - characterBody.corePosition;
			// Lands 2.2 units short of the target along the line from Gohan's core, e.g. 10 units
			// away ends 2.2 in front of it.
			TeleportHelper.TeleportBody(characterBody, target.transform.position - aim.normalized * 2.2f, false);
		}
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (ghosts != null)
		{
			ghosts.Tick(fixedAge, 0.4f);
		}
		if (characterMotor)
		{
			characterMotor.velocity = Vector3.zero;
		}
		bool targetAlive = target && target.healthComponent && target.healthComponent.alive;
		// The authority returns here every frame while the target is dead, so no further hits or
		// finisher happen.
		if (isAuthority && !targetAlive)
		{
			// Target gone: end the barrage after a tiny startup grace.
			if (fixedAge > 0.2f) outer.SetNextStateToMain();
			return;
		}
		if (!isAuthority && !proxyHasTarget)
		{
			return;
		}
		if (isAuthority)
		{
			Vector3 flat = target.transform.position - characterBody.corePosition;
			flat.y = 0f;
			if (characterDirection && flat.sqrMagnitude > 0.01f) characterDirection.forward = flat.normalized;
		}
		timer -= GetDeltaTime();
		// Example: duration 2 and hits 8 give a hit every 0.25 s; Max(1, hits) keeps hits of 0
		// from dividing by zero.
		float interval = Profile.duration / Mathf.Max(1, Profile.hits);
		if (dealt < Profile.hits && timer <= 0f)
		{
			timer = interval;
			dealt++;
			// Every hit: optional blink around the target, its punch and its own visual.
			if (Profile.blinkPerHit && isAuthority)
			{
				Blink();
			}
			// Hits 1,2,3,4,5,6 play right, left, hook, left, right, hook: multiples of 3 hook
			// first, then even numbers go left.
			string anim = dealt % 3 == 0 ? "SwingFistHook" : (dealt % 2 == 0 ? "SwingFistLeft" : "SwingFistRight");
			PlayCrossfade("Gesture, Override", anim, "SwingFist.playbackRate",
				Mathf.Max(0.12f, interval * 1.2f), Mathf.Clamp(interval * 0.4f, 0.04f, 0.08f));
			Util.PlaySound(Profile.sword ? "Play_merc_sword_impact" : Modules.GohanConfig.SoundPunchHit.Value, gameObject);
			if (Profile.sword)
			{
				Effects.SwordSlashVisual.ForBarrage(characterBody, BlowCenter(), dealt, BlowRadius);
			}
			if (isAuthority)
			{
				Moves.Blast(this, characterBody, target.transform.position, BlowRadius, Profile.damagePerHit, 150f, Profile.source, false, default, 0.5f, Modules.GohanEffects.PunchImpact, 1f);
			}
		}
		else if (dealt >= Profile.hits && !finished)
		{
			// All hits landed - perform the finisher ourselves.
			finished = true;
			if (!string.IsNullOrEmpty(Profile.fireAnim))
			{
				Anim.Pose(this, Profile.fireAnim, null, "Gesture, Override");
			}
			if (Profile.finisher > 0f)
			{
				Util.PlaySound(Modules.GohanConfig.SoundPunchHeavy.Value, gameObject);
				if (Profile.sword && !Profile.skipSwordFinisher)
				{
					// Final slash on the blow center.
					Effects.SwordSlashVisual.ForBarrageFinisher(characterBody, BlowCenter(), FinisherRadius);
				}
				if (Profile.finisherBeam > 0f)
				{
					FireFinisherBeam();
				}
				else if (isAuthority)
				{
					GohanStateUtil.Shake(target.transform.position, 1.2f, 0.4f, 25f);
					Moves.Blast(this, characterBody, target.transform.position, FinisherRadius, Profile.finisher, 2500f, Profile.source, true, Vector3.up * 1200f, 1f, Modules.GohanEffects.BigExplosion, 5f);
				}
			}
			// Hakai erase: the kill goes through the marked-blowup path.
			if (Profile.hakai != null && target)
			{
				MarkBlast.Launch(characterBody, new[] { target }, target.transform.position, Profile.hakai, Profile.hakai.radius, Profile.hakai.damage, 1f, false);
			}
		}
		// Ending waits for the finish and the same duration + 0.3 used for the invincibility buff.
		if (isAuthority && finished && fixedAge > Profile.duration + 0.3f)
		{
			outer.SetNextStateToMain();
		}
	}

	void Blink()
	{
		Vector3 pos = target.transform.position;
		// Circle around the target at its own height with a per-hit
		// golden-angle phase (max angular spread).
		Vector3 offset = Quaternion.Euler(0f, dealt * 137.5f, 0f) * Vector3.forward * Profile.blinkDistance;
		Vector3 from = pos;
		Vector3 to = pos + offset;
		if (Physics.Linecast(from, to, out RaycastHit hit, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
		{
			// A wall 2 units out shortens the hop to 1.5 units, but never below 0.8.
			offset = offset.normalized * Mathf.Max(0.8f, hit.distance - 0.5f);
		}
		TeleportHelper.TeleportBody(characterBody, pos + offset, false);
		// Faces back along the offset, toward the target.
		if (characterDirection) characterDirection.forward = -offset.normalized;
	}

	void FireFinisherBeam()
	{
		Vector3 center = BlowCenter();
		Vector3 dir = center - characterBody.corePosition;
		// If the blow center sits on the core, the facing direction is used instead of a zero
		// vector.
		dir = dir.sqrMagnitude > 0.01f ? dir.normalized : (characterDirection ? characterDirection.forward : transform.forward);
		GohanController beamGc = GetComponent<GohanController>();
		Vector3 hands = beamGc ? beamGc.GetHandsPosition(new Ray(GetAimRay().origin, dir)) : characterBody.corePosition + dir * 0.6f;
		Vector3 beamDir = center - hands;
		beamDir = beamDir.sqrMagnitude > 0.01f ? beamDir.normalized : dir;
		float range = Profile.finisherBeam;
		// The visual stops at the first world hit, while the bullet below still uses the full
		// range with world as stopper.
		float ground = Physics.Raycast(hands, beamDir, out RaycastHit beamWall, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) ? beamWall.distance : range;
		// Fades any earlier beam so only one finisher beam exists at a time.
		if (finisherBeam) finisherBeam.FadeOut(0.1f);
		finisherBeam = DBZBeamVisual.Create(Profile.color, DBZBeamVisual.WidthForHitRadius(Profile.finisherBeamRadius, Profile.finisherBeamStyle, false), false, Profile.finisherBeamStyle);
		finisherBeam.SetPoints(hands, hands + beamDir * ground, true);
		Util.PlaySound("Play_titanboss_R_laser_shoot", gameObject);
		Modules.GohanEffects.FlashOverlay(GetModelTransform(), 0.3f);
		if (!isAuthority)
		{
			return;
		}
		GohanStateUtil.Shake(center, 1.2f, 0.4f, 25f);
		// The beam fires from Gohan's hands toward the blow center.
		var bullet = new BulletAttack
		{
			owner = gameObject,
			weapon = gameObject,
			origin = hands,
			aimVector = beamDir,
			bulletCount = 1,
			damage = damageStat * Profile.finisher,
			force = 2500f,
			hitEffectPrefab = Modules.GohanEffects.HeavyImpact,
			isCrit = RollCrit(),
			procCoefficient = 1f,
			radius = Profile.finisherBeamRadius,
			maxDistance = range,
			smartCollision = true,
			stopperMask = LayerIndex.world.mask,
			falloffModel = BulletAttack.FalloffModel.None,
			damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, Profile.source)
		};
		bullet.Fire();
		Effects.HitboxDebug.Bullet(hands, beamDir, range, Profile.finisherBeamRadius, LayerIndex.world.mask);
	}

	public override void OnExit()
	{
		if (finisherBeam) finisherBeam.FadeOut(0.2f);
		// Ends the afterimage tracker only if blinking created one.
		finisherBeam = null; if (ghosts != null) ghosts.End(); Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
		GohanStateUtil.AntiGravity(characterMotor, false);
		GohanStateUtil.SetGuard(this, 0);
		if (!string.IsNullOrEmpty(Profile.chargeAnim) || !string.IsNullOrEmpty(Profile.fireAnim)) Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
		base.OnExit();
	}

	public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Death; }

	Vector3 BlowCenter()
	{
		// Without a target, blows land 2.2 units in front of Gohan.
		return target ? target.transform.position : characterBody.corePosition + (characterDirection ? characterDirection.forward : transform.forward) * 2.2f;
	}

	public override void OnSerialize(NetworkWriter writer)
	{
		base.OnSerialize(writer);
		// The written field order must match the read order in OnDeserialize.
		writer.Write(syncedFound);
		writer.Write(syncedTarget);
	}

	public override void OnDeserialize(NetworkReader reader)
	{
		base.OnDeserialize(reader);
		syncedFound = reader.ReadBoolean();
		syncedTarget = reader.ReadHurtBoxReference();
	}
}
