// Stand-in for the engine's line and trail renderers, gradients and curves: plain data (Evaluate is real), nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LineAlignment
    {
        View,
        TransformZ
    }

    public enum LineTextureMode
    {
        Stretch,
        Tile
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[0];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }

        public float startWidth
        {
            get => widthMultiplier * widthCurve.Evaluate(0f);
            set => widthCurve = AnimationCurve.Linear(0f, value / Nonzero(widthMultiplier), 1f, widthCurve.Evaluate(1f));
        }

        public float endWidth
        {
            get => widthMultiplier * widthCurve.Evaluate(1f);
            set => widthCurve = AnimationCurve.Linear(0f, widthCurve.Evaluate(0f), 1f, value / Nonzero(widthMultiplier));
        }

        public Color startColor
        {
            get => colorGradient.Evaluate(0f);
            set => colorGradient = Gradient.Between(value, colorGradient.Evaluate(1f));
        }

        public Color endColor
        {
            get => colorGradient.Evaluate(1f);
            set => colorGradient = Gradient.Between(colorGradient.Evaluate(0f), value);
        }

        public int positionCount
        {
            get => points.Length;
            set
            {
                var resized = new Vector3[Math.Max(0, value)];
                Array.Copy(points, resized, Math.Min(points.Length, resized.Length));
                points = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index >= 0 && index < points.Length) points[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return index >= 0 && index < points.Length ? points[index] : Vector3.zero;
        }

        public void SetPositions(Vector3[] positions)
        {
            if (positions == null) return;
            Array.Copy(positions, points, Math.Min(positions.Length, points.Length));
        }

        internal static float Nonzero(float f)
        {
            return f == 0f ? 1f : f;
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float minVertexDistance { get; set; } = 0.1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Gradient colorGradient { get; set; } = new Gradient();
        public LineAlignment alignment { get; set; }

        public Color startColor
        {
            get => colorGradient.Evaluate(0f);
            set => colorGradient = Gradient.Between(value, colorGradient.Evaluate(1f));
        }

        public Color endColor
        {
            get => colorGradient.Evaluate(1f);
            set => colorGradient = Gradient.Between(colorGradient.Evaluate(0f), value);
        }

        /// <summary>
        /// This empty body has no effect because this stub keeps no trail points; in Unity, Clear
        /// removes every point the trail has laid down.
        /// </summary>
        public void Clear()
        {
        }
    }

    public enum GradientMode
    {
        Blend,
        Fixed
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])colors.Clone();
            set => colors = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])alphas.Clone();
            set => alphas = Sorted(value, k => k.time);
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        public Color Evaluate(float time)
        {
            Color c = Pick(colors, time, k => k.time, k => k.color, (a, b, t) => Color.Lerp(a, b, t), Color.white);
            float alpha = Pick(alphas, time, k => k.time, k => k.alpha, (a, b, t) => a + (b - a) * t, 1f);
            return new Color(c.r, c.g, c.b, alpha);
        }

        internal static Gradient Between(Color start, Color end)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(start, 0f), new GradientColorKey(end, 1f) },
                new[] { new GradientAlphaKey(start.a, 0f), new GradientAlphaKey(end.a, 1f) });
            return g;
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var list = new List<T>(keys ?? new T[0]);
            list.Sort((a, b) => time(a).CompareTo(time(b)));
            return list.ToArray();
        }

        private V Pick<T, V>(T[] keys, float t, Func<T, float> time, Func<T, V> value, Func<V, V, float, V> lerp, V fallback)
        {
            if (keys.Length == 0) return fallback;
            if (t <= time(keys[0])) return value(keys[0]);
            for (int i = 1; i < keys.Length; i++)
            {
                if (t <= time(keys[i]))
                {
                    if (mode == GradientMode.Fixed) return value(keys[i]);
                    float span = time(keys[i]) - time(keys[i - 1]);
                    float f = span > 0f ? (t - time(keys[i - 1])) / span : 1f;
                    return lerp(value(keys[i - 1]), value(keys[i]), f);
                }
            }
            return value(keys[keys.Length - 1]);
        }
    }

    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    // Evaluates as the engine does between keys: cubic Hermite with the keys' tangents, clamped outside them.
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] frames;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])frames.Clone();
            set
            {
                var list = new List<Keyframe>(value ?? new Keyframe[0]);
                list.Sort((a, b) => a.time.CompareTo(b.time));
                frames = list.ToArray();
            }
        }

        public float Evaluate(float time)
        {
            if (frames.Length == 0) return 0f;
            if (time <= frames[0].time) return frames[0].value;
            Keyframe last = frames[frames.Length - 1];
            if (time >= last.time) return last.value;
            int i = 1;
            while (frames[i].time < time) i++;
            Keyframe a = frames[i - 1], b = frames[i];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            float s = (time - a.time) / dt;
            float s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * a.value + (s3 - 2f * s2 + s) * a.outTangent * dt
                + (-2f * s3 + 3f * s2) * b.value + (s3 - s2) * b.inTangent * dt;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
        }
    }
}
