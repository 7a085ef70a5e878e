using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using EntityStates;
using RoR2;
using GohanMod.Effects;
using GohanMod.Modules;
using GohanMod.Components;

namespace GohanMod.States
{
    /// One dash strike. An optional windup charges first, then a fresh instance from CreateDash() runs the
    /// dash phase: slide toward the target, strike, recover.
    public abstract class RushStrike : BaseSkillState
    {
        /// <summary>
        /// direction, maxTravel, dashPhase and charge are written in OnSerialize and read back in
        /// OnDeserialize. This lets non-authority peers time the arrival visuals from the same
        /// values the authority moves by.
        /// </summary>
        private Vector3 direction;
        private float travel;
        private float maxTravel;
        private bool struck;
        private bool slashShown;
        private bool dashPhase;
        /// <summary>
        /// Starts at 1 so profiles without maxCharge always hit at full strength. EnterWindup
        /// resets it to 0 only for charge profiles.
        /// </summary>
        private float charge = 1f;
        private GameObject aura;
        private RushAuraVisual dashAura;
        private SiphonTether tether;
        private int ghostsLeft;
        // Multi-hit finishers (MoveProfile.hits): the damage drops in staggered blasts after the slam.
        private int strikesDone;
        private int arcsShown;
        private float strikeAge;
        private Vector3 strikePos;
        // passThrough profiles collect the enemies crossed during the dash.
        private readonly HashSet<HealthComponent> passHit = new HashSet<HealthComponent>();

        /// <summary>The move being performed.</summary>
        protected abstract RushProfile Profile { get; }
        /// <summary>True on the windup phase for a profile that has one.</summary>
        protected bool IsWindup => !dashPhase && (Profile.windup > 0f || Profile.maxCharge > 0f);
        /// <summary>How full the windup charge got (0-1).</summary>
        protected float ChargeFraction => charge;
        /// <summary>End-of-dash radius for the current charge.</summary>
        protected float EndRadius => Scaled(Profile.endRadius > 0f ? Profile.endRadius : Profile.radius, Profile.minEndRadius);
        /// <summary>End-of-dash damage for the current charge.</summary>
        protected float EndDamage => Scaled(Profile.endDamage > 0f ? Profile.endDamage : Profile.damage, Profile.minEndDamage);
        /// <summary>
        /// Interpolates only for a charge profile whose minimum is set; otherwise the full value
        /// stands. Example: min 2, full 6, charge 0.5 gives 4.
        /// </summary>
        private float Scaled(float full, float min)
        {
            return Profile.maxCharge > 0f && min > 0f ? Mathf.Lerp(min, full, charge) : full;
        }
        /// <summary>Hit count for the end-of-dash damage sequence — never below 1.</summary>
        private int HitCount => Mathf.Max(1, Profile.hits);
        /// <summary>True when the damage drops in staggered blasts rather than one.</summary>
        private bool Staggered => Profile.hitInterval > 0f && HitCount > 1;
        /// <summary>Seconds from the end slam to the last staggered blast.</summary>
        private float StaggerTime => Staggered ? (HitCount - 1) * Profile.hitInterval : 0f;

        /// <summary>A fresh instance of this exact move for the dash phase.</summary>
        protected virtual RushStrike CreateDash()
        {
            // The dash starts as a new state object, so nothing from the windup carries over
            // except what WindupFixedUpdate copies: dashPhase and charge.
            return (RushStrike)System.Activator.CreateInstance(GetType());
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // A windup profile pays only on its windup instance; the dash instance it hands off to
            // has dashPhase set and skips this. A profile without a windup pays on its only
            // instance.
            if (!dashPhase) KiCost.SpendServer(characterBody, Profile.cost());
            GohanStateUtil.SetGuard(this, Profile.guard);
            if (!dashPhase && Profile.announce) Moves.Popup(characterBody, Profile.name + "!", Profile.color);
            if (Profile.slash > 0) DrawnSword.Draw(GetModelTransform(), IsWindup ? 3f : 2.5f + StaggerTime);

            if (IsWindup)
            {
                EnterWindup();
                return;
            }

            RoR2.Util.PlaySound("Play_loader_shift_release", gameObject);
            if (!string.IsNullOrEmpty(Profile.chargeAnim)) Anim.Pose(this, Profile.chargeAnim);
            else PlayCrossfade("FullBody, Override", "ChargePunch", "ChargePunch.playbackRate", 0.4f, 0.05f);

            // Server only, since buffs are applied by the server. Brief cover for the start of the
            // dash.
            if (NetworkServer.active) characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 0.35f);
            // Opened only on the dash phase on the server. OnExit closes it under the same
            // conditions.
            if (NetworkServer.active && (Profile.lifesteal > 0f || Profile.kiOnHit > 0f))
                Lifesteal.Open(characterBody, Profile.lifesteal, Profile.kiOnHit, Profile.source);
            StartDashVisuals();

