using System;
using System.IO;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace GohanMod.Modules
{
    // The game's assets by addressable key, tinted copies of its materials, and the mod's icons.
    public static class GohanAssets
    {
        // Shared skill, passive and buff icons. No art ships with the mod, so each is the named
        // icon when one sits beside the plug-in, otherwise a blank placeholder.
        public static Sprite IconPortrait;
        public static Sprite IconPassive;
        public static Sprite IconCombo;
        public static Sprite IconKamehameha;
        public static Sprite IconBeamCannon;
        public static Sprite IconAfterimage;
        public static Sprite IconKiVolley;
        public static Sprite IconDemonWave;
        public static Sprite IconMasenko;
        public static Sprite IconRush;
        public static Sprite IconBuffBeast;
        public static Sprite IconBuffUltimate;

        /// <summary>
        /// Icons are looked up in the plug-in's own folder, where the model bundles live too.
        /// </summary>
        static string Dir => Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        public static void Init()
        {
            // Runs before the buffs and fighters, which read these sprites.
            IconPortrait = Icon("portrait");
            IconPassive = Icon("passive");
            IconCombo = Icon("move_combo");
            IconKamehameha = Icon("move_kamehameha");
            IconBeamCannon = Icon("move_beamcannon");
            IconAfterimage = Icon("move_afterimage");
            IconKiVolley = Icon("move_kivolley");
            IconDemonWave = Icon("move_demonwave");
            IconMasenko = Icon("move_masenko");
            IconRush = Icon("move_rush");
            IconBuffBeast = Icon("buff_beast");
            IconBuffUltimate = Icon("buff_ultimate");
        }

        /// <summary>
        /// Loads a game asset by its addressable key. An unknown key, or a failed load, gives null
        /// (a real null, so callers can chain fallbacks with ??).
        /// </summary>
        public static T Load<T>(string key) where T : UnityEngine.Object
        {
            if (string.IsNullOrEmpty(key)) return null;
            try
            {
                T asset = Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
                return asset ? asset : null;
            }
            catch (Exception e)
            {
                GohanPlugin.Log?.LogWarning($"[DBZ] Asset '{key}' could not be loaded: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// A new copy of the keyed material, tinted. The tint's colour channels are multiplied by
        /// intensity (HDR glow), its alpha is kept. Never null: a missing material falls back to a
        /// plain one on the game's standard shader.
        /// </summary>
        public static Material TintedMaterial(string key, Color tint, float intensity = 1f)
        {
            Material source = Load<Material>(key);
            Material m;
            if (source) m = new Material(source);
            else
            {
                Shader hg = Load<Shader>("RoR2/Base/Shaders/HGStandard.shader");
                m = hg ? new Material(hg) : new Material(Shader.Find("Standard"));
            }
            m.name = (source ? source.name : "DBZPlain") + "Tinted";
            Color c = new Color(tint.r * intensity, tint.g * intensity, tint.b * intensity, tint.a);
            // The game's effect shaders tint through _TintColor; the others use the main colour.
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c);
            else m.color = c;
            return m;
        }

        /// <summary>
        /// A sprite from "name.png" in the plug-in's folder, or null with the missing file logged.
        /// </summary>
        public static Sprite LoadIcon(string name)
        {
            Sprite s = LoadIconQuiet(name);
            if (!s) GohanPlugin.Log?.LogInfo($"[DBZ] Icon '{name}.png' not found; using the shared icon.");
            return s;
        }

        /// <summary>
        /// As LoadIcon, but silent: used for the optional per-move icons.
        /// </summary>
        public static Sprite LoadIconQuiet(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path;
            try { path = Path.Combine(Dir, name + ".png"); }
            catch (Exception) { return null; }
            if (!File.Exists(path)) return null;
            // The size passed here is replaced by the image's own on load.
            var tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path))) return null;
            tex.name = name;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        private static Sprite Icon(string name) => LoadIconQuiet(name) ?? Placeholder(name);

        /// <summary>
        /// A blank 8x8 sprite made in code, standing in for art that didn't ship.
        /// </summary>
        private static Sprite Placeholder(string name)
        {
            var tex = new Texture2D(8, 8);
            tex.name = "DBZPlaceholder_" + name;
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
            sprite.name = tex.name;
            return sprite;
        }
    }
}
