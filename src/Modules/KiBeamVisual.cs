/*
 * Builds and animates a beam effect. Create builds a root GameObject whose child objects hold the
 * strokes, end glows and lights, and this happens once. SetPoints moves the ends and advances the
 * component's own clock by the frame time, which drives the outer pulse, the tail light flicker
 * and the spiral's rotation, so the effect animates only while SetPoints is called. SetWidthScale
 * resizes the two main strokes from the base width stored at build time.
 */
using RoR2;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.Rendering;

namespace GohanMod.Modules
{
    // a procedurally built energy stream between two world points: two line strokes for a
    // glow effect, particle glows at both ends, and an optional spiral strand wound around it.
    public class KiBeamVisual : MonoBehaviour
    {
        /// <summary>
        /// The spiral stays null unless it was requested, and every later use checks for that.
        /// </summary>
        private LineRenderer core, outer, spiral;
        private Transform head, tail;
        private Light tailLight;
        /// <summary>
        /// The base width is set once; SetWidthScale multiplies this value rather than the current
        /// width, so repeated scales don't compound.
        /// </summary>
        private float width;
        /// <summary>
        /// Advanced only inside SetPoints, so all animation pauses when SetPoints isn't called.
        /// </summary>
        private float time;
        private bool useSpiral;

        public static KiBeamVisual Create(Color color, float width, bool spiral = false)
        {
            var visual = new GameObject("GohanKiBeam").AddComponent<KiBeamVisual>();
            visual.Build(color, width, spiral);
            return visual;
        }

        private void Build(Color color, float beamWidth, bool withSpiral)
        {
            width = beamWidth;
            useSpiral = withSpiral;

            outer = MakeLine("Outer", GohanEffects.BeamOuterMaterial, color, width);
            // The core is 75% of the way to white and 45% as wide, so it reads as a bright centre
            // inside the outer stroke.
            core = MakeLine("Core", GohanEffects.BeamCoreMaterial, Color.Lerp(color, Color.white, 0.75f), width * 0.45f);

            if (useSpiral)
            {
                spiral = MakeLine("Spiral", GohanEffects.BeamCoreMaterial, Color.Lerp(color, Color.white, 0.3f), width * 0.25f);
                // The spiral samples 48 points along the beam, while the straight strokes use
                // their two ends only.
                spiral.positionCount = 48;
            }

            head = new GameObject("Head").transform;
            head.SetParent(transform, false);
            GohanEffects.CreateParticles(head, "HeadGlow", GohanEffects.GlowMaterial, color, 40f, width * 2.4f, 0.2f, 0f, 0.05f, false, ParticleSystemShapeType.Sphere, 0f);
            GohanEffects.CreateParticles(head, "HeadCore", GohanEffects.GlowMaterial, Color.white, 30f, width * 1.2f, 0.15f, 0f, 0.05f, false, ParticleSystemShapeType.Sphere, 0f);
            // Light range grows with width: width 2 gives 10 + 8 = 18.
            GohanEffects.CreateLight(head, color, 10f + width * 4f, 8f);

            tail = new GameObject("Tail").transform;
            tail.SetParent(transform, false);
            GohanEffects.CreateParticles(tail, "TailGlow", GohanEffects.GlowMaterial, color, 45f, width * 3.2f, 0.25f, 0f, 0.2f, false, ParticleSystemShapeType.Sphere, 0f);
            GohanEffects.CreateParticles(tail, "TailSparks", GohanEffects.GlowMaterial, Color.Lerp(color, Color.white, 0.5f), 60f, width * 0.35f, 0.4f, 18f, 0.3f, true, ParticleSystemShapeType.Sphere, 0f);
            // The tail light is kept so SetPoints can flicker its intensity.
            tailLight = GohanEffects.CreateLight(tail, color, 14f + width * 4f, 10f);
        }

        private LineRenderer MakeLine(string name, Material mat, Color color, float lineWidth)
        {
            var line = new GameObject(name).transform;
            line.SetParent(transform, false);
            var renderer = line.gameObject.AddComponent<LineRenderer>();
            renderer.useWorldSpace = true;
            renderer.positionCount = 2;
            renderer.sharedMaterial = mat;
            renderer.startColor = color;
            renderer.endColor = color;
            renderer.startWidth = lineWidth;
            // Each stroke tapers to 85% of its start width at the end.
            renderer.endWidth = lineWidth * 0.85f;
            renderer.numCapVertices = 6;
            renderer.textureMode = LineTextureMode.Tile;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }

        // scales the widths of the outer and core strokes
        public void SetWidthScale(float scale)
        {
            // The scaled core ends at 0.4 of base width, not the 0.45 × 0.85 set at build: width
            // 1, scale 2 gives an outer stroke of 2 to 1.7 and a core of 0.9 to 0.8. The spiral is
            // not rescaled.
            if (outer) { outer.startWidth = width * scale; outer.endWidth = width * scale * 0.85f; }
            if (core) { core.startWidth = width * 0.45f * scale; core.endWidth = width * 0.4f * scale; }
        }

        // head sits at the start point, tail at the end point
        public void SetPoints(Vector3 start, Vector3 end)
        {
            time += Time.deltaTime;
            // The pulse swings ±6% and is applied only through the outer stroke's width
            // multiplier, on top of any SetWidthScale result; the core does not pulse.
            float pulse = 1f + Mathf.Sin(time * 40f) * 0.06f;
            if (outer)
            {
                outer.SetPosition(0, start);
                outer.SetPosition(1, end);
                outer.widthMultiplier = pulse;
            }
            if (core)
            {
                core.SetPosition(0, start);
                core.SetPosition(1, end);
            }
            if (head) head.position = start;
            if (tail) tail.position = end;
            // Intensity oscillates between 7 and 11.
            if (tailLight) tailLight.intensity = 9f + Mathf.Sin(time * 30f) * 2f;

            if (spiral)
            {
                Vector3 delta = end - start;
                float length = delta.magnitude;
                // When the ends nearly coincide, the spiral is left as it was; strokes, ends and
                // light have already been updated.
                if (length < 0.01f) return;
                Vector3 axis = delta / length;

                // perpendicular basis around the stream axis; the spiral strand winds
                // around the straight beam
                Vector3 side = Vector3.Cross(axis, Vector3.up);
                // A near-vertical axis makes the cross product with up almost zero, so forward is
                // used instead.
                if (side.sqrMagnitude < 0.001f) side = Vector3.Cross(axis, Vector3.forward);
                side.Normalize();
                Vector3 upRight = Vector3.Cross(side, axis);

                int count = spiral.positionCount;
                // At least three turns, and one turn per 2.5 units on longer beams: a 20-unit beam
                // winds 8 times.
                float turns = Mathf.Max(3f, length / 2.5f);
                for (int i = 0; i < count; i++)
                {
                    float t = i / (float)(count - 1);
                    // Subtracting the time term rotates the strand over time; its radius is 0.9 ×
                    // width around the axis.
                    float angle = t * turns * Mathf.PI * 2f - time * 25f;
                    Vector3 offset = (side * Mathf.Cos(angle) + upRight * Mathf.Sin(angle)) * width * 0.9f;
                    spiral.SetPosition(i, start + delta * t + offset);
                }
            }
        }
    }
}