            // Only the authority picks the target and the travel. Other peers get direction and
            // maxTravel through serialization.
            if (!isAuthority) return;
            HurtBox target = Moves.FindTarget(this, characterBody, Profile.range + 5f, 35f);
            Vector3 straight = GetAimRay().direction;
            // On the ground the aim is flattened so the dash runs level. Aiming straight down
            // flattens to zero length, and the facing fallback below covers that case.
            if (characterMotor && characterMotor.isGrounded) straight = new Vector3(straight.x, 0f, straight.z).normalized;
            Vector3 toward = target ? target.transform.position - characterBody.corePosition : straight * Profile.range;
            // Stops 1.5 short of the target and never exceeds the range or drops below 0. Example:
            // target 10 away with range 20 gives 8.5.
            maxTravel = Mathf.Min(Profile.range, Mathf.Max(0f, toward.magnitude - 1.5f));
            // A pass-through profile runs through the target instead of short of it: the full profile range,
            // or with a target and stopPast set, that margin beyond the target (kept under the range).
            if (Profile.passThrough) maxTravel = target && Profile.stopPast > 0f
                ? Mathf.Min(Profile.range, toward.magnitude + Profile.stopPast) : Profile.range;
            // Falls back to the facing when the offset is near zero, so normalizing never divides
            // by zero.
            direction = toward.sqrMagnitude > 0.01f ? toward.normalized : characterDirection.forward;
            if (characterMotor) characterMotor.Motor.ForceUnground(0.1f);
            // Gravity stays off for the whole dash. Only the authority dash instance turns it back
            // on in OnExit.
            GohanStateUtil.AntiGravity(characterMotor, true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (IsWindup)
            {
                WindupFixedUpdate();
                return;
            }

            // Keyed to elapsed time against maxTravel / speed, not to travel. This way every peer
            // shows the arrival at the same moment, not only the authority that moves.
            if (!slashShown && fixedAge >= maxTravel / Profile.speed)
            {
                slashShown = true;
                ArrivalVisuals(characterBody.corePosition + direction * 1.5f);
            }
            else if (!slashShown && ghostsLeft > 0 && fixedAge >= (3 - ghostsLeft) * maxTravel / Profile.speed / 3f)
            {
                // One ghost spawns on entry and ghostsLeft starts at 2, so the other two fall at
                // one third and two thirds of the travel time.
                ghostsLeft--;
                AfterimageGhost.Spawn(GetModelTransform(), AfterimageGhost.Brighten(Profile.trailColor), AfterimageGhost.DefaultLife);
            }
            // A multi-hit finisher shows each burst's arc when it lands, not all at once on arrival.
            else if (slashShown && Staggered && arcsShown < HitCount
                && fixedAge >= maxTravel / Profile.speed + arcsShown * Profile.hitInterval)
                StrikeArc(characterBody.corePosition + direction * 1.5f);

            if (!isAuthority) return;

            // travel can overshoot maxTravel by up to one step before the strike fires.
            float step = Profile.speed * GetDeltaTime();
            if (!struck && travel < maxTravel)
            {
                if (characterMotor)
                {
                    characterMotor.rootMotion += direction * step;
                    // Velocity is zeroed so the root motion alone carries the body.
                    characterMotor.velocity = Vector3.zero;
                }
                if (characterDirection) characterDirection.forward = new Vector3(direction.x, 0f, direction.z);
                travel += step;
                if (Profile.passThrough) PassHits();
            }
            else if (!struck)
            {
                // Latches, so Strike runs once per dash even though this branch is reached every
                // tick after travel ends.
                struck = true;
                strikeAge = fixedAge;
                Strike();
            }
            else if (strikesDone < HitCount && fixedAge >= strikeAge + strikesDone * Profile.hitInterval)
            {
                // Only staggered moves get here. Example: 3 hits at 0.2 s land at strikeAge +0,
                // +0.2 and +0.4, matching a StaggerTime of 0.4.
                StrikeHit();
            }

            // Leaves after travel time plus recover plus the staggered tail, and only once every
            // hit has landed.
            if (struck && strikesDone >= HitCount && fixedAge > travel / Profile.speed + Profile.recover + StaggerTime)
                outer.SetNextStateToMain();
            // Hard cap, so a dash that never completes its travel still returns to the main state.
            if (fixedAge > 2.25f + Profile.recover + StaggerTime) outer.SetNextStateToMain();
        }

