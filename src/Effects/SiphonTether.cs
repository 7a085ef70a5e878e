/*
 * Draws brief tethers from each victim a given body damages back to that body, with particle motes
 * flowing along them. Listen creates a host object that subscribes to client damage notifications
 * while enabled. Each matching hit adds a LineRenderer, and Update bends, thins and fades every
 * line over its short life before removing it. Close sets a cutoff after which no new lines start,
 * and the host destroys itself once no lines remain after the cutoff or after the body is gone.
 */
using System;
using System.Collections.Generic;
using GohanMod.Modules;
using RoR2;
using UnityEngine;

namespace GohanMod.Effects
{
    public class SiphonTether : MonoBehaviour
    {
        /// <summary>
        /// Each tether lives 0.45 seconds, and at most 6 exist at once.
        /// </summary>
        private const float LineLife = 0.45f;
        private const int MaxLines = 6;

        private CharacterBody body;
        private GameObject bodyObject;
        private Color color;
        private ParticleSystem motes;
        private readonly List<Line> lines = new List<Line>();

        /// <summary>
        /// One tether: its renderer, the victim's body if any, the hit position used when there is
        /// no body, and its seconds alive.
        /// </summary>
        private class Line
        {
            public LineRenderer lr;
            public CharacterBody victim;
            public Vector3 point;
            public float age;
        }

        public static SiphonTether Listen(CharacterBody body, Color color, DamageSource source)
        {
            // Returns null for a missing body or in batch mode, so callers must allow for getting
            // no tether.
            if (!body || Application.isBatchMode) return null;
            var host = new GameObject("DBZSiphonTether");
            var comp = host.AddComponent<SiphonTether>();
            comp.body = body;
            comp.bodyObject = body.gameObject;
            comp.color = color;
            comp.source = source;
            comp.motes = GohanEffects.CreateParticles(host.transform, "Motes", GohanEffects.GlowMaterial,
                Color.Lerp(color, Color.white, 0.4f), 0f, 0.3f, 0.3f, 0f, 0.05f, true);
            return comp;
        }

        private DamageSource source;
        /// <summary>
        /// Cutoff time for new tethers; it stays infinite until Close is called.
        /// </summary>
        private float until = float.PositiveInfinity;

        public void Close(float grace)
        {
            // Min keeps the earliest cutoff, so a later Close with a longer grace cannot extend
            // it.
            until = Mathf.Min(until, Time.time + grace);
        }

        private void OnEnable()
        {
            GlobalEventManager.onClientDamageNotified += OnClientDamage;
        }

        private void OnDisable()
        {
            GlobalEventManager.onClientDamageNotified -= OnClientDamage;
        }

        private void OnClientDamage(DamageDealtMessage msg)
        {
            // Only hits from this body, on something other than itself and with positive damage,
            // are counted.
            if (msg == null || !bodyObject || msg.attacker != bodyObject || msg.victim == bodyObject || msg.damage <= 0f) return;
            // Hits after the cutoff, from another damage source, or beyond six live lines are
            // dropped rather than queued.
            if (Time.time > until || msg.damageType.damageSource != source || lines.Count >= MaxLines) return;
            var lr = new GameObject("Tether").AddComponent<LineRenderer>();
            lr.transform.SetParent(transform, false);
            lr.useWorldSpace = true;
            lr.positionCount = 8;
            lr.sharedMaterial = GohanEffects.GlowLineMaterial(color);
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            // A victim without a CharacterBody leaves the tether anchored at the fixed hit
            // position.
            lines.Add(new Line { lr = lr, victim = msg.victim ? msg.victim.GetComponent<CharacterBody>() : null, point = msg.position });
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Every tether ends at the body's core, or at the host once the body is gone.
            Vector3 to = body ? body.corePosition : transform.position;
            // Walks backward so that RemoveAt does not skip entries.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                var ln = lines[i];
                ln.age += dt;
                if (ln.age >= LineLife || !ln.lr)
                {
                    if (ln.lr) Destroy(ln.lr.gameObject);
                    lines.RemoveAt(i);
                    continue;
                }
                Vector3 from = ln.victim ? ln.victim.corePosition : ln.point;
                float f = ln.age / LineLife;
                // The wiggle axis is perpendicular to both the line and up; a vertical line falls
                // back to world right.
                Vector3 side = Vector3.Cross(to - from, Vector3.up);
                side = side.sqrMagnitude > 1e-4f ? side.normalized : Vector3.right;
                for (int p = 0; p < ln.lr.positionCount; p++)
                {
                    float t = p / (float)(ln.lr.positionCount - 1);
                    float bow = Mathf.Sin(t * Mathf.PI);
                    // Each of the 8 points sags up to 0.4 downward and wiggles up to 0.12
                    // sideways, both scaled by sin(πt), so the ends stay on the victim and the
                    // body.
                    Vector3 v = Vector3.Lerp(from, to, t)
                                + Vector3.down * 0.4f * bow
                                + side * Mathf.Sin(t * 9f + ln.age * 30f) * 0.12f * bow;
                    ln.lr.SetPosition(p, v);
                }
                // Width shrinks from 0.22 to 0.04 and alpha from 1 to 0 over the life. The body
                // end is 60% as wide and 40% whiter.
                float w = Mathf.Lerp(0.22f, 0.04f, f);
                ln.lr.startWidth = w;
                ln.lr.endWidth = w * 0.6f;
                var c = new Color(color.r, color.g, color.b, 1f - f);
                ln.lr.startColor = c;
                ln.lr.endColor = Color.Lerp(c, new Color(1f, 1f, 1f, c.a), 0.4f);
                // For each line, a mote spawns each frame with chance dt × 40, about 40 per
                // second; at 60 fps that chance is about 0.67.
                if (motes && UnityEngine.Random.value < dt * 40f)
                {
                    float life = 0.3f;
                    // The velocity is set to cover the victim-to-body distance within the mote's
                    // 0.3-second life.
                    var ep = new ParticleSystem.EmitParams
                    {
                        position = from + UnityEngine.Random.insideUnitSphere * 0.3f,
                        velocity = (to - from) / life,
                        startLifetime = life,
                        applyShapeToPosition = false
                    };
                    motes.Emit(ep, 1);
                }
            }
            // The host is destroyed only when no lines remain, and only once one line life has
            // passed after the cutoff or the body's object is gone.
            if (Time.time > until + LineLife && lines.Count == 0) Destroy(gameObject);
            if (!bodyObject && lines.Count == 0) Destroy(gameObject);
        }
    }
}
