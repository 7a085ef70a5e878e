namespace GohanMod.Modules
{
    using System.Collections.Generic;
    using UnityEngine;

    // A finger laser visual: a thin straight line from start to end that flashes on at full width
    // and thins out over a short life. A soft rim glows around a bright core.

    public class FingerLaserVisual : MonoBehaviour
    {
        private const float Life = 0.18f;     // seconds from flash to gone

        /// <summary>
        /// Keys are exact colours and the bright flag; entries are never removed.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Color, bool>, Material> strips =
            new Dictionary<KeyValuePair<Color, bool>, Material>();

        private LineRenderer rimLine;
        private LineRenderer mainLine;
        private LineRenderer coreLine;
        private float width;
        private float age;

        /// <summary>
        /// core and rim with zero alpha count as unset: the core falls back to white and the rim
        /// to the main colour.
        /// </summary>
        public static void Spawn(Vector3 start, Vector3 end, Color color, float width, Color core = default, Color rim = default)
        {
            // Nothing is drawn in batch mode (no graphics) or for a line of no width.
            if (Application.isBatchMode || width <= 0f) return;
            GameObject holder = new GameObject("DBZFingerLaser");
            holder.AddComponent<FingerLaserVisual>().Build(start, end, color, width,
                core.a > 0f ? core : Color.white, rim.a > 0f ? rim : color);
        }

        /// <summary>
        /// The additive strip material for laser and bolt lines, cached per colour. bright picks
        /// the hard tracer look; otherwise the soft glow.
        /// </summary>
        public static Material StripMaterial(Color color, bool bright)
        {
            var key = new KeyValuePair<Color, bool>(color, bright);
            // A cached material Unity has destroyed compares false and is rebuilt.
            if (strips.TryGetValue(key, out Material m) && m) return m;
            m = bright
                ? GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matTracerBright.mat", color, 2f)
                : GohanAssets.TintedMaterial("RoR2/Base/Common/VFX/matGlow1Soft.mat", color, 3f);
            strips[key] = m;
            return m;
        }

        private void Build(Vector3 from, Vector3 to, Color color, float w, Color core, Color rim)
        {
            width = w;
            transform.position = from;
            // Three widths: the rim is 2.5 times the line, the core 0.4 of it.
            rimLine = Line("Rim", StripMaterial(rim, false), rim, from, to);
            mainLine = Line("Line", StripMaterial(color, true), color, from, to);
            coreLine = Line("Core", StripMaterial(core, true), core, from, to);
            SetWidth(1f);
            Destroy(gameObject, Life);
        }

        private LineRenderer Line(string name, Material material, Color color, Vector3 from, Vector3 to)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.SetPosition(0, from);
            lr.SetPosition(1, to);
            lr.sharedMaterial = material;
            lr.startColor = lr.endColor = color;
            lr.numCapVertices = 2;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            return lr;
        }

        private void SetWidth(float k)
        {
            rimLine.startWidth = rimLine.endWidth = width * 2.5f * k;
            mainLine.startWidth = mainLine.endWidth = width * k;
            coreLine.startWidth = coreLine.endWidth = width * 0.4f * k;
        }

        void Update()
        {
            if (!mainLine) return;
            age += Time.deltaTime;
            // Thins from full width to nothing over the life: halfway it is at half width.
            SetWidth(Mathf.Clamp01(1f - age / Life));
        }
    }
}