        private void PassHits()
        {
            // passHit keeps each enemy to one blast per dash. Distinct merges several hurtboxes of
            // one body within a tick; the caster and its own team are excluded.
            HitboxDebug.Sphere(characterBody.corePosition, Profile.radius, HitboxDebug.BlastColor, 0.06f);
            foreach (HealthComponent health in Physics.OverlapSphere(characterBody.corePosition, Profile.radius, RoR2.LayerIndex.entityPrecise.mask)
                                                      .Select(c => c.GetComponent<HurtBox>())
                                                      .Where(h => h && h.healthComponent && h.healthComponent != healthComponent && h.teamIndex != GetTeam())
                                                      .Select(h => h.healthComponent)
                                                      .Distinct().ToList())
                if (passHit.Add(health))
                    Moves.Blast(this, characterBody, health.body ? health.body.corePosition : health.transform.position,
                        2f, Profile.damage, 800f, Profile.source, bonus: Vector3.up * 600f,
                        effect: GohanEffects.HeavyImpact, effectScale: 2f);
        }

        private void Strike()
        {
            if (!string.IsNullOrEmpty(Profile.fireAnim)) Anim.Pose(this, Profile.fireAnim);
            // Slams 1.5 ahead of the body, the same margin the dash stopped short of the target.
            Vector3 center = characterBody.corePosition + direction * 1.5f;
            RoR2.Util.PlaySound("Play_loader_R_shock", gameObject);
            GohanStateUtil.Shake(center, Profile.impactShake, 0.4f, 25f);
            // Stored so later staggered hits land at the slam point rather than wherever the body
            // has drifted.
            strikePos = center;

            // Single-hit moves fire every blast right here; a multi-hit finisher fires its first one here
            // and the rest on StrikeHit's hitInterval schedule.
            for (int i = 0; i < (Staggered ? 1 : HitCount); i++) StrikeHit();
            if (characterMotor) characterMotor.velocity = Vector3.zero;
        }

        /// <summary>One blast of the end-of-dash damage. A multi-hit finisher (MoveProfile.hits) fires several:
        /// each carries damage/hits and only the last one carries the launch.</summary>
        private void StrikeHit()
        {
            // The index is taken before the increment, so the first hit is 0 and the last is
            // HitCount - 1.
            int index = strikesDone++;
            // A slam overrides the upward launch when both are set.
            Vector3 launch = Profile.slam > 0f ? Vector3.down * Profile.slam : Vector3.up * Profile.launch;
            float radius = EndRadius;
            // Without an impactEffect the blast flashes HeavyImpact.
            GameObject flash = Profile.impactEffect != null ? Profile.impactEffect() : GohanEffects.HeavyImpact;
            // With an impactEffect the flash takes impactEffectScale, or the blast radius when that is 0; otherwise 3.
            float scale = Profile.impactEffect != null
                ? (Profile.impactEffectScale > 0f ? Profile.impactEffectScale : radius) : 3f;
            // Damage is split evenly across hits, for example 12 over 3 hits is 4 each. Earlier
            // staggered hits use half grip and no launch, so targets stay in place for the final
            // one.
            bool last = index == HitCount - 1;
            Moves.Blast(this, characterBody, strikePos, radius, EndDamage / HitCount,
                1500f, Profile.source,
                bonus: last ? launch : Vector3.zero, proc: Staggered && !last ? 0.5f : 1f, effect: flash, effectScale: scale);
        }

