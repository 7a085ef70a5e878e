/*
 * Switches the character to form targetForm, either as a quick swap or as a cinematic power-up
 * pose. OnEnter picks the duration and the moment of change for the chosen case. FixedUpdate runs
 * Apply once when that moment arrives, and OnExit runs it late if the state ends after that moment
 * without it. Apply plays feedback on every machine, but only the server changes the form through
 * the controller, and only a real upward change fires the stun blast. targetForm and cinematic are
 * serialized so remote copies run the same timing.
 */
using EntityStates;
using GohanMod.Components;
using GohanMod.Effects;
using GohanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    public class TransformState : BaseState
    {
        public int targetForm;
        public bool cinematic;
        float duration, applyTime;
        bool applied;
        GohanController gohan;

        public override void OnEnter()
        {
            base.OnEnter();
            gohan = GetComponent<GohanController>();
            bool down = targetForm == 0;
            // Form 0 means going down. Going down lasts 0.15 s and applies at 0 s, a cinematic
            // rise lasts 1.75 s and applies at 1.05 s, and a quick rise lasts 0.25 s and applies
            // at 0.05 s.
            duration = down ? 0.15f : cinematic ? 1.75f : 0.25f;
            applyTime = down ? 0f : cinematic ? 1.05f : 0.05f;
            if (down)
            {
                Util.PlaySound("Play_loader_R_expire", gameObject);
            }
            else
            {
                Util.PlaySound("Play_loader_R_activate", gameObject);
                if (cinematic)
                {
                    PlayCrossfade("Gesture, Override", "PowerUpPose", 0.1f);
                    if (isAuthority) GohanStateUtil.Shake(characterBody.corePosition, 1f, 1.1f, 20f);
                    if (gohan) gohan.SetChargingVisual(true);
                    // The buff lasts duration + 2 s, which is 3.75 s for a cinematic rise, so it
                    // covers the whole pose and a little after.
                    if (NetworkServer.active)
                        characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, duration + 2f);
                }
            }
            // The cinematic case freezes the body in the air. OnExit restores the walk coefficient
            // and, for cinematic, the antigravity.
            if (characterMotor && cinematic)
            {
                characterMotor.walkSpeedPenaltyCoefficient = 0f;
                GohanStateUtil.AntiGravity(characterMotor, true);
                characterMotor.velocity = Vector3.zero;
            }
        }

        public override void Update()
        {
            base.Update();
            // The charging visual is reasserted every frame until Apply turns it off.
            if (cinematic && !applied && gohan) gohan.SetChargingVisual(true);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (cinematic && characterMotor)
            {
                // Both are zeroed every tick, so neither input nor leftover momentum moves the
                // body during the pose.
                characterMotor.velocity = Vector3.zero;
                characterMotor.moveDirection = Vector3.zero;
            }
            // The applied flag keeps Apply to a single run, and OnExit checks the same flag.
            if (!applied && fixedAge >= applyTime)
            {
                applied = true;
                Apply();
            }
            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        void Apply()
        {
            bool down = targetForm == 0;
            var def = Fighters.Get(characterBody);
            // def and fs may be null, so each later use is guarded.
            var fs = def?.Form(targetForm);
            if (gohan) gohan.SetChargingVisual(false);
            GohanEffects.FlashOverlay(GetModelTransform(), down ? 0.3f : 0.8f);

            if (!down)
            {
                Util.PlaySound("Play_loader_R_shock", gameObject);
                if (isAuthority) GohanStateUtil.Shake(characterBody.corePosition, cinematic ? 2f : 0.6f, 0.5f, 25f);
                if (cinematic && fs != null) KiHudBar.PopupIfLocal(characterBody, fs.displayName + "!", fs.auraColor);

                // La onda usa el mismo radio que el BlastAttack: la telegrafía
                // del AoE no se sobredimensiona.
                if (gohan) Shockwave.PowerBurst(characterBody.footPosition, BurstRadius(def), fs != null ? fs.auraColor : Color.white,
                    cinematic ? 0.8f : 0.45f, characterBody.corePosition);
            }

            // Everything above is local feedback. The form change and the damage are server-only
            // and need the controller.
            if (!NetworkServer.active || !gohan) return;
            bool changed = gohan.TrySetFormServer(targetForm);
            // When TrySetFormServer reports no change, for example a request for the current form,
            // there is no halo and no blast.
            if (!changed || down)
            {
                // Sin cambio real de forma, o bajando: sin estallido.
                return;
            }
            float radius = BurstRadius(def);
            HitboxDebug.Sphere(characterBody.corePosition, radius);
            // Halo del cambio real.
            GohanEffects.Spawn(GohanEffects.TransformBurst, characterBody.footPosition,
                Quaternion.identity, radius, transmit: true);
            // Y la detonación para las transformaciones cinemáticas.
            if (cinematic)
                GohanEffects.Spawn(GohanEffects.BigExplosion, characterBody.corePosition,
                    Quaternion.identity, radius * 0.6f, transmit: true);
            // Damage is 3× damageStat for a cinematic change and 1× otherwise. A proc coefficient
            // of 0 keeps items from triggering, and it never crits.
            new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                baseDamage = damageStat * (cinematic ? 3f : 1f),
                baseForce = cinematic ? 2500f : 1200f,
                position = characterBody.corePosition,
                radius = radius,
                procCoefficient = 0f,
                falloffModel = BlastAttack.FalloffModel.None,
                crit = false,
                damageType = new DamageTypeCombo(DamageType.Stun1s, DamageTypeExtended.Generic, DamageSource.NoneSpecified),
                attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
        }

        // Radio real de la esfera: mayor con la forma máxima pesada y con las
        // transformaciones cinemáticas.
        float BurstRadius(FighterDef def)
        {
            // A change is heavy when it targets the fighter's max form and that form is at least
            // 3. Heavy gives 16 whether or not it is cinematic, cinematic alone gives 12, and
            // anything else gives 7; a null def is never heavy.
            bool heavy = def != null && targetForm == def.MaxForm && targetForm >= 3;
            if (cinematic || heavy) return heavy ? 16f : 12f;
            return 7f;
        }

        public override void OnExit()
        {
            // This catches a state that ends after applyTime but before FixedUpdate applied it, as
            // long as the body is alive. Going down has applyTime 0, so an interrupt before the
            // first tick still applies it.
            if (!applied && fixedAge >= applyTime && healthComponent && healthComponent.alive)
            {
                applied = true;
                Apply();
            }
            if (gohan) gohan.SetChargingVisual(false);
            if (cinematic)
            {
                PlayAnimation("Gesture, Additive", "Empty");
                Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
                GohanStateUtil.AntiGravity(characterMotor, false);
            }
            if (characterMotor) characterMotor.walkSpeedPenaltyCoefficient = 1f;
            base.OnExit();
        }

        /// <summary>
        /// A cinematic change can only be cut by Death priority, and a quick one by Skill or
        /// higher.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => cinematic ? InterruptPriority.Death : InterruptPriority.Skill;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The form is sent as one byte, so it round-trips only for values 0–255.
            writer.Write((byte)targetForm);
            writer.Write(cinematic);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            targetForm = reader.ReadByte();
            cinematic = reader.ReadBoolean();
        }
    }
}
