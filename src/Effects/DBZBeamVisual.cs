/*
 * Draws an energy beam between two world points from stacked LineRenderers (halo, outer, core),
 * optional helix or corkscrew strands, crackle arcs and ripple rings, with particle systems and
 * lights on a muzzle anchor at the start and a head anchor at the tip. The static Create picks a
 * style preset, applies an optional tint and builds every child object, leaving lines disabled
 * until SetPoints supplies endpoints. Each LateUpdate rebuilds a frame basis from start to end,
 * eases the drawn length toward full and redraws every part with width scaled by widthScale and
 * the fade alpha. FadeOut stops particle emission, ramps alpha to zero and schedules the object's
 * destruction.
 */
using System.Collections.Generic;
using GohanMod.Modules;
using UnityEngine;

namespace GohanMod.Effects
{
    public class DBZBeamVisual : MonoBehaviour
    {
        /// <summary>
        /// Vertex count per strand for a normal helix; Build sizes helixBuf from this or
        /// CorkscrewPoints.
        /// </summary>
        private const int HelixPoints = 192;
        /// <summary>
        /// Helix length is capped at this many periods, so on longer beams the strands stop short
        /// of the tip and switch to the tail-fade gradient; it is also the default texture scroll
        /// speed.
        /// </summary>
        private const float HelixMaxTurns = 12f;
        private const int CorkscrewPoints = 640;
        /// <summary>
        /// Corkscrew counterpart of HelixMaxTurns, with more vertices per strand because the
        /// corkscrew pitch is much tighter.
        /// </summary>
        private const float CorkscrewMaxTurns = 80f;
        /// <summary>
        /// Fraction of a strand's gradient spent fading out its far end once it stops short of the
        /// tip; the same value is also passed as a particle argument and used as the lower bound of
        /// crackle radii.
        /// </summary>
        private const float CoilTailFade = 0.2f;
        private const int CracklePoints = 22;
        private const int RingPoints = 48;
        private const int RingCount = 3;

        /// <summary>
        /// Per-beam rendering parameters. The Frac, helixRadius and helixWidth fields multiply the
        /// current beam width, and outerEnd, coreEnd and headHalo are the colors used at the tip
        /// end.
        /// </summary>
        private struct Look
        {
            public float widthMul;
            public float coreFrac;
            public float outerFrac;
            public float haloFrac;
            public Color core, outer, halo;
            public int helixStrands;
            public float helixRadius, helixWidth, helixPitch, helixSpin, helixAlpha;
            public Color helix;
            public bool corkscrew;
            public int crackleArcs;
            public float wobble, flicker;
            public float head, muzzle, light;
            public float scroll, extendTime;
            public int rings;
            public Color ring;
            public Color outerEnd, coreEnd, headHalo;
            /// <summary>
            /// When above zero, this replaces coreFrac as the core width fraction and makes the
            /// halo and outer lines flat ribbons.
            /// </summary>
            public float flat;
        }

        /// <summary>
        /// Optional color overrides; each color applies only when its alpha is above zero, so
        /// default(Tint) leaves the style colors unchanged.
        /// </summary>
        public struct Tint
        {
            public Color core, rim, end;
            public float flat;
        }