        /// <summary>The windup pose of a charge profile: power-up aura and flash.</summary>
        private void EnterWindup()
        {
            // Only charge profiles start from empty. A plain windup keeps charge at 1.
            if (Profile.maxCharge > 0f) charge = 0f;
            Anim.Pose(this, Profile.chargeAnim, "PowerUpPose");
            RoR2.Util.PlaySound("Play_loader_R_activate", gameObject);
            GohanEffects.FlashOverlay(GetModelTransform(), Mathf.Max(0.3f, Profile.windup));
            // Headless builds skip the aura, so aura stays null and both Update and OnExit pass
            // over it.
            if (Application.isBatchMode) return;
            // The profile's aura colours, falling back to its main colour and a lighter accent when unset.
            Color own = Profile.auraColor.a > 0f ? Profile.auraColor : Profile.color;
            Color accent = Profile.auraAccent.a > 0f ? Profile.auraAccent : Color.Lerp(own, Color.white, 0.45f);
            aura = new GameObject("DBZRushWindupAura");
            aura.transform.SetParent(transform, false);
            aura.transform.localPosition = Vector3.up * 1f;
            GohanEffects.CreateParticles(aura.transform, "Flame", GohanEffects.GlowMaterial, new Color(own.r, own.g, own.b, 0.9f), 140f, 0.5f, 0.45f, 2.5f, 0.9f, true, shape: ParticleSystemShapeType.Sphere, gravity: -1.2f);
            GohanEffects.CreateParticles(aura.transform, "Embers", GohanEffects.GlowMaterial, new Color(accent.r, accent.g, accent.b, 0.9f), 50f, 0.2f, 0.6f, 3f, 0.8f, true, shape: ParticleSystemShapeType.Sphere, gravity: -2f);
            GohanEffects.CreateLight(aura.transform, own, 8f, 3f);
        }

        /// <summary>The aura grows while the charge builds.</summary>
        public override void Update()
        {
            base.Update();
            if (aura && Profile.maxCharge > 0f)
                aura.transform.localScale = Vector3.one * Mathf.Lerp(0.8f, 1.6f, Mathf.Clamp01((age - Profile.windup) / Profile.maxCharge));
        }

        private void WindupFixedUpdate()
        {
            if (characterMotor) characterMotor.velocity = Vector3.zero;
            if (characterBody) characterBody.SetAimTimer(1f);
            if (!isAuthority) return;
            // Nothing charges or fires until the fixed windup has elapsed.
            if (fixedAge < Profile.windup) return;

            bool scaling = Profile.maxCharge > 0f;
            // At a ChargeRate of 1 and maxCharge of 2, the charge fills after 2 s of holding.
            if (scaling) charge = Mathf.Clamp01(charge + GetDeltaTime() * Fighters.ChargeRate(characterBody) / Profile.maxCharge);
            // No button slot to hold: fire at full charge.
            if (scaling && !activatorSkillSlot) charge = 1f;
            // Keep charging while the key is held, until full or the time limit is out.
            if (scaling && charge < 1f && IsKeyDownAuthority() && fixedAge < Profile.windup + Profile.maxCharge * 3f) return;

            RushStrike dash = CreateDash();
            // dashPhase makes the new instance skip the windup, the cost and the announce.
            // Non-charge windups always dash at full.
            dash.dashPhase = true;
            dash.charge = scaling ? charge : 1f;
            outer.SetNextState(dash);
        }

