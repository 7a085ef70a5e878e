/*
 * Fires the sustained beam after a charge. OnEnter derives range, radius and damage per second
 * from the profile, chargeMult and the form's beamScale, locks the aim direction on the authority,
 * and builds the beam visual. UpdatePoints recomputes the start from the body anchor and the end
 * from a world raycast; Update calls it for the visual and each damage Tick calls it again.
 * FixedUpdate pins the body, runs ticks at an attack-speed-scaled rate, and returns to main after
 * duration, while chargeMult and direction are serialized so other copies draw the same line.
 */
using System.Collections.Generic;
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    // The sustained beam fired after a charge: holds the locked direction with the beam
    // attached, and ticks damage along it.
    public abstract class FireBeamBase : BaseSkillState
    {
        protected abstract BeamProfile Profile { get; }

        /// <summary>
        /// Damage per tick divides dps by this constant, while the tick rate multiplies it by
        /// attack speed, so attack speed raises total damage rather than per-tick damage.
        /// </summary>
        private const float TicksPerSecond = 7f;

        Vector3 direction;
        Vector3 start;
        Vector3 end;
        float range;
        float radius;
        float dps;
        bool hitWorld;
        float tickTimer;
        float shakeTimer;
        DBZBeamVisual beam;
        GohanController gohan;

        public override void OnEnter()
        {
            base.OnEnter();
            gohan = GetComponent<GohanController>();
            BeamProfile p = Profile;
            var form = Fighters.CurrentForm(characterBody);
            float scale = form != null ? form.beamScale : 1f;
            // At chargeMult 2 with range 60, radius 1.2 and scale 1, this gives range 90 and
            // radius 1.53, and dps gains one dpsPerCharge.
            range = p.range + 30f * (chargeMult - 1f);
            radius = (p.radius + 0.33f * (chargeMult - 1f)) * scale;
            dps = p.dps + p.dpsPerCharge * (chargeMult - 1f);
            // Only the authority reads aim; other copies take direction from OnDeserialize, so
            // every copy keeps the line locked here.
            if (isAuthority)
                direction = GetAimRay().direction;

            // Sound: the waves cue both shots, the beams their own.
            if (p.waveSound)
            {
                foreach (string cue in BeamProfile.WaveSounds)
                    Util.PlaySound(cue, gameObject);
            }
            else
            {
                Util.PlaySound(p.fireSound, gameObject);
                if (!string.IsNullOrEmpty(p.loopSound))
                    Util.PlaySound(p.loopSound, gameObject);
            }

            if (!string.IsNullOrEmpty(p.fireAnim))
                Anim.Pose(this, p.fireAnim, null, "Gesture, Override");
            else
                this.PlayAnimation("Grapple", "FireHookIntro");

            DBZBeamStyle style = p.beamStyle != DBZBeamStyle.Auto ? p.beamStyle
                : DBZBeamVisual.StyleFromName(p.name);
            beam = DBZBeamVisual.Create(p.color, DBZBeamVisual.WidthForHitRadius(radius, style, p.spiral),
                p.spiral, style, new DBZBeamVisual.Tint
                {
                    core = p.coreColor, rim = p.rimColor, end = p.endColor, flat = p.flatWave
                });
            UpdatePoints();
            beam.SetPoints(start, end, hitWorld);
            GohanStateUtil.SetGuard(this, p.fireGuard);
            GohanStateUtil.AntiGravity(characterMotor, true);
            GohanEffects.FlashOverlay(GetModelTransform(), 0.4f);
            characterBody.SetAimTimer(p.duration + 1f);
        }

        /// <summary>
        /// The start is the profile's anchor, the hands, or one unit along the aim when there is no
        /// controller. It then casts against world geometry only: end stops at the wall or at full
        /// range, and hitWorld records which.
        /// </summary>
        void UpdatePoints()
        {
            Ray aim = new Ray(GetAimRay().origin, direction);
            start = gohan
                ? (Profile.originAnchor != Anchor.Hands
                    ? Anchors.Position(gohan, Profile.originAnchor, aim, true)
                    : gohan.GetHandsPosition(aim))
                : aim.origin + direction;
            float hit = range;
            hitWorld = false;
            if (Physics.Raycast(start, direction, out RaycastHit wall, range, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                hit = wall.distance;
                hitWorld = true;
            }
            end = start + direction * hit;
        }

        public override void Update()
        {
            base.Update();
            // Recomputed every frame so the beam follows the moving anchor while the direction
            // stays locked.
            UpdatePoints();
            if (beam)
                beam.SetPoints(start, end, hitWorld);
            shakeTimer -= Time.deltaTime;
            if (shakeTimer <= 0f && isAuthority)
            {
                shakeTimer = 0.3f;
                // Strength is 0.1 + 0.1 × chargeMult, so 0.4 at chargeMult 3, capped at 2; only
                // the authority shakes, once every 0.3 s.
                GohanStateUtil.Shake(start, Mathf.Min(0.1f + 0.1f * chargeMult, 2f), 0.4f, 25f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor)
            {
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
            if (characterDirection)
                characterDirection.forward = new Vector3(direction.x, 0f, direction.z);

            // At attack speed 1 this is 7 ticks a second, and 2 gives 14. The while loop catches
            // up when a frame spans several intervals, and because tickTimer starts at 0 the first
            // tick lands on the first FixedUpdate.
            float rate = TicksPerSecond * Mathf.Max(0.1f, attackSpeedStat);
            tickTimer -= GetDeltaTime();
            while (tickTimer <= 0f)
            {
                tickTimer += 1f / rate;
                Tick();
            }

            if (isAuthority && fixedAge >= Profile.duration)
                outer.SetNextStateToMain();
        }

        void Tick()
        {
            // The tick loop runs on every copy, but only the authority fires bullets.
            if (!isAuthority)
                return;
            UpdatePoints();
            float length = Vector3.Distance(start, end);
            var bullet = new BulletAttack
            {
                owner = gameObject,
                weapon = gameObject,
                origin = start,
                aimVector = direction,
                minSpread = 0f,
                maxSpread = 0f,
                bulletCount = 1,
                damage = damageStat * dps / TicksPerSecond,
                force = 500f,
                hitEffectPrefab = GohanEffects.PunchImpact,
                isCrit = RollCrit(),
                procCoefficient = 0.6f,
                radius = radius,
                maxDistance = length + 1f,
                smartCollision = true,
                stopperMask = LayerIndex.world.mask,
                falloffModel = BulletAttack.FalloffModel.None,
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, Profile.source),
            };
            if (Profile.flatWave > 0f)
                FireFlat(bullet, length);
            else
            {
                bullet.Fire();
                HitboxDebug.Bullet(start, direction, length + 1f, radius, LayerIndex.world.mask);
            }
            // About a third of the ticks that reach a wall spawn an impact effect sized to the
            // beam.
            if (hitWorld && Random.value < 0.35f)
                GohanEffects.Spawn(GohanEffects.BeamImpact, end, Quaternion.identity, radius * 2.5f, true);
        }

        // A flat wave: the same beam, laid across its whole width instead of at a point.
        // Each body is struck once per tick, so the passes add width and never extra damage.
        void FireFlat(BulletAttack bullet, float length)
        {
            // Example: radius 1.2 and flatWave 0.25 give wave 0.3 and 4 passes at offsets -0.9,
            // -0.3, 0.3 and 0.9, whose 0.3 radii together cover -1.2 to 1.2.
            float wave = Mathf.Clamp(Profile.flatWave, 0.05f, 1f) * radius;
            int passes = Mathf.Max(1, Mathf.CeilToInt(radius / wave));
            // Sideways axis for the passes; a near-vertical direction makes the cross product with
            // up vanish, so world forward is used instead.
            Vector3 side = Vector3.Cross(direction, Vector3.up);
            if (side.sqrMagnitude < 0.001f)
                side = Vector3.Cross(direction, Vector3.forward);
            side.Normalize();

            var struck = new HashSet<GameObject>();
            bullet.radius = wave;
            // Bodies already in struck skip the default handling, while world hits and first hits
            // go to DefaultHitCallback. The set lives for one call, so each tick can strike a body
            // again.
            bullet.hitCallback = (BulletAttack b, ref BulletAttack.BulletHit h) =>
                (h.entityObject && !struck.Add(h.entityObject))
                    || BulletAttack.DefaultHitCallback(b, ref h);

            for (int i = 0; i < passes; ++i)
            {
                float offset = passes == 1 ? 0f
                    : Mathf.Lerp(-(radius - wave), radius - wave, i / (float)(passes - 1));
                bullet.origin = start + side * offset;
                bullet.Fire();
                HitboxDebug.Bullet(bullet.origin, direction, length + 1f, wave, LayerIndex.world.mask);
            }
        }

        public override void OnExit()
        {
            if (beam)
                beam.FadeOut(0.18f);
            beam = null;
            if (!string.IsNullOrEmpty(Profile.stopLoopSound))
                Util.PlaySound(Profile.stopLoopSound, gameObject);
            this.PlayAnimation("Grapple", "FireHookExit");
            // The override layer is released only when fireAnim was posed; the fallback pose used
            // the Grapple layer, which FireHookExit above closes.
            if (!string.IsNullOrEmpty(Profile.fireAnim))
                Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
            GohanStateUtil.SetGuard(this, 0);
            GohanStateUtil.AntiGravity(characterMotor, false);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Sends chargeMult and direction so other copies compute the same range, radius, dps
            // and line.
            writer.Write(chargeMult);
            writer.Write(direction);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            chargeMult = reader.ReadSingle();
            direction = reader.ReadVector3();
        }

        /// <summary>
        /// Starts at 1, which leaves range, radius and dps at the profile's base values.
        /// </summary>
        public float chargeMult = 1f;
    }
}