        /// <summary>
        /// Starts from the defaults below, which any style without a case (Kamehameha) keeps, then
        /// applies per-style overrides and finally the spiral option.
        /// </summary>
        private static Look LookFor(DBZBeamStyle style, Color c, bool spiral)
        {
            Look l = new Look
            {
                widthMul = 1f,
                coreFrac = 0.42f, outerFrac = 1f, haloFrac = 1.9f,
                core = Color.Lerp(c, Color.white, 0.85f),
                outer = Color.Lerp(c, Color.white, 0.15f),
                halo = c,
                helixStrands = 2, helixRadius = 0.42f, helixWidth = 0.07f,
                helixPitch = 2.4f, helixSpin = 9f, helixAlpha = 0.45f,
                helix = Color.Lerp(c, Color.white, 0.6f),
                wobble = 0.05f, flicker = 0.04f,
                head = 1f, muzzle = 1.1f, light = 9f, scroll = HelixMaxTurns,
                extendTime = 0.14f, rings = RingCount,
                ring = Color.Lerp(c, Color.white, 0.45f),
            };

            switch (style)
            {
                case DBZBeamStyle.GalickGun:
                    l.coreFrac = 0.36f;
                    l.haloFrac = 2.0f;
                    l.core = Color.Lerp(c, Color.white, 0.75f);
                    l.outer = Color.Lerp(c, Color.white, 0.10f);
                    l.helixStrands = 1;
                    l.helixAlpha = 0.30f;
                    l.crackleArcs = 2;
                    l.wobble = 0.06f;
                    l.flicker = 0.14f;
                    l.scroll = 15f;
                    l.ring = Color.Lerp(c, Color.white, 0.30f);
                    break;
                case DBZBeamStyle.FinalFlash:
                    l.widthMul = 1.65f;
                    l.coreFrac = 0.58f;
                    l.haloFrac = 2.1f;
                    l.core = Color.white;
                    l.outer = Color.Lerp(c, Color.white, 0.35f);
                    l.halo = Color.Lerp(c, Color.white, 0.10f);
                    l.helixAlpha = 0.30f;
                    l.helixRadius = 0.45f;
                    l.wobble = 0.04f;
                    l.flicker = 0.03f;
                    l.head = 1.15f;
                    l.muzzle = 1.25f;
                    l.light = 14f;
                    l.scroll = 10f;
                    l.ring = Color.Lerp(c, Color.white, 0.60f);
                    break;
                // This preset uses fixed gold and violet colors, so the color passed in only
                // affects it through crackle tint, which this style does not use.
                case DBZBeamStyle.SpecialBeamCannon:
                    Color gold = new Color(1f, 0.93f, 0.45f);
                    Color violet = new Color(0.72f, 0.30f, 1f);
                    l.coreFrac = 0.22f;
                    // An outer fraction of zero makes Build skip the outer line, and makes
                    // WidthForHitRadius measure the corkscrew instead.
                    l.outerFrac = 0f;
                    l.haloFrac = 0.65f;
                    l.core = Color.Lerp(gold, Color.white, 0.35f);
                    l.halo = gold;
                    l.helixStrands = 1;
                    l.corkscrew = true;
                    l.helixRadius = 0.32f;
                    l.helixWidth = 0.12f;
                    l.helixPitch = 0.55f;
                    l.helixSpin = 30f;
                    l.helixAlpha = 1.0f;
                    l.helix = violet;
                    l.wobble = 0.03f;
                    l.flicker = 0.05f;
                    l.head = 0.55f;
                    l.muzzle = 0.5f;
                    l.light = 6f;
                    l.extendTime = 0.10f;
                    // No ripple rings for this style.
                    l.rings = 0;
                    l.ring = violet;
                    break;
            }

            // Spiral thickens the helix into three brighter strands, but corkscrew styles keep
            // their single strand.
            if (spiral && !l.corkscrew)
            {
                l.helixStrands = 3;
                l.helixWidth = 0.12f;
                l.helixAlpha = 0.85f;
                l.helixRadius = 0.38f;
                l.helixSpin = 14f;
            }

            // Tip colors start equal to the start colors; ApplyTint may replace them.
            l.outerEnd = l.outer;
            l.coreEnd = l.core;
            l.headHalo = l.halo;
            return l;
        }

        private static void ApplyTint(ref Look l, Tint t)
        {
            // Core tint sets both the outer and core colors, the core lifted further toward white.
            if (t.core.a > 0f)
            {
                l.outer = Color.Lerp(t.core, Color.white, 0.15f);
                l.core = Color.Lerp(t.core, Color.white, 0.60f);
            }

            // Rim tint drives the halo, helix and ring colors.
            if (t.rim.a > 0f)
            {
                l.halo = t.rim;
                l.helix = Color.Lerp(t.rim, Color.white, 0.35f);
                l.ring = Color.Lerp(t.rim, Color.white, 0.45f);
            }

            // Tip colors are reset from the possibly tinted start colors, otherwise an untinted
            // tip would keep the pre-tint style colors.
            l.outerEnd = l.outer;
            l.coreEnd = l.core;
            l.headHalo = l.halo;
            if (t.end.a > 0f)
            {
                l.outerEnd = Color.Lerp(t.end, Color.white, 0.15f);
                l.coreEnd = Color.Lerp(t.end, Color.white, 0.60f);
                l.headHalo = t.end;
                // With an end tint the halo becomes a midpoint blend, so it shades between the
                // start and tip colors.
                l.halo = Color.Lerp(l.halo, t.end, 0.5f);
            }

            // Flat mode clamps the fraction, e.g. 2 becomes 1 and 0.01 becomes 0.05, and drops the
            // helix, corkscrew and rings while shrinking the head and muzzle.
            if (t.flat > 0f)
            {
                l.flat = Mathf.Clamp(t.flat, 0.05f, 1f);
                l.helixStrands = 0;
                l.corkscrew = false;
                l.rings = 0;
                l.head = 0.5f;
                l.muzzle = 0.6f;
            }
        }

        private Look look;
        /// <summary>
        /// baseWidth is the built width times widthMul; widthScale is a runtime multiplier; age
        /// counts seconds from the first LateUpdate, even before points are set.
        /// </summary>
        private float baseWidth, widthScale = 1f, age;
        /// <summary>
        /// Grow-in progress from 0 to 1, advanced each LateUpdate over look.extendTime seconds.
        /// </summary>
        private float extend = 0f;
        /// <summary>
        /// Random offset into Perlin noise so separate beams flicker differently.
        /// </summary>
        private float seed;
        /// <summary>
        /// hasPoints gates all drawing; impactApplied and impactInit cache the impact emission
        /// state so rates are written only on the first frame or when hitting changes.
        /// </summary>
        private bool hasPoints, impactApplied, impactInit;
        /// <summary>
        /// Starts true, so a beam driven only by the two-argument SetPoints is treated as hitting.
        /// </summary>
        private bool impact = true;
        /// <summary>
        /// scrollable is set when the outer material copy has _MainTex, allowing its offset to be
        /// animated.
        /// </summary>
        private bool scrollable, fading;
        private float fadeDuration, fadeLeft;

