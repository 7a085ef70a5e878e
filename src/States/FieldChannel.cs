/*
 * Channels a stationary field around Gohan's feet. On entry it spends ki, raises guard and builds
 * a particle and light visual that follows his feet. FixedUpdate pins him in place and ticks at a
 * fixed rate until the duration passes. On each tick the server slows enemies in range and the
 * authority deals a radial blast that pushes or pulls. OnExit destroys the visual and clears
 * guard.
 */
using System.Linq;
using EntityStates;
using GohanMod.Effects;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States;
// Ground channel: a field around Gohan that slows and damages enemies on each tick.
public class FieldProfile : MoveProfile
{
	public bool pull;
	/// <summary>
	/// Defaults: a 12-unit field for 4 s at two ticks per second.
	/// </summary>
	public float radius = 12f; public float duration = 4f; public float tickDamage = 1f; public float ticksPerSecond = 2f;
	public bool slow = true; public bool stunFirst = true;
}

public abstract class FieldChannel : EntityStates.BaseSkillState
{
	protected abstract FieldProfile Profile { get; }
	float timer; int ticks; GameObject visual;

	public override void OnEnter()
	{
		base.OnEnter();
		Modules.KiCost.SpendServer(characterBody, Profile.cost());
		GohanStateUtil.SetGuard(this, Mathf.Max(100, Profile.guard));
		if (Profile.announce)
		{
			Moves.Popup(characterBody, Profile.name + "!", Profile.color);
		}
		// Plants where he stands and shows his charge pose.
		Anim.Pose(this, Profile.chargeAnim, "PowerUpPose", "Gesture, Override");
		Util.PlaySound("Play_loader_R_activate", gameObject);
		visual = new GameObject("DBZField");
		visual.transform.position = characterBody.footPosition;
		var ring = Modules.GohanEffects.CreateParticles(visual.transform, "Ring", Modules.GohanEffects.GlowMaterial, new Color(Profile.color.r, Profile.color.g, Profile.color.b, 0.6f), 120f, 0.8f, 1.2f, 1.5f, Profile.radius, true, ParticleSystemShapeType.Circle, -0.2f);
		// Turns the circle emitters from their vertical plane to lie flat on the ground.
		ring.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
		var motes = Modules.GohanEffects.CreateParticles(visual.transform, "Motes", Modules.GohanEffects.GlowMaterial, Color.Lerp(Profile.color, Color.white, 0.4f), 60f, 0.35f, 1.5f, 3f, Profile.radius * 0.9f, true, ParticleSystemShapeType.Circle, -0.5f);
		motes.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
		Modules.GohanEffects.CreateLight(visual.transform, Profile.color, Profile.radius * 1.5f, 3f);
		Shockwave.PowerBurst(characterBody.footPosition, Profile.radius, Profile.color, 0.9f, characterBody.corePosition);
	}

	public override void FixedUpdate()
	{
		base.FixedUpdate();
		if (characterMotor)
		{
			characterMotor.velocity = Vector3.zero;
		}
		if (visual)
		{
			visual.transform.position = characterBody.footPosition;
		}
		// The timer starts at 0, so the first tick fires on the first frame.
		timer -= GetDeltaTime();
		if (timer <= 0f)
		{
			// Rates below 0.5 are treated as 0.5, so ticks are at most 2 s apart; the default of 2
			// gives 0.5 s.
			timer = 1f / Mathf.Max(0.5f, Profile.ticksPerSecond);
			Tick();
		}
		if (isAuthority && fixedAge >= Profile.duration)
		{
			outer.SetNextStateToMain();
		}
	}

	void Tick()
	{
		ticks++;
		GohanStateUtil.Shake(characterBody.corePosition, 0.3f, 0.3f, 25f);
		if (NetworkServer.active && Profile.slow)
		{
			// Field time: slow every enemy caught inside.
			Vector3 c = characterBody.corePosition;
			// Distinct keeps a body with several hurtboxes from being handled more than once; the
			// one-second slow is refreshed each tick.
			foreach (CharacterBody body in Physics.OverlapSphere(c, Profile.radius, LayerIndex.entityPrecise.mask).Select(c2 => c2.GetComponent<HurtBox>()).Where(h => h && h.healthComponent && h.teamIndex != GetTeam() && h.healthComponent.body).Select(h => h.healthComponent.body).Distinct())
			{
				body.AddTimedBuff(RoR2Content.Buffs.Slow60, 1f);
			}
		}
		if (!isAuthority)
		{
			return;
		}
		// A pull uses -1200 force instead of a 300 push; a stun is applied on the first tick only
		// when stunFirst is set.
		Moves.Blast(this, characterBody, characterBody.corePosition, Profile.radius, Profile.tickDamage, Profile.pull ? -1200f : 300f, Profile.source, Profile.stunFirst && ticks == 1, default, 0.4f, null, 1f);
	}

	public override void OnExit()
	{
		if (visual) Destroy(visual);
		Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
		GohanStateUtil.SetGuard(this, 0);
		base.OnExit();
	}

	public override EntityStates.InterruptPriority GetMinimumInterruptPriority() { return EntityStates.InterruptPriority.Death; }
}
