/*
 * MarkProfile holds a mark move's tuning, and MarkDetonate plays it as a skill state. On the
 * authority, OnEnter finds targets and stores them as hurtbox references. OnSerialize sends those
 * references, and on other clients OnDeserialize refills the list that their OnEnter resolves, so
 * every peer launches the same marks. When at least one target exists, the state spends ki,
 * launches the marks, slows the body's fall, plays the fire pose after the delay, and leaves after
 * the profile's duration. When none exists, it leaves after 0.2 s.
 */
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using GohanMod.Components;
using GohanMod.Modules;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GohanMod.States
{
    // Tuning for a move that marks targets and detonates them.
    public class MarkProfile : MoveProfile
    {
        public MarkMode mode;
        public float executeThreshold;
        // Marks on victims whose max HP is above this are treated as bosses. 0 = off.
        public float bossMaxHealth;
        public float kiRefundOnKill;
        public float range = 40f;
        public float angle = 35f;
        public int maxTargets = 1;
        public float delay = 0.3f;
        public float duration = 0.6f;
        public float damage = 7f;
        public float force = 1200f;
        public bool stun = true;
        public bool outline = true;
        public float radius = 5f;
        public float columnHeight = 10f;
        public bool ground = true;
        public float liftHeight = 4f;
        public float holdTime = 1f;
        public float popInterval = 0.12f;
    }

    // Shared mark-and-detonate state: the authority locks targets at press time and
    // serializes them, so every client launches the same marks.
    public abstract class MarkDetonate : BaseSkillState
    {
        protected abstract MarkProfile Profile { get; }

        readonly List<HurtBoxReference> synced = new List<HurtBoxReference>(); // at press time - same list on all clients

        /// <summary>
        /// Taken from the synced count rather than from the resolved hurtboxes, so every client
        /// agrees on it even if some references fail to resolve locally.
        /// </summary>
        bool hasTargets;
        bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            List<HurtBox> targets;
            if (isAuthority)
            {
                targets = MarkBlast.FindTargets(characterBody, GetAimRay(), Profile);
                synced.Clear();
                foreach (var h in targets)
                    synced.Add(HurtBoxReference.FromHurtBox(h));
                if (targets.Count == 0)
                {
                    Util.PlaySound("Play_UI_insufficient_funds", gameObject);
                    KiHudBar.PopupIfLocal(characterBody, "No target in range", Color.gray);
                }
            }
            else
                targets = synced.Select(r => r.ResolveHurtBox()).Where(h => (UnityEngine.Object)h).ToList();
            // A client can resolve fewer hurtboxes than were synced. It still runs the marked
            // branch and launches only the ones it found.
            hasTargets = synced.Count > 0;
            if (!hasTargets)
                return;

            // Ki is charged only when a target was locked, so an empty press costs nothing.
            KiCost.SpendServer(characterBody, Profile.cost());
            GohanStateUtil.SetGuard(this, Profile.guard);
            if (Profile.announce)
                Moves.Popup(characterBody, Profile.name + "!", Profile.color);
            Anim.Pose(this, Profile.chargeAnim, "PowerUpPose", "Gesture, Override");
            Util.PlaySound("Play_loader_shift_activate", gameObject);
            MarkBlast.Launch(characterBody, targets, characterBody.corePosition, Profile,
                Profile.radius, Profile.damage, 1f, false);
            StartAimMode(2f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (hasTargets)
            {
                characterBody.SetAimTimer(1f);
                // Caps the falling speed at 1 unit/s while marking, so a velocity.y of -8 becomes
                // -1. Upward motion is left untouched.
                if (characterMotor && !characterMotor.isGrounded && characterMotor.velocity.y < -1f)
                    characterMotor.velocity = new Vector3(characterMotor.velocity.x, -1f, characterMotor.velocity.z);
                // Runs once: with the default delay of 0.3, the fire pose plays on the first tick
                // at or after 0.3 s.
                if (!fired && fixedAge >= Profile.delay)
                {
                    fired = true;
                    if (!string.IsNullOrEmpty(Profile.fireAnim))
                        Anim.Pose(this, Profile.fireAnim, null, "Gesture, Override");
                }
            }
            // Only the authority ends the state. With targets it waits at least 0.2 s, for example
            // 0.6 s with the default duration, and without targets it waits exactly 0.2 s.
            if (isAuthority && fixedAge >= (hasTargets ? Mathf.Max(0.2f, Profile.duration) : 0.2f))
                outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            // The gesture layer is released only if the charge pose was applied.
            if (hasTargets)
                Anim.ReleaseLater(GetModelAnimator(), "Gesture, Override", Anim.Release);
            // The guard is reset on every exit, including a no-target press.
            GohanStateUtil.SetGuard(this, 0);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The count is capped at 255 to fit in a byte, and the loop writes the same number of
            // references so the reader stays aligned.
            writer.Write((byte)Mathf.Min(255, synced.Count));
            for (int i = 0; i < synced.Count && i < 255; i++)
                writer.Write(synced[i]);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            synced.Clear();
            // Reads the count and then that many references, in the same order OnSerialize wrote
            // them.
            int n = reader.ReadByte();
            for (int i = 0; i < n; i++)
                synced.Add(reader.ReadHurtBoxReference());
        }
    }
}