        private Vector3 start, end;

        private LineRenderer halo, outer, core;
        private LineRenderer[] helix;
        private LineRenderer corkHalo;
        private LineRenderer[] crackle;
        private LineRenderer[] rings;
        private Material outerMat;
        /// <summary>
        /// Scratch position buffers filled in turn for each strand, arc or ring before
        /// SetPositions.
        /// </summary>
        private Vector3[] helixBuf, crackleBuf, ringBuf;

        /// <summary>
        /// Gradient pairs swapped in DrawHelix when the coil switches between reaching the tip and
        /// stopping short of it.
        /// </summary>
        private Gradient helixFull, helixTail, corkFull, corkTail;
        private bool coilTailApplied, coilTailInit;

        /// <summary>
        /// Per-vertex crackle values, flattened as arc * CracklePoints + vertex.
        /// </summary>
        private float[] crackleAngle, crackleRadius;
        private float[] crackleWidth, crackleFrom, crackleSpan;
        private bool[] crackleOn;
        private float crackleTimer;

        private Transform muzzle, head;
        private Light muzzleLight, headLight;
        private ParticleSystem muzzleBurst, impactFlash, impactSparks;
        private ParticleSystem[] emitters;

        /// <summary>
        /// Flat glow materials cached by color across all beams, so beams with equal colors share
        /// one material; a destroyed entry is rebuilt on next request.
        /// </summary>
        private static readonly Dictionary<Color, Material> flatGlows = new Dictionary<Color, Material>();

        public static DBZBeamVisual Create(Color color, float width, bool spiral = false,
            DBZBeamStyle style = DBZBeamStyle.Auto)
        {
            // Convenience overload that uses no tint.
            return Create(color, width, spiral, style, default(Tint));
        }

        public static DBZBeamVisual Create(Color color, float width, bool spiral, DBZBeamStyle style, Tint tint)
        {
            // Each beam owns a new root object; all lines and anchors are created as its children
            // in Build.
            GameObject go = new GameObject("DBZBeam");
            DBZBeamVisual v = go.AddComponent<DBZBeamVisual>();
            v.Build(color, width, spiral, Resolve(style, color), tint);
            return v;
        }

        /// <summary>
        /// Case-sensitive substring match checked in the order shown, so the first hit wins; e.g.
        /// "Super Kamehameha" gives Kamehameha, and an unmatched name gives Auto.
        /// </summary>
        public static DBZBeamStyle StyleFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return DBZBeamStyle.Auto;
            if (name.Contains("Special Beam Cannon") || name.Contains("Makankosappo")) return DBZBeamStyle.SpecialBeamCannon;
            if (name.Contains("Final Flash")) return DBZBeamStyle.FinalFlash;
            if (name.Contains("Galick")) return DBZBeamStyle.GalickGun;
            if (name.Contains("Kamehameha")) return DBZBeamStyle.Kamehameha;
            return DBZBeamStyle.Auto;
        }

        /// <summary>Visible width (world units) for a beam whose sweep should match hitRadius.</summary>
        public static float WidthForHitRadius(float hitRadius, DBZBeamStyle style = DBZBeamStyle.Auto, bool spiral = false)
        {
            // reach is the width fraction at the beam's visible edge: the outer line if present,
            // else the corkscrew's full extent (two radii plus strand width), else the core.
            // Kamehameha: reach 1, widthMul 1, so hitRadius 0.5 gives width 1. FinalFlash: reach
            // 1.65, so hitRadius 1 gives about 1.21. SpecialBeamCannon: 2 * 0.32 + 0.12 = 0.76, so
            // hitRadius 1 gives about 2.63. Negative radii give 0 and the divisor is floored at
            // 0.05.
            Look l = LookFor(Resolve(style, Color.white), Color.white, spiral);
            float reach = l.outerFrac > 0f ? l.outerFrac
                : l.corkscrew ? 2f * l.helixRadius + l.helixWidth
                : l.coreFrac;
            return 2f * Mathf.Max(0f, hitRadius) / Mathf.Max(0.05f, reach * l.widthMul);
        }

        private static DBZBeamStyle Resolve(DBZBeamStyle style, Color color)
        {
            // Auto maps to Kamehameha; every other style passes through.
            return style == DBZBeamStyle.Auto ? DBZBeamStyle.Kamehameha : style;
        }

        public void SetWidthScale(float scale)
        {
            // Negative scales become 0, and a scale of 0 hides every line because LateUpdate
            // requires a width above 0.001.
            widthScale = Mathf.Max(0f, scale);
        }

