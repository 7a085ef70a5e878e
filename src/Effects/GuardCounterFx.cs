using System;
using BepInEx.Logging;
using GohanMod.Components;
using GohanMod.Modules;
using GohanMod.States;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;
#pragma warning disable Publicizer001
namespace GohanMod.Effects
{
    // One-shot client FX, launched from a GuardCounter and drawn near the Gohan who owns the state.
    // The server spawns one networked effect that every client plays.
    // genericUInt: low byte = Kind, the 0x100 bit = the caller-chosen cue.
    public class GuardCounterFx : MonoBehaviour
    {
        /// <summary>
        /// Kind takes the low 8 bits and the cue sits at bit 8, so the two never overlap. For
        /// example, Laser with the cue set packs to 2 | 0x100 = 0x102.
        /// </summary>
        const uint KindMask = 0xFFu, CueFlag = 0x100u;
        // What the FX does at the hand end.
        public enum Kind : uint { AnimOnly, Burst, Laser, Grab, ColorBurst, Erase, Vanish, PressureRing }
        static GameObject prefab;
        CharacterBody owner, target;
        GohanController gohan;
        LineRenderer armOuter, armCore;
        Transform tip;
        Vector3 grip;      // grip end: follows a hit body, pinned at the cast point otherwise
        float pullTime, age;
        const float ExtendTime = 0.08f, RetractTime = 0.12f;   // wind-up and wind-down, either side of the pull

        public static void Init()
        {
            // Init can be called more than once, but the effect is only registered the first time.
            if (prefab) return;
            try
            {
                // The template starts inactive so that GuardCounterFx.Start never runs on it while
                // it is being assembled.
                var go = new GameObject("DBZGuardCounterFx"); go.SetActive(false);
                go.AddComponent<EffectComponent>();
                var attr = go.AddComponent<VFXAttributes>();
                attr.vfxPriority = VFXAttributes.VFXPriority.Always; attr.vfxIntensity = VFXAttributes.VFXIntensity.Low;
                // All of the effect data is read in Start, which Unity runs only once per
                // instance, so every spawn must be a fresh object.
                attr.DoNotPool = true;
                go.AddComponent<GuardCounterFx>();
                prefab = PrefabAPI.InstantiateClone(go, "DBZGuardCounterFx", false);
                // The clone keeps the template's inactive state, so it has to be switched on
                // before it is registered.
                prefab.SetActive(true); UnityEngine.Object.Destroy(go);
                ContentAddition.AddEffect(prefab);
            }
            catch (Exception e) { GohanPlugin.Log?.LogError("GuardCounterFx: effect registration failed: " + e); }
        }

        // Server: one effect per counter. `cue` is passed on to the owner's state on each client.
        public static void Send(CharacterBody body, Kind kind, Vector3 target, Vector3 from, Color color, float size, bool cue)
        {
            // Clients, and any call made before Init, return here without spawning anything.
            if (!prefab || !body || !NetworkServer.active) return;
            var data = new EffectData { origin = target, start = from, color = color, genericFloat = size,
                genericUInt = (uint)kind | (cue ? CueFlag : 0u) };
            // Clients use this reference to find the owner body, and through it the running
            // GuardCounter.
            data.SetNetworkedObjectReference(body.gameObject);
            EffectManager.SpawnEffect(prefab, data, true);
        }

        void Start()
        {
            var ec = GetComponent<EffectComponent>();
            var data = ec ? ec.effectData : null;
            if (data == null || Application.isBatchMode) { Destroy(gameObject); return; }   // no main manager on a dedicated server
            var obj = data.ResolveNetworkedObjectReference();
            owner = obj ? obj.GetComponent<CharacterBody>() : null;
            var kind = (Kind)(data.genericUInt & KindMask);
            var cue = (data.genericUInt & CueFlag) != 0u;
            var color = data.color;
            // The owner's state is the second reader of the effect, if it is still running.
            if (owner)
                foreach (var sm in owner.GetComponents<EntityStateMachine>())
                    if (sm.state is GuardCounter gc) { gc.OnGuardFxClient(kind, data.origin, cue); break; }
            // AnimOnly, and any value outside the enum, draws nothing and falls through to the
            // destroy below.
            switch (kind)     // drawn even when owner is null: the cast point is enough to place the beam
            {
                case Kind.Burst:
                    Shockwave.PowerBurst(data.start, data.genericFloat, color, 0.5f, data.origin);
                    GohanStateUtil.Shake(data.origin, 0.8f, 0.35f, 25f);
                    Sound("Play_loader_R_activate");
                    break;
                case Kind.Laser:
                    Modules.FingerLaserVisual.Spawn(HandPosition(data.origin, data.start), data.origin,
                        color, data.genericFloat);
                    GohanStateUtil.Shake(data.origin, 0.4f, 0.2f, 25f);
                    Sound("Play_huntress_R_snipe_shoot");
                    break;
                case Kind.PressureRing:
                    Modules.PressureRingVisual.Spawn(HandPosition(data.origin, data.start), data.origin,
                        data.genericFloat, color);
                    GohanStateUtil.Shake(data.origin, 0.4f, 0.2f, 25f);
                    Sound("Play_huntress_R_snipe_shoot");
                    break;
                case Kind.Grab:
                    BuildArm(data, color);
                    Sound("Play_loader_shift_release");
                    // Returning here skips the destroy, so Update can drive the arm.
                    return;   // the tip destroys itself on retract
                case Kind.ColorBurst:
                    // A dome over the Gohan.
                    Shockwave.Dome(data.start, data.genericFloat, color, 0.4f);
                    KiVanishPuff.Spawn(data.start, color, 1.2f);
                    break;
                case Kind.Erase:
                    KiVanishPuff.Spawn(data.origin, color, data.genericFloat);
                    break;
                case Kind.Vanish:
                    KiVanishPuff.Spawn(data.start, color, data.genericFloat);
                    KiVanishPuff.Spawn(data.origin, color, data.genericFloat);
                    break;
            }
            Destroy(gameObject);
        }

