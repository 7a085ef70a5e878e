/*
 * Shared machinery for signature moves: Moves picks targets and fires blast attacks, MoveProfile
 * and its VolleyProfile subclass carry per-move tuning, Anim plays poses on the gesture layer, and
 * FireVolley is the abstract hold-to-fire state that a subclass drives by supplying a Profile.
 * FireVolley spends ki on entry, drains it while held, fires through Shoot on a timer scaled by
 * attack speed, and on the authority ends when the button is released, time or ki runs out, or a
 * non-orb volley reaches its shot cap. Orb volleys lock a target on the authority and pass it to
 * other instances through the state's serialization.
 */
using EntityStates;
using GohanMod.Components;
using GohanMod.DebugTools;
using GohanMod.Effects;
using GohanMod.Modules;
using BepInEx.Configuration;
using RoR2;
using RoR2.Projectile;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    //Targeting, blast damage and presentation shared by the signature moves.
    public static class Moves
    {
        /// <summary>
        /// The tracker's target wins whenever it is alive and within range, with no angle or
        /// line-of-sight check; otherwise the first result of a cone search along the aim is
        /// returned, or null when nothing qualifies.
        /// </summary>
        public static HurtBox FindTarget(BaseState s, CharacterBody body, float range, float angle = 35f)
        {
            HuntressTracker tracker = body.GetComponent<HuntressTracker>();
            HurtBox tracked = tracker ? tracker.GetTrackingTarget() : null;
            if (tracked && tracked.healthComponent && tracked.healthComponent.alive &&
                Vector3.Distance(tracked.transform.position, body.corePosition) <= range)
            {
                return tracked;
            }
            // Without an input bank the search starts at the core and looks along the body's
            // forward.
            Ray aim = new Ray(body.inputBank ? body.inputBank.aimOrigin : body.corePosition, body.inputBank ? body.inputBank.aimDirection : body.transform.forward);
            // Enemies of the body's team are searched, or of the player team when the body has no
            // team component; DistanceAndAngle sorting puts the preferred candidate first.
            BullseyeSearch search = new BullseyeSearch
            {
                searchOrigin = aim.origin,
                searchDirection = aim.direction,
                maxDistanceFilter = range,
                maxAngleFilter = angle,
                teamMaskFilter = TeamMask.GetEnemyTeams(body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player),
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.DistanceAndAngle
            };
            search.RefreshCandidates();
            // Removes the caster in case it is among the candidates.
            search.FilterOutGameObject(body.gameObject);
            return search.GetResults().FirstOrDefault();
        }

        /// <summary>
        /// Damage is body.damage × coefficient with no falloff, so every target inside radius takes
        /// the full amount: damage 12 and coefficient 4 give 48. Crit is rolled once for the whole
        /// blast, and stun swaps the damage type to a one-second stun.
        /// </summary>
        public static BlastAttack.Result Blast(BaseState s, CharacterBody body, Vector3 pos, float radius, float coefficient, float force, DamageSource source, bool stun = false, Vector3 bonus = default, float proc = 1f,
            GameObject effect = null, float effectScale = 1f)
        {
            // The optional effect spawns at the blast position before the attack fires.
            if (effect)
            {
                GohanEffects.Spawn(effect, pos, Quaternion.identity, effectScale, true);
            }
            HitboxDebug.Sphere(pos, radius);
            BlastAttack blast = new BlastAttack
            {
                attacker = body.gameObject,
                inflictor = body.gameObject,
                teamIndex = body.teamComponent ? body.teamComponent.teamIndex : TeamIndex.Player,
                baseDamage = body.damage * coefficient,
                baseForce = force,
                bonusForce = bonus,
                position = pos,
                radius = radius,
                procCoefficient = proc,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = body.RollCrit(),
                damageType = new DamageTypeCombo(stun ? DamageType.Stun1s : DamageType.Generic, DamageTypeExtended.Generic, source),
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            return blast.Fire();
        }

        //Shown only to the local player of that body.
        public static void Popup(CharacterBody body, string text, Color c)
        {
            KiHudBar.PopupIfLocal(body, text, c);
        }
    }

    //Settings every move shares: cost, name, colour, announcement, damage source, guard and poses.
    public class MoveProfile
    {
        /// <summary>
        /// A delegate, so the config entry is looked up each time the cost is read; the default
        /// yields null.
        /// </summary>
        public Func<ConfigEntry<float>> cost = () => null;
        public string name;
        public Color color = new Color(0.4f, 0.8f, 1f);
        public bool announce;
        public DamageSource source = DamageSource.Special;
        /// <summary>
        /// FireVolley applies this on entry and resets guard to 0 on exit.
        /// </summary>
        public int guard = 50;
        //Pose names played through Anim.Pose.
        public string chargeAnim;
        public string fireAnim;
    }

    //Gesture layer helpers for the move states.
    public static class Anim
    {
        /// <summary>
        /// Default fade passed to LayerRelease when a gesture layer is let go.
        /// </summary>
        public const float Release = 0.15f;

        public static void ReleaseLater(Animator animator, string layer, float fade = Release)
        {
            LayerRelease.Request(animator, layer, fade);
        }

        //Plays a pose on the gesture layer, else the fallback on its own layer.
        public static void Pose(BaseState s, string pose, string fallback = null, string fallbackLayer = "Gesture, Override")
        {
            // Looked up by reflection on every call; if the method is not found nothing plays.
            MethodInfo crossfade = typeof(EntityState).GetMethod("PlayCrossfade", BindingFlags.Instance | BindingFlags.NonPublic, null,
                new[] { typeof(string), typeof(string), typeof(float) }, null);
            if (crossfade == null)
            {
                return;
            }
            // pose takes priority and always goes to "Gesture, Override" with a 0.08 crossfade;
            // the fallback plays only when pose is empty, and with both empty nothing plays.
            if (!string.IsNullOrEmpty(pose))
            {
                crossfade.Invoke(s, new object[] { "Gesture, Override", pose, 0.08f });
                return;
            }
            if (!string.IsNullOrEmpty(fallback))
            {
                crossfade.Invoke(s, new object[] { fallbackLayer, fallback, 0.1f });
            }
        }

        //The mirrored variant of a pose ("_M"), when the gesture layer has one.
        public static string Mirror(Animator animator, string pose)
        {
            if (!animator || string.IsNullOrEmpty(pose))
            {
                return pose;
            }
            int layer = animator.GetLayerIndex("Gesture, Override");
            string mirrored = pose + "_M";
            // Example: "Blast" becomes "Blast_M" only if that state exists on the gesture layer; a
            // missing animator, layer or pose returns the input unchanged.
            if (layer < 0 || !animator.HasState(layer, Animator.StringToHash(mirrored)))
            {
                return pose;
            }
            return mirrored;
        }
    }

    // Hold-to-fire volley profile. The prefab is resolved per shot, so each move can use its own projectile.
    public class VolleyProfile : MoveProfile
    {
        //Each stock beyond the skill's base stock adds this many shots to the cap.
        public const int BonusShotsPerMag = 2;

        public bool rightHandOnly;
        /// <summary>
        /// With these defaults a volley fires 5 shots per second at 1.2 × damage each.
        /// </summary>
        public float damagePerShot = 1.2f, shotsPerSecond = 5f, kiPerSecond = 15f, spread = 2.5f;
        public float minDuration = 0.6f, maxDuration = 6f;
        public int maxShots = 10;
        /// <summary>
        /// FireVolley calls this on each shot, and WarmProjectiles calls it at load.
        /// </summary>
        public Func<GameObject> projectile = () => GohanProjectiles.KiBlast;
        public string sound = "Play_mage_m1_shoot";
        //Non-null replaces the bolts with a hitscan beam down the same spread cone.
        public LaserSpec laser;
        //Non-null locks the volley onto a target when it begins and drives hovering orbs at it.
        public OrbSpec orbs;
    }

    public abstract class FireVolley : BaseSkillState
    {
        /// <summary>
        /// Starts at 0, so the first shot fires on the first FixedUpdate.
        /// </summary>
        private float timer;
        /// <summary>
        /// Toggled before each shot; right-hand-only profiles keep it false, so every shot comes
        /// from the right hand.
        /// </summary>
        private bool leftHand;
        private GohanController gohan;
        private int shots, shotCap = Int32.MaxValue;
        //Orb volleys: the locked target and anchor, sent with the state.
        private HurtBoxReference orbTarget;
        private Vector3 orbAnchor;

        protected abstract VolleyProfile Profile { get; }
        public VolleyProfile PublicProfile { get { return Profile; } }

        public override void OnEnter()
        {
            base.OnEnter();
            gohan = GetComponent<GohanController>();
            shotCap = Profile.maxShots;
            if (base.activatorSkillSlot && base.activatorSkillSlot.skillDef)
            {
                // Example: skill base stock 1 raised to a max stock of 3 gives 2 extra stocks, so
                // maxShots 10 becomes a cap of 14.
                int extraStocks = Mathf.Max(0, base.activatorSkillSlot.maxStock - base.activatorSkillSlot.skillDef.baseMaxStock);
                shotCap += VolleyProfile.BonusShotsPerMag * extraStocks;
            }
            // The upfront cost is spent once on entry, apart from the per-second drain while held.
            KiCost.SpendServer(characterBody, Profile.cost());
            GohanStateUtil.SetGuard(this, Profile.guard);
            if (Profile.announce)
            {
                Moves.Popup(characterBody, Profile.name + "!", Profile.color);
            }
            base.StartAimMode(2f);
            if (Profile.orbs != null)
            {
                // Only the authority locks a target; other instances use the target and anchor
                // received in OnDeserialize, so Begin runs everywhere with the same lock.
                if (base.isAuthority)
                {
                    HoverOrbs.Lock(characterBody, base.GetAimRay(), Profile.orbs,
                        out orbTarget, out orbAnchor);
                }
                HoverOrbs.Begin(characterBody, orbTarget.ResolveHurtBox(), orbAnchor, Profile);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            base.characterBody.SetAimTimer(2f);
            float dt = base.GetDeltaTime();
            // Unity bool conversion: true when the state was entered from a skill slot, and only
            // then is ki drained or the button checked.
            bool charging = base.activatorSkillSlot;
            if (charging)
            {
                KiCost.DrainServer(characterBody, Profile.cost(), Profile.kiPerSecond, dt);
            }
            if (base.characterMotor && !base.characterMotor.isGrounded &&
                base.characterMotor.velocity.y < -1f)
            {
                // Falling is capped to a slow drift while the volley lasts.
                base.characterMotor.velocity = new Vector3(base.characterMotor.velocity.x, -1f, base.characterMotor.velocity.z);
            }
            timer -= dt;
            if (timer <= 0f)
            {
                // Orb volleys stop shooting at the cap but keep running until a duration limit;
                // other volleys ignore the cap here and are ended by the authority check below.
                if (Profile.orbs == null || shots < shotCap)
                {
                    // Attack speed is clamped to 0.5–4: at 5 shots per second and attack speed 1.5
                    // the next shot comes after 1 / 7.5 ≈ 0.133 s.
                    timer = 1f / (Profile.shotsPerSecond * Mathf.Clamp(base.attackSpeedStat, 0.5f, 4f));
                    Shoot();
                    shots++;
                }
            }
            if (base.isAuthority)
            {
                // Running out of ki ends only a volley started from a skill slot whose drain rate
                // is positive.
                bool kiOut = charging && Profile.kiPerSecond > 0f && GohanBuffs.GetKi(base.characterBody) <= 0;
                // Without a skill slot there is no key to release, so hold stays true and only the
                // duration or shot cap ends the state.
                bool hold = charging ? base.IsKeyDownAuthority() : true;
                // minDuration keeps a quick tap firing for a short while; maxDuration ends the
                // volley even while held.
                if ((base.fixedAge >= Profile.minDuration && !hold) || base.fixedAge >= Profile.maxDuration || kiOut
                    || (shots >= shotCap && Profile.orbs == null))
                {
                    outer.SetNextStateToMain();
                }
            }
        }

        private void Shoot()
        {
            leftHand = !Profile.rightHandOnly && !leftHand;
            if (!string.IsNullOrEmpty(Profile.fireAnim))
            {
                // A move with its own pose plays it instead of the fist swing.
                Anim.Pose(this, Profile.fireAnim, null);
            }
            else
            {
                base.PlayCrossfade("Gesture, Override", leftHand ? "SwingFistLeft" : "SwingFistRight", "SwingFist.playbackRate", 0.22f, 0.03f);
            }
            Util.PlaySound(Profile.sound, base.gameObject);
            Ray aim = base.GetAimRay();
            // The hand argument is true for the right hand, so leftHand false picks the right.
            Vector3 origin = gohan ? gohan.GetHandPosition(!leftHand, aim) : aim.origin;
            if (Profile.laser != null)
            {
                // A Default origin anchor keeps the alternating hand position.
                if (Profile.laser.originAnchor != Anchor.Default && gohan)
                {
                    origin = Anchors.Position(gohan, Profile.laser.originAnchor, aim, !leftHand);
                }
                aim = Lasers.Assist(base.characterBody, aim, 6f, Profile.laser.range);
                Ray beam = new Ray(aim.origin, Util.ApplySpread(aim.direction, 0f, Profile.spread, 1f, 1f));
                // The laser path runs on every instance, not only the authority; crit is rolled
                // only on the authority and is false elsewhere.
                Lasers.Fire(this, base.characterBody, origin, beam, Profile.laser, Profile.damagePerShot, Profile.source, base.isAuthority, base.isAuthority && base.RollCrit());
                return;
            }
            GameObject prefab = Profile.projectile();
            // Bolts are launched only by the authority; other instances stop after the animation
            // and sound.
            if (!base.isAuthority || !prefab)
            {
                return;
            }
            //Aim at what the crosshair ray hits, then spread from the hand toward it.
            Vector3 point = aim.GetPoint(200f);
            // 200 is both the raycast range and the aim point used when nothing is hit.
            if (Util.CharacterRaycast(base.gameObject, aim, out RaycastHit hit, 200f, LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
            {
                point = hit.point;
            }
            Vector3 toward = point - origin;
            // When the hit point is within 0.1 of the hand, the crosshair direction is used
            // instead of a near-zero vector.
            Vector3 direction = Util.ApplySpread(toward.sqrMagnitude > 0.01f ? toward.normalized : aim.direction, 0f, Profile.spread, 1f, 1f);
            // Per-bolt damage is damageStat × damagePerShot, e.g. 12 × 1.2 = 14.4, and crit is
            // rolled per bolt.
            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation(direction),
                owner = base.gameObject,
                damage = base.damageStat * Profile.damagePerShot,
                force = 150f,
                crit = base.RollCrit(),
                damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, Profile.source)
            });
        }

        public override void OnExit()
        {
            if (Profile.orbs != null)
            {
                // Orbs are released first; the gesture layer then fades over Anim.Release and
                // guard returns to 0.
                HoverOrbs.Release(base.characterBody);
            }
            Anim.ReleaseLater(base.GetModelAnimator(), "Gesture, Override");
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Only states of PrioritySkill or higher can interrupt the volley.
            return InterruptPriority.PrioritySkill;
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Write and read both depend on Profile.orbs and keep target before anchor, so the two
            // sides stay in step.
            if (Profile.orbs != null)
            {
                writer.Write(orbTarget);
                writer.Write(orbAnchor);
            }
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            if (Profile.orbs != null)
            {
                // Must mirror OnSerialize exactly, or the stream is read out of order.
                orbTarget = reader.ReadHurtBoxReference();
                orbAnchor = reader.ReadVector3();
            }
        }
    }
}