        public void SetPoints(Vector3 startPoint, Vector3 endPoint)
        {
            // The burst fires only on the first call, after PlaceAnchors has moved the muzzle to
            // the start point, with 4 particles for a corkscrew and 8 otherwise.
            bool first = !hasPoints;
            start = startPoint;
            end = endPoint;
            hasPoints = true;
            PlaceAnchors();
            if (first && muzzleBurst)
                muzzleBurst.Emit(look.corkscrew ? 4 : 8);
        }

        public void SetPoints(Vector3 startPoint, Vector3 endPoint, bool hitSomething)
        {
            // The flag persists for later calls of the two-argument overload.
            impact = hitSomething;
            SetPoints(startPoint, endPoint);
        }

        public void FadeOut(float duration)
        {
            // Repeated calls are ignored, so the first duration wins; durations are floored at
            // 0.01 to keep the alpha division finite.
            if (fading) return;
            fading = true;
            fadeDuration = fadeLeft = Mathf.Max(0.01f, duration);
            if (emitters != null)
            {
                foreach (var ps in emitters)
                {
                    // StopEmitting lets particles already alive finish while no new ones spawn.
                    if (ps) ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            }
            // Destruction waits half a second past the fade.
            Destroy(gameObject, duration + 0.5f);
        }

        private void Build(Color color, float width, bool spiral, DBZBeamStyle style, Tint tint)
        {
            // Tint must be applied before anything below reads colors or widths from look.
            look = LookFor(style, color, spiral);
            ApplyTint(ref look, tint);
            baseWidth = width * look.widthMul;
            seed = Random.value * 100f;

            // Halo is tinted through its flat glow material, with the line color a premultiplied
            // white at 0.4 or 0.45.
            halo = MakeLine("Halo", FlatGlow(look.halo), Premul(Color.white, look.corkscrew ? 0.4f : 0.45f), 2, 4);

            if (look.outerFrac > 0f)
            {
                // The outer material is copied per beam so animating its texture offset does not
                // move other beams; without a source material the line has none and never scrolls.
                Material src = GohanEffects.BeamOuterMaterial;
                outerMat = src ? new Material(src) : null;
                scrollable = outerMat && outerMat.HasProperty("_MainTex");
                outer = MakeLine("Outer", outerMat, look.outer, 2, 6);
                outer.textureMode = LineTextureMode.Stretch;
                outer.endColor = look.outerEnd;
            }

            core = MakeLine("Core", GohanEffects.BeamCoreMaterial, look.core, 2, 6);
            core.textureMode = LineTextureMode.Stretch;
            core.endColor = look.coreEnd;

            // Flat halo and outer lines align to their own transform's Z, which LateUpdate rotates
            // so the ribbon faces along the beam's up vector.
            if (look.flat > 0f)
            {
                halo.alignment = LineAlignment.TransformZ;
                halo.numCapVertices = 0;
                if (outer)
                {
                    outer.alignment = LineAlignment.TransformZ;
                    outer.numCapVertices = 0;
                }
            }

            int N = look.corkscrew ? CorkscrewPoints : HelixPoints;
            helixBuf = new Vector3[N];
            helix = new LineRenderer[look.helixStrands];
            // Fraction of each end faded in the strand gradient; the corkscrew uses a much thinner
            // seam.
            float seamWidth = look.corkscrew ? 0.01f : 0.06f;
            helixFull = FadeEnds(look.helix, look.helixAlpha, seamWidth, seamWidth);
            helixTail = FadeEnds(look.helix, look.helixAlpha, seamWidth, CoilTailFade);
            for (int i = 0; i < helix.Length; i++)
            {
                // Strands get their color only from the gradient, so the white base color is
                // replaced at once.
                helix[i] = MakeLine("Helix" + i, GohanEffects.BeamCoreMaterial, Color.white, N, 2);
                helix[i].textureMode = LineTextureMode.Stretch;
                helix[i].colorGradient = helixFull;
            }

            if (look.corkscrew)
            {
                corkFull = FadeEnds(Color.white, 0.5f, 0.01f, 0.01f);
                corkTail = FadeEnds(Color.white, 0.5f, 0.01f, CoilTailFade);
                // A wide glow that copies the first strand's path each frame at three times its
                // width.
                corkHalo = MakeLine("CorkGlow", FlatGlow(look.helix), Color.white, N, 0);
                corkHalo.colorGradient = corkFull;
            }

            // Only the Galick Gun preset sets crackle arcs, so other beams leave these arrays null
            // and skip DrawCrackle.
            if (look.crackleArcs > 0)
            {
                crackleBuf = new Vector3[CracklePoints];
                crackleAngle = new float[look.crackleArcs * CracklePoints];
                crackleRadius = new float[look.crackleArcs * CracklePoints];
                crackleWidth = new float[look.crackleArcs];
                crackleFrom = new float[look.crackleArcs];
                crackleSpan = new float[look.crackleArcs];
                crackleOn = new bool[look.crackleArcs];
                crackle = new LineRenderer[look.crackleArcs];
                // Crackle color comes from the base color, not the tint.
                Color zap = Color.Lerp(color, Color.white, 0.55f);
                for (int i = 0; i < crackle.Length; i++)
                {
                    crackle[i] = MakeLine("Crackle" + i, GohanEffects.LightningMaterial, Color.white, CracklePoints, 0);
                    crackle[i].colorGradient = FadeEnds(zap, 1f, 0.08f, 0.08f);
                }
                // Rolling once here fills the arrays before the first DrawCrackle.
                RerollCrackle();
            }

            // The array may be empty, in which case DrawRings returns at once.
            rings = new LineRenderer[look.rings];
            ringBuf = new Vector3[RingPoints];
            for (int i = 0; i < rings.Length; i++)
            {
                rings[i] = MakeLine("Ripple" + i, FlatGlow(look.ring), Color.white, RingPoints, 0);
                rings[i].loop = true;
            }

            // Muzzle and head particle arguments scale with this width and with look.muzzle or
            // look.head.
            float w = baseWidth;
            Color wispTint = Color.Lerp(look.halo, Color.white, 0.6f);
            muzzle = new GameObject("Muzzle").transform;
            muzzle.SetParent(transform, false);
            var mBall = GohanEffects.CreateParticles(muzzle, "BallGlow", GohanEffects.GlowMaterial, look.halo,
                40f, w * 2.1f * look.muzzle, CoilTailFade, 0f, 0.05f, false, ParticleSystemShapeType.Sphere, 0f);
            var mCore = GohanEffects.CreateParticles(muzzle, "BallCore", GohanEffects.GlowMaterial, Color.white,
                35f, w * 1.1f * look.muzzle, 0.15f, 0f, 0.03f, false, ParticleSystemShapeType.Sphere, 0f);
            var mWisps = GohanEffects.CreateParticles(muzzle, "BallWisps", GohanEffects.GlowMaterial, wispTint,
                30f, w * 0.3f * look.muzzle, 0.3f, w * 2.5f, w * 0.4f * look.muzzle, true, ParticleSystemShapeType.Sphere, 0f);
            // The burst is driven by the explicit Emit in SetPoints.
            muzzleBurst = GohanEffects.CreateParticles(muzzle, "Burst", GohanEffects.GlowMaterial, wispTint,
                0f, w * 3f * look.muzzle, 0.25f, 0f, 0.1f, true, ParticleSystemShapeType.Sphere, 0f);
            // Intensity set here is overwritten every LateUpdate.
            muzzleLight = GohanEffects.CreateLight(muzzle, look.halo, 8f + w * 3f, look.light * 0.6f);

            head = new GameObject("Head").transform;
            head.SetParent(transform, false);
            var hBall = GohanEffects.CreateParticles(head, "Bulb", GohanEffects.GlowMaterial, look.headHalo,
                45f, w * 2.7f * look.head, 0.18f, 0f, w * 0.15f, false, ParticleSystemShapeType.Sphere, 0f);
            var hCore = GohanEffects.CreateParticles(head, "BulbCore", GohanEffects.GlowMaterial, look.core,
                35f, w * 1.5f * look.head, 0.14f, 0f, 0.05f, false, ParticleSystemShapeType.Sphere, 0f);
            var hSpray = GohanEffects.CreateParticles(head, "Spray", GohanEffects.GlowMaterial, wispTint,
                40f, w * 0.35f * look.head, 0.3f, w * 3.5f, w * 0.5f * look.head, true, ParticleSystemShapeType.Sphere, 0f);
            headLight = GohanEffects.CreateLight(head, look.headHalo, 10f + w * 4f, look.light);
            // Impact flash and spark emission rates are switched on and off in LateUpdate.
            impactFlash = GohanEffects.CreateParticles(head, "ImpactFlash", GohanEffects.GlowMaterial, wispTint,
                0f, w * 4f * look.head, 0.22f, 0f, w * 0.3f, true, ParticleSystemShapeType.Sphere, 0f);
            impactSparks = GohanEffects.CreateParticles(head, "ImpactSparks", GohanEffects.GlowMaterial, wispTint,
                0f, w * 0.25f, 0.45f, 16f + w * 4f, w * 0.40f, true, ParticleSystemShapeType.Sphere, 0.6f);

            // muzzleBurst is not in this list, so FadeOut does not stop it.
            emitters = new ParticleSystem[] { mBall, mCore, mWisps, hBall, hCore, hSpray, impactFlash, impactSparks };
        }

        /// <summary>
        /// Lines use world space and unit start and end widths, so widthMultiplier alone sets the
        /// width; they stay disabled until first drawn.
        /// </summary>
        private LineRenderer MakeLine(string name, Material mat, Color color, int points, int caps)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = points;
            lr.sharedMaterial = mat;
            lr.startColor = color;
            lr.endColor = color;
            lr.startWidth = 1f;
            lr.endWidth = 1f;
            lr.numCapVertices = caps;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            return lr;
        }

