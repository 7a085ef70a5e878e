using UnityEngine;
using RoR2;
using RoR2.Projectile;
using EntityStates;
using UnityEngine.Networking;
using GohanMod.Modules;
using GohanMod.Components;

namespace GohanMod.States
{
    // tap: one bolt; hold: chains straight into the next while stock and ki last.

    public class KiBlast : BaseSkillState
    {
        public virtual KiBlastProfile Profile => KiBlastProfile.Gohan;
        public bool leftHand;
        public const float Damage = 2.5f;   // brawler volley; reads Attack SPEED as fire rate

        float duration;

        bool fired, chaining;

        /// <summary>
        /// The chaining flag must already be set when this runs, or a chained shot would drop the
        /// pose mid-barrage.
        /// </summary>
        public override void OnExit()
        {
            // chained states skip the release so the pose carries
            if (!chaining && !string.IsNullOrEmpty(Profile.fireAnim))
                Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
            base.OnExit();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            // attack speed scales the fire rate, capped at 8x
            duration = Profile.baseDuration / Mathf.Min(8f, attackSpeedStat);

            StartAimMode(2f, false);
            // The left hand plays the left swing, and the right hand the right one.
            string animState = leftHand ? "SwingFistLeft" : "SwingFistRight";
            // volley entry pose holds through fire; release happens in OnExit
            if (!string.IsNullOrEmpty(Profile.fireAnim))
                Anim.Pose(this, Hand(!string.IsNullOrEmpty(Profile.chargeAnim)
                                     ? Profile.chargeAnim : Profile.fireAnim));
            else
            {
                // Both gesture layers play over 1.4x the interval, never shorter than 0.2 s.
                PlayCrossfade("Gesture, Additive", animState, "SwingFist.playbackRate",
                              Mathf.Max(duration * 1.4f, 0.2f), 0.05f);
                PlayCrossfade("Gesture, Override", animState, "SwingFist.playbackRate",
                              Mathf.Max(duration * 1.4f, 0.2f), 0.05f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            // beam fires mid-flare, not at the windup ramp's end
            float fireAt = duration * 0.21f;
            if (Profile.laser != null && !string.IsNullOrEmpty(Profile.fireAnim))
            {
                // A beam with a fire animation fires at 21% of the interval but no earlier than
                // 0.13 s, capped at 80%. A 0.5 s interval fires at 0.13 s, and a 0.1 s interval
                // fires at 0.08 s.
                fireAt = Mathf.Min(Mathf.Max(fireAt, 0.13f), duration * 0.8f);
            }
            // Exactly one shot per state.
            if (!fired && fixedAge >= fireAt)
            {
                fired = true;
                Fire();
            }

            // Only the authority decides whether to chain, and only after the full interval.
            if (!isAuthority || fixedAge < duration) return;

            // hold to keep firing: barrage while the button is down and ki lasts —
            // chained state inherits the hand so alternation survives the hand-off
            var secondary = activatorSkillSlot ? activatorSkillSlot
                : skillLocator ? skillLocator.secondary : null;
            // each repeat takes a stock and needs the ki for it
            if (Profile.holdToRepeat && IsKeyDownAuthority() && secondary
                && secondary.stock > 0 && KiCost.CanAfford(characterBody, Profile.cost()))
            {
                // Every chained shot costs one stock up front.
                secondary.DeductStock(1);
                // Creating the runtime type keeps a subclass's profile across the chain, and needs
                // a parameterless constructor.
                var next = (KiBlast)System.Activator.CreateInstance(GetType());
                next.leftHand = Profile.alternateHands ? !leftHand : leftHand;   // each subclass carries its own configs
                next.activatorSkillSlot = activatorSkillSlot;
                // Set before the hand-off so this state's OnExit skips the pose release.
                chaining = true;
                outer.SetNextState(next);
                return;
            }
            outer.SetNextStateToMain();
        }

        string Hand(string pose) => leftHand ? Anim.Mirror(GetModelAnimator(), pose) : pose;

        void Fire()
        {
            var p = Profile;
            // fist rise collapses into the thrust
            if (!string.IsNullOrEmpty(p.chargeAnim) && !string.IsNullOrEmpty(p.fireAnim))
                Anim.Pose(this, Hand(p.fireAnim));
            // Ki is spent on every shot, chained ones included.
            KiCost.SpendServer(characterBody, p.cost());
            Util.PlaySound(p.sound, gameObject);

            var aim = GetAimRay();
            // from the firing hand when the controller is there
            var gohan = GetComponent<GohanController>();
            // The controller takes a right-hand flag, hence the negation.
            Vector3 origin = gohan ? gohan.GetHandPosition(!leftHand, aim) : aim.origin;
            // The profile's own anchor overrides the laser's, and both need the controller to
            // resolve.
            var anchor = p.originAnchor != Anchor.Default ? p.originAnchor
                       : p.laser != null ? p.laser.originAnchor : Anchor.Default;
            if (anchor != Anchor.Default && gohan)
                origin = Anchors.Position(gohan, anchor, aim, right: !leftHand);

            // beams spawn their own visuals in Lasers.Fire
            if (p.laser == null)
                GohanEffects.Spawn(GohanEffects.MuzzleFlash, origin, Quaternion.LookRotation(aim.direction), 0.5f);
            GohanStateUtil.Shake(origin, 0.12f, 0.15f, 25f);

            if (p.laser != null)
            {
                // beam: no projectile, no travel time.
                Lasers.Fire(this, characterBody, origin, aim, p.laser, p.damage, p.source,
                            isAuthority, isAuthority && RollCrit());
                return;
            }

            var proj = p.projectile();
            // Projectiles are spawned by the authority alone, and not at all when the profile
            // yields none.
            if (!isAuthority || !proj) return;

            // aim at whatever's in front; the bolt ships from the hand
            var endpoint = aim.GetPoint(200f);
            if (Util.CharacterRaycast(gameObject, aim, out RaycastHit hit, 200f,
                                      LayerIndex.CommonMasks.bullet, QueryTriggerInteraction.Ignore))
                endpoint = hit.point;

            ProjectileManager.instance.FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = proj,
                position = origin,
                rotation = Util.QuaternionSafeLookRotation((endpoint - origin).normalized),
                owner = gameObject,
                damage = damageStat * p.damage,
                force = 300f,
                crit = RollCrit(),
                damageTypeOverride = new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, p.source)
            });
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The hand is synced so remote clients pose and fire from the same side.
            writer.Write(leftHand);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            leftHand = reader.ReadBoolean();
        }
    }
}