        /// <summary>
        /// When there is no owner, the effect plays no sound.
        /// </summary>
        void Sound(string eventName) { if (owner) Util.PlaySound(eventName, owner.gameObject); }

        // Same rig placement the beam and the blast use, given the hit point the state shared.
        Vector3 HandPosition(Vector3 toward, Vector3 fallback)
        {
            if (!owner) return fallback;
            if (!gohan) gohan = owner.GetComponent<GohanController>();   // may attach after the vfx spawns
            var aim = owner.inputBank ? owner.inputBank.aimOrigin : owner.corePosition;
            var dir = toward - aim;
            // If the aim point sits on the target (offset under 0.01), the owner's facing is used
            // as the direction instead.
            var ray = new Ray(aim, dir.sqrMagnitude > 1e-4f ? dir.normalized : owner.transform.forward);
            // Without a controller, the hand is placed 1.2 units along the ray.
            return gohan ? gohan.GetHandPosition(true, ray) : ray.origin + ray.direction * 1.2f;
        }

        // The grab: the arm stretches from the hand to the nearest body's core, holds for the pull time,
        // then retracts.
        void BuildArm(EffectData d, Color color)
        {
            grip = d.origin;
            // The lifetime is 0.08 + pullTime + 0.12. For example, a float of 0.3 keeps the arm
            // alive for 0.5 s, and any value of 0.05 or less gives 0.25 s.
            pullTime = Mathf.Max(0.05f, d.genericFloat);
            const float radius = 3f;   // catch the body the hit cast's margin let through
            // Starting at radius² = 9 means only bodies within 3 units of the grip count. Because
            // the test is strict `<`, the first of two equally near bodies wins.
            float best = radius * radius;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == owner) continue;
                var sq = (body.corePosition - grip).sqrMagnitude;
                if (sq < best) { best = sq; target = body; }
            }
            var from = HandPosition(grip, d.start);
            // New endpoints shift the skeleton before the rig is read.
            var model = owner && owner.modelLocator ? owner.modelLocator.modelTransform : null;
            if (model)
            {
                var stretch = model.GetComponent<ArmStretch>() ?? model.gameObject.AddComponent<ArmStretch>();
                if (target)
                    stretch.ReachFor(true, target.coreTransform ? target.coreTransform : target.transform,
                        ExtendTime, pullTime, 0.22f);
                else
                    stretch.ReachFor(true, grip, ExtendTime, pullTime, 0.22f);
            }
            armOuter = Arm("ArmGlow", GohanEffects.GlowLineMaterial(color), color, 0.55f, from);
            armCore = Arm("Arm", GohanEffects.BeamCoreMaterial, Color.Lerp(color, Color.white, 0.25f), 0.24f, from);
            // The tip and both lines are children of this object, so one Destroy removes the whole
            // arm.
            tip = new GameObject("Hand").transform; tip.SetParent(transform, false); tip.position = from;
            GohanEffects.CreateKiBall(tip, color, 0.35f);
        }
        LineRenderer Arm(string name, Material mat, Color c, float width, Vector3 at)
        {
            var go = new GameObject(name); go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>(); lr.useWorldSpace = true; lr.positionCount = 2;
            // Both ends start at the hand, so the arm grows from zero length.
            lr.SetPosition(0, at); lr.SetPosition(1, at); lr.sharedMaterial = mat;
            lr.startColor = lr.endColor = c;
            lr.startWidth = width; lr.endWidth = width * 0.8f;
            lr.numCapVertices = 4; lr.shadowCastingMode = ShadowCastingMode.Off; lr.receiveShadows = false;
            return lr;
        }

        void Update()
        {
            // Only BuildArm creates the tip, so Update does nothing for the other kinds.
            if (!tip) return;
            age += Time.deltaTime;
            // If the target is lost, the grip stays at its last core position.
            if (target) grip = target.corePosition;   // follows the body, not the tick's cast point
            // The fallback is the hand position from the previous frame.
            var from = HandPosition(grip, armOuter.GetPosition(0));
            // `pull` rises during the wind-up, holds through the pull time, then falls while retracting.
            float pull = Mathf.Clamp01(age / ExtendTime), span = ExtendTime + pullTime;
            // With pullTime 0.3: at age 0.04, pull is 0.5; from 0.08 to 0.38 it is 1; at 0.44 it
            // is 1 − 0.06/0.12 = 0.5.
            if (age > span) pull = 1f - Mathf.Clamp01((age - span) / RetractTime);
            // The far end of the arm, between the hand and the grip.
            var hit = Vector3.Lerp(from, grip, pull);
            armOuter.SetPosition(0, from); armOuter.SetPosition(1, hit);
            armCore.SetPosition(0, from); armCore.SetPosition(1, hit);
            tip.position = hit;
            // The object is destroyed once the arm has fully retracted, at age 0.5 in that
            // example.
            if (age > span + RetractTime) Destroy(gameObject);
        }
    }
}