        /// <summary>
        /// Color and alpha both ramp from black and zero at the ends, premultiplied by alpha; e.g.
        /// edges 0.06 and 0.2 fade over the first 6% and last 20% of the line.
        /// </summary>
        private static Gradient FadeEnds(Color c, float alpha, float startEdge, float endEdge)
        {
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.black, 0f),
                    new GradientColorKey(c * alpha, startEdge),
                    new GradientColorKey(c * alpha, 1f - endEdge),
                    new GradientColorKey(Color.black, 1f),
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(alpha, startEdge),
                    new GradientAlphaKey(alpha, 1f - endEdge),
                    new GradientAlphaKey(0f, 1f),
                });
            return g;
        }

        /// <summary>
        /// A zero horizontal texture scale with offset 0.5 samples one column of the texture, so
        /// the glow varies only across the line's width and not along its length.
        /// </summary>
        private static Material FlatGlow(Color color)
        {
            if (flatGlows.TryGetValue(color, out var existing) && existing)
                return existing;
            Material shared = GohanEffects.GlowLineMaterial(color);
            if (!shared) return null;
            var m = new Material(shared) { name = shared.name + " (flat)" };
            if (m.HasProperty("_MainTex"))
            {
                m.mainTextureScale = new Vector2(0f, 1f);
                m.mainTextureOffset = new Vector2(0.5f, 0f);
            }

            flatGlows[color] = m;
            return m;
        }

        /// <summary>
        /// Scales RGB by alpha and stores alpha, e.g. white at 0.45 becomes (0.45, 0.45, 0.45,
        /// 0.45).
        /// </summary>
        private static Color Premul(Color c, float a)
        {
            return new Color(c.r * a, c.g * a, c.b * a, a);
        }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            age += dt;
            // Age keeps advancing before points are set, so animation phases are already running
            // when the beam first appears.
            if (!hasPoints) return;

            float alpha = 1f;
            if (fading)
            {
                fadeLeft -= dt;
                // Linear fade; with duration 0.5, alpha is 0.5 after 0.25 s and 0 at the end.
                alpha = Mathf.Clamp01(fadeLeft / fadeDuration);
            }
            float k = widthScale * alpha;

            Vector3 dir = end - start;
            float dist = dir.magnitude;
            // A degenerate beam falls back to this object's forward.
            Vector3 fwd = dist > 0.001f ? dir / dist : transform.forward;
            Vector3 right = Vector3.Cross(fwd, Vector3.up);
            // Crossing with world up fails for a vertical beam, so world forward is used instead.
            if (right.sqrMagnitude < 0.001f) right = Vector3.Cross(fwd, Vector3.forward);
            right.Normalize();
            Vector3 upv = Vector3.Cross(right, fwd);

            // Reaches 1 after extendTime seconds, e.g. 0.14 s is about 8 to 9 frames at 60 fps.
            extend = Mathf.MoveTowards(extend, 1f, dt / look.extendTime);
            float drawLen = dist * ExtendEase();
            Vector3 tip = start + fwd * drawLen;

            // Two sines plus Perlin noise give a width factor near 1, within about ± (wobble +
            // flicker).
            float wobble = 1f + look.wobble * (0.55f * Mathf.Sin(age * 37f) + 0.45f * Mathf.Sin(age * 23f + 1.3f))
                + look.flicker * (Mathf.PerlinNoise(age * 18f, seed) - 0.5f) * 2f;
            float flicker = 1f + look.flicker * 0.6f * (Mathf.PerlinNoise(seed, age * 25f) - 0.5f) * 2f;
            float w = baseWidth * k;
            bool visible = w > 0.001f;

            float surroundW = w * look.haloFrac * (0.90f + 0.10f * wobble);
            float surroundLen = surroundW * 0.5f;
            // The halo starts half its width ahead of the start point and stays hidden until the
            // drawn length passes that offset.
            Line(halo, start + fwd * surroundLen, tip, surroundW, visible && drawLen > surroundLen + 0.01f);
            if (outer)
            {
                Line(outer, start, tip, w * look.outerFrac * wobble, visible);
                if (scrollable)
                    outerMat.mainTextureOffset = new Vector2(-Mathf.Repeat(age * look.scroll, 1f), 0f);
            }
            Line(core, start, tip, w * (look.flat > 0f ? look.flat : look.coreFrac) * flicker, visible);

            if (look.flat > 0f)
            {
                // Flat ribbons face the beam's up vector so they keep their full width from the
                // side.
                Quaternion flatRot = Quaternion.LookRotation(upv, fwd);
                halo.transform.rotation = flatRot;
                if (outer)
                    outer.transform.rotation = flatRot;
            }

            DrawHelix(fwd, right, upv, drawLen, w, visible);
            if (crackle != null) DrawCrackle(fwd, right, upv, drawLen, w, visible, dt);

            DrawRings(tip, fwd, right, upv, w, visible);

            Quaternion rot = Quaternion.LookRotation(fwd, upv);
            muzzle.SetPositionAndRotation(start, rot);
            // Anchor scale follows width and fade, floored at 0.001 to avoid zero scale.
            muzzle.localScale = Vector3.one * Mathf.Max(0.001f, k);
            head.SetPositionAndRotation(tip, rot);
            head.localScale = Vector3.one * Mathf.Max(0.001f, k * (0.92f + 0.08f * wobble));

            // Impact effects wait until the beam is fully extended.
            bool hitting = impact && extend >= 1f;
            if (hitting != impactApplied || !impactInit)
            {
                impactInit = true;
                impactApplied = hitting;
                var em = impactFlash.emission;
                em.rateOverTime = hitting ? 28f : 0f;
                var se = impactSparks.emission;
                se.rateOverTime = hitting ? 55f : 0f;
            }
            // Pulsing plus noise drives both light intensities, and both go to zero with k.
            float glow = 0.85f + 0.15f * Mathf.Sin(age * 30f)
                + look.flicker * (Mathf.PerlinNoise(age * 30f, seed + 3f) - 0.5f) * 2f;
            muzzleLight.intensity = look.light * 0.6f * k * glow;
            headLight.intensity = look.light * (hitting ? 1.35f : 1f) * k * glow;
        }

        /// <summary>
        /// Quadratic ease-out; extend 0.5 gives 0.75 of the length.
        /// </summary>
        private float ExtendEase()
        {
            return 1f - (1f - extend) * (1f - extend);
        }

        private void PlaceAnchors()
        {
            // Called before Build has made the anchors only on error paths; the null check skips
            // it then.
            if (!muzzle || !head) return;
            Vector3 dir = end - start;
            float dist = dir.magnitude;
            Vector3 fwd = dist > 0.001f ? dir / dist : transform.forward;
            // Orientation here only matters until the next LateUpdate, which sets it again from
            // its own basis.
            Quaternion rot = Quaternion.LookRotation(fwd, Mathf.Abs(fwd.y) > 0.999f ? Vector3.forward : Vector3.up);
            muzzle.SetPositionAndRotation(start, rot);
            head.SetPositionAndRotation(start + fwd * (dist * ExtendEase()), rot);
        }

        private static void Line(LineRenderer lr, Vector3 a, Vector3 b, float width, bool visible)
        {
            // Disabled lines are left untouched beyond enabling state, keeping their last
            // positions.
            if (!lr) return;
            lr.enabled = visible;
            if (!visible) return;
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
            lr.widthMultiplier = width;
        }

        private void DrawHelix(Vector3 fwd, Vector3 right, Vector3 up, float drawLen, float w, bool visible)
        {
            int N = helixBuf.Length;
            bool drawHelix = visible && drawLen > 0.05f;
            // The period uses baseWidth, not the faded width, so coil spacing stays fixed while
            // fading. Kamehameha at width 1: period 2.4, max coil 28.8, so a 40-unit beam uses the
            // tail gradient.
            float period = Mathf.Max(0.05f, look.helixPitch * baseWidth);
            float maxHelix = (look.corkscrew ? CorkscrewMaxTurns : HelixMaxTurns) * period;
            float helixLen = Mathf.Min(drawLen, maxHelix);
            bool tail = drawLen > maxHelix;
            // Gradients are reassigned only on the first call or when the tail state changes.
            if (tail != coilTailApplied || !coilTailInit)
            {
                coilTailInit = true;
                coilTailApplied = tail;
                foreach (var hlx in helix) hlx.colorGradient = tail ? helixTail : helixFull;
                if (corkHalo) corkHalo.colorGradient = tail ? corkTail : corkFull;
            }
            float spin = age * look.helixSpin;
            float amp = w * look.helixRadius;
            // Strand radius ramps from 0 at the start over 0.6 times baseWidth, so strands emerge
            // from the muzzle.
            float roundout = Mathf.Max(0.01f, baseWidth * 0.6f);
            for (int s = 0; s < helix.Length; s++)
            {
                LineRenderer hx = helix[s];
                hx.enabled = drawHelix;
                if (!drawHelix) continue;
                // Strands are spaced evenly around the beam, e.g. three strands sit 120 degrees
                // apart.
                float offset = s * Mathf.PI * 2f / helix.Length;
                for (int i = 0; i < N; i++)
                {
                    float t = helixLen * ((float)i / (N - 1));
                    float turns = t / period;
                    float a = turns * Mathf.PI * 2f - spin + offset;
                    float r = amp * Mathf.Clamp01(t / roundout);
                    // Normal helices pulse their radius by up to 15%; the corkscrew keeps a
                    // constant radius.
                    if (!look.corkscrew) r *= 1f + 0.15f * Mathf.Sin(turns * 1.7f + age * 9f + offset);
                    helixBuf[i] = start + fwd * t + (right * Mathf.Cos(a) + up * Mathf.Sin(a)) * r;
                }
                hx.SetPositions(helixBuf);
                hx.widthMultiplier = w * look.helixWidth;
                // The corkscrew glow traces the first strand only.
                if (s == 0 && corkHalo)
                {
                    corkHalo.enabled = true;
                    corkHalo.SetPositions(helixBuf);
                    corkHalo.widthMultiplier = w * look.helixWidth * 3f;
                }
            }
            if (corkHalo && !drawHelix) corkHalo.enabled = false;
        }

        private void RerollCrackle()
        {
            for (int a = 0; a < crackleAngle.Length; a++)
            {
                crackleAngle[a] = Random.value * Mathf.PI * 2f;
                // Radii fall between 0.2 and 0.42 of the beam width.
                crackleRadius[a] = Random.Range(CoilTailFade, 0.42f);
            }
            for (int i = 0; i < crackleOn.Length; i++)
            {
                // Each arc has about an 88% chance of showing in this roll.
                crackleOn[i] = Random.value > 0.12f;
                crackleWidth[i] = Random.Range(0.08f, 0.16f);
                crackleSpan[i] = Random.Range(0.15f, 0.35f);
                // The start is chosen so that start plus span never passes 1.
                crackleFrom[i] = Random.Range(0f, 1f - crackleSpan[i]);
            }
        }

        private void DrawCrackle(Vector3 fwd, Vector3 right, Vector3 upv, float drawLen, float w, bool visible, float dt)
        {
            crackleTimer -= dt;
            // Arcs are rerolled every 0.045 s, about 22 times per second.
            if (crackleTimer <= 0f)
            {
                crackleTimer = 0.045f;
                RerollCrackle();
            }
            // Crackle needs a drawn length above 0.5 as well as a visible width.
            bool drawn = visible && drawLen > 0.5f;
            for (int arc = 0; arc < crackle.Length; arc++)
            {
                LineRenderer lr = crackle[arc];
                lr.enabled = drawn && crackleOn[arc];
                if (!lr.enabled) continue;
                for (int i = 0; i < CracklePoints; i++)
                {
                    int s = arc * CracklePoints + i;
                    // Position along the drawn length as a fraction, so arcs shift as the beam
                    // extends.
                    float t = crackleFrom[arc] + crackleSpan[arc] * (i / (CracklePoints - 1f));
                    float a = crackleAngle[s];
                    crackleBuf[i] = start + fwd * (drawLen * t) + (right * Mathf.Cos(a) + upv * Mathf.Sin(a)) * (w * crackleRadius[s]);
                }
                lr.SetPositions(crackleBuf);
                lr.widthMultiplier = w * crackleWidth[arc];
            }
        }

        private void DrawRings(Vector3 tip, Vector3 fwd, Vector3 right, Vector3 upv, float w, bool visible)
        {
            if (rings.Length == 0) return;
            // Ring size scales with the faded width and look.head.
            float baseR = w * 0.5f * look.head * 1.35f;
            for (int ri = 0; ri < rings.Length; ri++)
            {
                LineRenderer lr = rings[ri];
                lr.enabled = visible;
                if (!visible) continue;
                // Each ring cycles 2.4 times per second, with rings offset by an equal share of a
                // cycle.
                float phase = Mathf.Repeat(age * 2.4f + ri / (float)rings.Length, 1f);
                // Over a cycle a ring grows from 0.55 to 1.2 times baseR while its center moves
                // from 0.35 baseR past the tip to 1.15 baseR behind it.
                float radius = baseR * (0.55f + 0.65f * phase);
                Vector3 center = tip + fwd * (baseR * (0.35f - 1.5f * phase));
                // Even and odd rings spin in opposite directions.
                float dir = (ri & 1) == 0 ? 1f : -1f;
                float rot = age * 6f * dir + ri * 1.7f;
                for (int i = 0; i < RingPoints; i++)
                {
                    float th = (i / (float)RingPoints) * Mathf.PI * 2f;
                    float rr = radius * (1f + 0.12f * Mathf.Sin(5f * th + age * 14f + ri * 2f));
                    float th2 = th + rot;
                    ringBuf[i] = center + (right * Mathf.Cos(th2) + upv * Mathf.Sin(th2)) * rr;
                }
                lr.SetPositions(ringBuf);
                lr.widthMultiplier = w * 0.09f * (1f - 0.5f * phase);
                // Alpha is zero at the start and end of a cycle and peaks at 0.8 halfway.
                float a = Mathf.Sin(phase * Mathf.PI) * 0.8f;
                Color rc = Premul(Color.white, a);
                lr.startColor = rc;
                lr.endColor = rc;
            }
        }

        private void OnDestroy()
        {
            // Only the per-beam outer copy is destroyed; cached flat glow materials are shared and
            // kept.
            if (outerMat) Destroy(outerMat);
        }
    }
}
