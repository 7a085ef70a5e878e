/*
 * Computes world positions on a fighter's body for beams to start from, such as overhead,
 * forehead, mouth, eyes and fingertip, plus a sideways offset for twin eye beams. Hand anchors go
 * straight to the controller; the others look up humanoid bones through Get, derive a body scale
 * from Height and a horizontal facing from Facing, and offset from the head by fractions of that
 * scale. Where a bone is missing, each anchor falls back to a point estimated from the body's core
 * or to the hand.
 */
using GohanMod.Components;
using GohanMod.Modules;
using RoR2;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace GohanMod.States
{
    //Body-relative points for beam origins, resolved from the rig's bones and scaled by a height
    //measured on the rig. The bones are looked up once per rig and cached per controller.
    public static class Anchors
    {
        /// <summary>
        /// searched, together with the remembered model and avatar, decides whether the bone
        /// references are still valid for the current rig.
        /// </summary>
        private class Bones
        {
            public Transform model;
            public Avatar avatar;
            public bool searched;
            public Transform head, hips, eyeL, eyeR, fingerL, fingerR;
        }

        /// <summary>
        /// ConditionalWeakTable keeps each entry only while its controller is alive, so destroyed
        /// bodies need no manual cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<GohanController, Bones> cache = new ConditionalWeakTable<GohanController, Bones>();

        private static Bones Get(GohanController c)
        {
            ModelLocator ml = c.GetComponent<ModelLocator>();
            Transform model = ml ? ml.modelTransform : null;
            Animator animator = model ? model.GetComponent<Animator>() : null;
            Avatar avatar = animator ? animator.avatar : null;
            Bones b = cache.GetValue(c, _ => new Bones());
            // One search per rig: a changed model or avatar triggers a new one.
            if (b.searched && b.model == model && b.avatar == avatar)
            {
                return b;
            }
            b.searched = true;
            b.model = model;
            b.avatar = avatar;
            // Clearing every bone first stops a new rig from keeping references from the previous
            // model when its own search finds fewer bones.
            b.eyeL = b.eyeR = b.hips = b.head = b.fingerL = b.fingerR = null;
            if (!model)
            {
                return b;
            }
            // Non-humanoid rigs skip this block and can only get a head, from the ChildLocator
            // entry below.
            if (animator && animator.isHuman)
            {
                b.head = animator.GetBoneTransform(HumanBodyBones.Head);
                b.hips = animator.GetBoneTransform(HumanBodyBones.Hips);
                b.eyeL = animator.GetBoneTransform(HumanBodyBones.LeftEye);
                b.eyeR = animator.GetBoneTransform(HumanBodyBones.RightEye);
                // Index fingertip where the rig has one, falling back along the finger.
                b.fingerL = animator.GetBoneTransform(HumanBodyBones.LeftIndexDistal)
                         ?? animator.GetBoneTransform(HumanBodyBones.LeftIndexIntermediate)
                         ?? animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal);
                b.fingerR = animator.GetBoneTransform(HumanBodyBones.RightIndexDistal)
                         ?? animator.GetBoneTransform(HumanBodyBones.RightIndexIntermediate)
                         ?? animator.GetBoneTransform(HumanBodyBones.RightIndexProximal);
            }
            // Also covers humanoid rigs whose avatar maps no head bone.
            if (!b.head)
            {
                ChildLocator cl = model.GetComponent<ChildLocator>();
                if (cl)
                {
                    b.head = cl.FindChild("Head");
                }
            }
            return b;
        }

        private static float Height(GohanController c, Bones b)
        {
            // Measured head to hips, over 0.34, clamped so a degenerate pose cannot make a point
            // far away. Falls back to the declared height when the rig has no usable bones.
            if (b.head && b.hips)
            {
                float measured = Vector3.Distance(b.head.position, b.hips.position);
                if (measured > 0.05f)
                {
                    // Example: head 0.578 above hips gives 0.578 / 0.34 = 1.7; a 0.1 gap would
                    // give 0.29, raised to 0.8 by the clamp. Gaps of 0.05 or less count as no
                    // measurement.
                    return Mathf.Clamp(measured / 0.34f, 0.8f, 20f);
                }
            }
            FighterDef d = c.Def;
            // A modelHeight of zero or less, or no def, yields 1.7.
            return d != null && d.modelHeight > 0f ? d.modelHeight : 1.7f;
        }

        private static Vector3 Facing(Ray aim)
        {
            Vector3 flat = new Vector3(aim.direction.x, 0f, aim.direction.z);
            // 0.01 on the squared length means a horizontal part under 0.1; for near-vertical aim
            // the raw direction is returned, so the forward offsets then follow it.
            return flat.sqrMagnitude > 0.01f ? flat.normalized : aim.direction;
        }

        public static Vector3 Position(GohanController c, Anchor anchor, Ray aim, bool right = true)
        {
            // The four hand anchors return before any bone lookup, so they never touch the cache.
            if (anchor == Anchor.Default)
            {
                return c.GetHandPosition(right, aim);
            }
            if (anchor == Anchor.Hands)
            {
                return c.GetHandsPosition(aim);
            }
            if (anchor == Anchor.RightHand)
            {
                return c.GetHandPosition(true, aim);
            }
            if (anchor == Anchor.LeftHand)
            {
                return c.GetHandPosition(false, aim);
            }

            Bones b = Get(c);
            float scale = Height(c, b);
            Vector3 facing = Facing(aim);
            // The addition belongs only to the fallback branch: with no head bone the estimate is
            // 0.4 × scale above the core, or above the transform when there is no body.
            Vector3 headPos = (b.head ? b.head.position : (c.body ? c.body.corePosition : c.transform.position) + Vector3.up * 0.4f * scale);
            switch (anchor)
            {
                case Anchor.Overhead:
                    // Offsets are fractions of scale: at scale 1.7 Overhead sits 0.34 above the
                    // head and 0.051 forward.
                    return headPos + Vector3.up * 0.2f * scale + facing * 0.03f * scale;
                case Anchor.Forehead:
                    return headPos + Vector3.up * 0.075f * scale + facing * 0.06f * scale;
                case Anchor.Mouth:
                    return headPos + Vector3.up * 0.005f * scale + facing * 0.065f * scale;
                case Anchor.Eyes:
                    // The eye midpoint is used only when both eyes resolve; a single eye falls
                    // back to the head-based estimate.
                    return b.eyeL && b.eyeR ? (b.eyeL.position + b.eyeR.position) * 0.5f + facing * 0.025f * scale
                                            : headPos + Vector3.up * 0.04f * scale + facing * 0.06f * scale;
                case Anchor.Finger:
                {
                    // Just past the fingertip, along the aim.
                    Transform f = right ? b.fingerR : b.fingerL;
                    // Without a finger bone on that side the anchor becomes that hand.
                    return f ? f.position + aim.direction * 0.015f * scale : c.GetHandPosition(right, aim);
                }
                default:
                    return c.GetHandPosition(right, aim);
            }
        }

        //Sideways half-offset for beams that fire from both eyes: half the rig's eye separation,
        //else a height-scaled estimate, never below minHalf.
        public static Vector3 EyeHalfSpacing(CharacterBody body, Ray aim, float minHalf)
        {
            // Cross(up, facing) points to the aim's right in Unity's left-handed axes; when facing
            // is vertical the product vanishes and world right is used.
            Vector3 across = Vector3.Cross(Vector3.up, Facing(aim));
            across = across.sqrMagnitude > 1E-4f ? across.normalized : Vector3.right;
            GohanController c = body ? body.GetComponent<GohanController>() : null;
            // Without a controller the estimate uses the default height 1.7, giving 0.0306.
            float half = 0.018f * 1.7f;
            if (c)
            {
                Bones b = Get(c);
                half = b.eyeL && b.eyeR ? Vector3.Distance(b.eyeL.position, b.eyeR.position) * 0.5f : 0.018f * Height(c, b);
            }
            // Example: eyes 0.064 apart give half 0.032; with minHalf 0.05 the vector has length
            // 0.05.
            return across * Mathf.Max(half, minHalf);
        }
    }
}