        /// <summary>The afterimage ghosts and the trail aura.</summary>
        private void StartDashVisuals()
        {
            bool ghosts = Profile.trailColor.a > 0f;
            if (ghosts)
            {
                AfterimageGhost.Spawn(GetModelTransform(), AfterimageGhost.Brighten(Profile.trailColor), AfterimageGhost.DefaultLife);
                ghostsLeft = 2;
            }
            if (ghosts || Profile.shellColor.a > 0f)
            {
                // Pass-through profiles without a shellRadius show their hit radius. Others get
                // radius 0.
                float shellRadius = Profile.shellRadius > 0f ? Profile.shellRadius : Profile.passThrough ? Profile.radius : 0f;
                dashAura = RushAuraVisual.Create(characterBody, Profile.shellColor, shellRadius, Profile.trailColor,
                    Profile.trailColor2.a > 0f ? Profile.trailColor2 : Profile.trailColor);
            }
            // Siphon visuals for profiles with lifesteal or Ki on hit.
            if (Profile.lifesteal > 0f || Profile.kiOnHit > 0f)
                tether = SiphonTether.Listen(characterBody, Profile.color, Profile.source);
        }

        /// <summary>What to draw where the body came to rest — the arc or the slash along the travel
        /// direction — plus the impact shockwave.</summary>
        private void ArrivalVisuals(Vector3 center)
        {
            if (dashAura) dashAura.Stop();
            // Cleared so OnExit does not stop the same aura a second time.
            dashAura = null;
            // The first staggered arc shows here. FixedUpdate shows the rest on the hitInterval
            // schedule.
            if (Staggered) StrikeArc(center);
            else if (Profile.slash > 0) SwordSlashVisual.ForRush(characterBody, center, direction, Profile.slash == 2, EndRadius);
            if (Profile.impactRing)
            {
                // At foot height, not core height, so the shockwave sits on the ground.
                Vector3 at = center + (characterBody.footPosition - characterBody.corePosition);
                Shockwave.PowerBurst(at, EndRadius, Profile.impactColor.a > 0f ? Profile.impactColor : Profile.color, 0.5f, blastCenter: center);
                if (Profile.impactAccent.a > 0f) Shockwave.Ground(at, EndRadius, Profile.impactAccent, blastCenter: center);
            }
            OnArrival(center);
        }

        /// <summary>One burst of the staggered finisher: a swing sound after the first, and a sword arc
        /// for each burst, the last one as the full rush slash.</summary>
        private void StrikeArc(Vector3 center)
        {
            // The first arc plays no swing sound.
            int index = arcsShown++;
            if (index > 0) RoR2.Util.PlaySound(Profile.staggerSound ?? "Play_merc_sword_swing", gameObject);
            if (Profile.slash <= 0) return;
            // Only the final burst gets the full rush slash. Earlier ones use the barrage arc for
            // their index.
            if (index == HitCount - 1)
                SwordSlashVisual.ForRush(characterBody, center, direction, Profile.slash == 2, EndRadius);
            else SwordSlashVisual.ForBarrage(characterBody, center, index, EndRadius);
        }

        /// <summary>Profile-specific extra on arrival.</summary>
        protected virtual void OnArrival(Vector3 center) { }

        public override void OnExit()
        {
            if (aura) Destroy(aura);
            if (dashAura) dashAura.Stop();
            if (tether) tether.Close(0.5f);
            // Mirrors OnEnter: closes only on the server and only for the dash phase that opened
            // it.
            if (NetworkServer.active && !IsWindup && (Profile.lifesteal > 0f || Profile.kiOnHit > 0f))
                Lifesteal.Close(characterBody, 0.5f);
            // The gesture layer is released only when leaving the windup.
            if (IsWindup) Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override");
            // Only the authority's dash instance turned anti-gravity on, so only it turns it off.
            if (isAuthority && !IsWindup) GohanStateUtil.AntiGravity(characterMotor, false);
            GohanStateUtil.SetGuard(this, 0);
            if (!string.IsNullOrEmpty(Profile.chargeAnim) || !string.IsNullOrEmpty(Profile.fireAnim)) Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override");
            base.OnExit();
        }

        /// <summary>
        /// Only death can interrupt the move once it has started.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() { return InterruptPriority.Death; }

        public override void OnSerialize(NetworkWriter writer)
        {
            // The write order must match OnDeserialize exactly.
            base.OnSerialize(writer);
            writer.Write(direction);
            writer.Write(maxTravel);
            writer.Write(dashPhase);
            writer.Write(charge);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            direction = reader.ReadVector3();
            maxTravel = reader.ReadSingle();
            dashPhase = reader.ReadBoolean();
            charge = reader.ReadSingle();
        }
    }
}
