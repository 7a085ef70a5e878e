/*
 * Draws a custom panel and a centred popup line under the game HUD for whatever body that HUD
 * targets, and hides both when the body has no fighter definition. Build runs lazily the first
 * time the panel should show. After that, Update re-reads the body each frame to resize the Ki and
 * XP bars and to rewrite the form, Ki, ultimate and description texts. Popups go into one static
 * queue that every instance shares. Update pulls entries from it one at a time, skipping any
 * addressed to a different body.
 */
using System.Collections.Generic;
using GohanMod.Modules;
using GohanMod.States;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GohanMod.Components
{
    // A screen HUD of our own: Ki bar (with net regen), form name, mastery level, ultimate and popups.
    // Lives in its own GameObject so we never fight the game's HUD layout.
    public class KiHudBar : MonoBehaviour
    {
        private HUD hud;
        private GameObject root;
        private RectTransform kiFill;
        private RectTransform xpFill;
        private Image kiFillImage;
        private Image kiGlow;
        private TextMeshProUGUI kiText;
        private TextMeshProUGUI formText;
        private TextMeshProUGUI ultText;
        private TextMeshProUGUI popupText;
        private TextMeshProUGUI ultDescText;
        private const float UltDescSeconds = 8;
        private UltimateDef shownUlt;
        private float ultDescTimer;
        private bool built;
        private const float Width = 380f;
        private const float BarHeight = 16f;

        private GameObject popupRoot;
        private float displayedKi;
        private float popupTimer;

        /// <summary>
        /// Static, so it is shared by every HUD instance and outlives any single one; queued
        /// entries stay until some HUD takes them.
        /// </summary>
        private static readonly List<PopupEntry> popupQueue = new List<PopupEntry>();

        private struct PopupEntry
        {
            public string text;
            public Color color;
            /// <summary>
            /// Null means any HUD may show the entry; otherwise only the HUD whose target body is
            /// this object takes it.
            /// </summary>
            public GameObject owner;
        }

        public static void Popup(string text, Color color)
        {
            Popup(null, text, color);
        }

        private static void Popup(GameObject owner, string text, Color color)
        {
            // At most 8 entries wait at once; later popups are dropped rather than replacing older
            // ones.
            if (popupQueue.Count < 8)
                popupQueue.Add(new PopupEntry { text = text, color = color, owner = owner });
        }

        public static void PopupIfLocal(CharacterBody body, string text, Color color)
        {
            // Tags the entry with the body's object, so a HUD targeting another body leaves it
            // queued.
            if (body && body.hasEffectiveAuthority && body.isPlayerControlled)
                Popup(body.gameObject, text, color);
        }

        private void Awake()
        {
            hud = GetComponent<HUD>();
        }

        private void OnDestroy()
        {
            // Both roots are parented under the HUD's main container rather than this object, so
            // they must be destroyed explicitly or they would stay on screen.
            if (root) Destroy(root);
            if (popupRoot) Destroy(popupRoot);
        }

        private void Build()
        {
            // Set before the checks so a missing HUD or container is not retried every frame; root
            // then stays null and Update returns early.
            built = true;
            if (!hud || !hud.mainContainer) return;

            TMP_FontAsset font = null;
            // Borrows the font of any existing HUD text, including inactive ones; if none is
            // found, the text component keeps its default font.
            var sample = hud.GetComponentInChildren<TextMeshProUGUI>(true);
            if (sample) font = sample.font;

            root = new GameObject("GohanHud", typeof(RectTransform));
            var rt = (RectTransform)root.transform;
            rt.SetParent(hud.mainContainer.transform, false);
            // Anchored and pivoted at the bottom-left, sitting 150 right and 175 up from the
            // container corner. Children measure from the panel bottom: ultimate at 6, Ki bar at
            // 32, XP line at 52, form at 58, description at 86.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0f);
            rt.pivot = new Vector2(0f, 0f);
            rt.sizeDelta = new Vector2(Width, 90f);
            rt.anchoredPosition = new Vector2(150f, 175f);

            formText = MakeText("Form", rt, font, 17f, new Vector2(0f, 58f), new Vector2(Width, 24f), TextAlignmentOptions.Left);
            MakeImage("XpBg", rt, new Color(0f, 0f, 0f, 0.6f), new Vector2(0f, 52f), new Vector2(Width, 5f));
            xpFill = MakeImage("XpFill", rt, new Color(1f, 1f, 1f, 0.85f), new Vector2(0f, 52f), new Vector2(0f, 5f)).rectTransform;
            MakeImage("KiFrame", rt, new Color(0f, 0f, 0f, 0.7f), new Vector2(-2f, 30f), new Vector2(384f, 20f));
            MakeImage("KiBg", rt, new Color(0.08f, 0.08f, 0.12f, 0.95f), new Vector2(0f, 32f), new Vector2(Width, BarHeight));
            // Created after the background and before the fill, so it draws between them and shows
            // 3 units past each edge of the bar.
            kiGlow = MakeImage("KiGlow", rt, new Color(1f, 1f, 1f, 0.15f), new Vector2(-3f, 29f), new Vector2(386f, 22f));
            // Starts at zero width; Update sets the width from the displayed Ki.
            kiFillImage = MakeImage("KiFill", rt, Color.white, new Vector2(0f, 32f), new Vector2(0f, BarHeight));
            kiFill = kiFillImage.rectTransform;
            kiText = MakeText("KiText", rt, font, 13f, new Vector2(0f, 31f), new Vector2(Width, 18f), TextAlignmentOptions.Center);
            ultText = MakeText("Ult", rt, font, 14f, new Vector2(0f, 6f), new Vector2(Width, 22f), TextAlignmentOptions.Left);
            // Bottom-aligned and 60 tall at y 86, so wrapped lines grow upward past the panel's
            // 90-unit height.
            ultDescText = MakeText("UltDesc", rt, font, 12f, new Vector2(0f, 86f), new Vector2(Width, 60f), TextAlignmentOptions.BottomLeft);
            ultDescText.enableWordWrapping = true;

            // A separate root centred 180 above the container's middle, so its visibility is
            // toggled apart from the panel.
            var popup = new GameObject("GohanPopup", typeof(RectTransform));
            var prt = (RectTransform)popup.transform;
            prt.SetParent(hud.mainContainer.transform, false);
            prt.anchorMin = prt.anchorMax = new Vector2(0.5f, 0.5f);
            prt.pivot = new Vector2(0.5f, 0.5f);
            prt.sizeDelta = new Vector2(900f, 50f);
            prt.anchoredPosition = new Vector2(0f, 180f);
            popupRoot = popup;
            popupText = MakeText("Popup", prt, font, 28f, Vector2.zero, new Vector2(900f, 50f), TextAlignmentOptions.Center);
        }

        private static Image MakeImage(string name, RectTransform parent, Color color, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.color = color;
            // Decorative only, so it never blocks pointer input to the UI beneath it.
            img.raycastTarget = false;
            return img;
        }

        private static TextMeshProUGUI MakeText(string name, RectTransform parent, TMP_FontAsset font, float size, Vector2 pos, Vector2 box, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.pivot = Vector2.zero;
            rt.anchoredPosition = pos;
            rt.sizeDelta = box;
            var text = go.AddComponent<HGTextMeshProUGUI>();
            if (font) text.font = font;
            text.fontSize = size;
            text.alignment = align;
            text.enableWordWrapping = false;
            text.raycastTarget = false;
            text.text = "";
            return text;
        }

        private void Update()
        {
            CharacterBody body = null;
            // Any exception while reading the target component leaves body null instead of
            // breaking the frame.
            try
            {
                if (hud && hud.targetBodyObject) body = hud.targetBodyObject.GetComponent<CharacterBody>();
            }
            catch
            {
                body = null;
            }

            FighterDef fighter = Fighters.Get(body);
            // An unbound config entry (null) counts as enabled.
            bool show = (GohanConfig.ShowKiBar == null || GohanConfig.ShowKiBar.Value) && fighter != null;
            if (show && !built) Build();
            if (root && root.activeSelf != show) root.SetActive(show);
            if (popupRoot && popupRoot.activeSelf != show) popupRoot.SetActive(show);
            // Stops here when hidden or when Build could not create the panel.
            if (!show || !root || !kiFill) return;

            int form = GohanBuffs.GetForm(body);
            FormSettings settings = fighter.Form(form);
            // The base form (0) uses a fixed light blue; higher forms take their aura colour.
            Color color = form == 0 ? new Color(0.45f, 0.8f, 1f) : settings.auraColor;
            string hex = ColorUtility.ToHtmlStringRGB(color);

            float ki = GohanBuffs.GetKi(body);
            float max = GohanKi.GetMax(body);
            // Eases the bar toward the real Ki at 1.6 × max per second, so a full bar empties in
            // about 0.63 s; with max 100 and a 0.016 s frame, it moves 2.56 per frame.
            displayedKi = Mathf.MoveTowards(displayedKi, ki, Time.unscaledDeltaTime * max * 1.6f);
            // Max(1, max) keeps a zero maximum from dividing by zero.
            kiFill.sizeDelta = new Vector2(Width * Mathf.Clamp01(displayedKi / Mathf.Max(1f, max)), BarHeight);
            // Brightness swings between 0.7 and 1.0, quicker in transformed forms (7 rad/s against
            // 2).
            float pulse = 0.85f + Mathf.Sin(Time.unscaledTime * (form == 0 ? 2f : 7f)) * 0.15f;
            kiFillImage.color = new Color(color.r * pulse, color.g * pulse, color.b * pulse, 1f);
            kiGlow.color = new Color(color.r, color.g, color.b, form == 0 ? 0.1f : 0.25f * pulse);

            // Net rate is regen minus form drain. While in the Flight state it also loses a
            // percentage of max, for example 5% of 200 = 10/s. The boost percentage is used
            // instead when sprinting.
            float net = GohanKi.Regen(body) - GohanKi.FormDrain(body, form);
            var controller = body.GetComponent<GohanController>();
            if (controller && controller.bodyMachine && controller.bodyMachine.state is Flight)
                net -= max * (body.isSprinting ? GohanConfig.FlightBoostDrainPercent.Value : GohanConfig.FlightDrainPercent.Value) / 100f;
            string netColor = net >= 0f ? "9FE6FF" : "FF8A80";
            // Current and max Ki are floored; net shows one decimal, with an explicit plus when it
            // is not negative.
            kiText.text = string.Format("KI {0} / {1}   <color=#{2}>{3}{4:0.0}/s</color>", Mathf.FloorToInt(ki), Mathf.FloorToInt(max), netColor, net >= 0f ? "+" : "", net);

            // The displayed mastery level is never below 1.
            int mastery = Mathf.Max(1, GohanKi.MasteryLevel(body, form));
            int zenkai = body.GetBuffCount(GohanBuffs.Zenkai);
            string zenkaiText = zenkai > 0 ? string.Format("   <color=#FF9A55>ZENKAI x{0}</color>", zenkai) : "";
            string nextText = "";
            // Below the top form, the next form is shown with the transform key once it is
            // unlocked. Otherwise it shows the levels still needed: for example, an unlock at 10
            // with total mastery 7 reads "in 3 lv".
            if (form < fighter.MaxForm)
            {
                int next = form + 1;
                if (GohanKi.IsUnlocked(body, next))
                    nextText = string.Format("   <size=13><color=#FFFFFF>[{0}] {1}</color></size>", GohanConfig.TransformKey.Value.MainKey, fighter.forms[next].displayName);
                else
                    nextText = string.Format("   <size=13><color=#999999>{0} in {1} lv</color></size>", fighter.forms[next].displayName, fighter.forms[next].unlockMastery.Value - GohanKi.TotalMastery(body));
            }
            formText.text = string.Format("<color=#{0}>{1}</color>  <size=14>Mastery Lv {2}</size>{3}{4}", hex, settings.displayName.ToUpperInvariant(), mastery, zenkaiText, nextText);

            // Progress is stored as buff stacks read as a percent; 45 stacks fill 45% of the
            // 380-wide line, which is 171 units.
            float progress = body.GetBuffCount(GohanBuffs.XpProgress) / 100f;
            xpFill.sizeDelta = new Vector2(Width * Mathf.Clamp01(progress), 5f);
            xpFill.GetComponent<Image>().color = new Color(color.r, color.g, color.b, 0.9f);

            UltimateDef ult = settings.ultimate;
            if (ult == null)
            {
                ultText.text = "<color=#777777>Transform to unlock an Ultimate</color>";
            }
            else
            {
                // Greyed out when the cost can't be afforded; the shown cost is rounded up.
                string ultColor = KiCost.CanAfford(body, ult.cost) ? hex : "777777";
                ultText.text = string.Format("<color=#{0}>[{1}] {2}</color>  <size=12><color=#AAAAAA>{3} Ki</color></size>", ultColor, GohanConfig.UltimateKey.Value.MainKey, ult.name, Mathf.CeilToInt(KiCost.For(body, ult.cost)));
            }

            // The description is rebuilt only when the ultimate changes. A localisation token is
            // preferred over the plain text, and an empty result hides the line at once.
            if (ult != shownUlt)
            {
                shownUlt = ult;
                string desc = ult == null ? null : !string.IsNullOrEmpty(ult.descriptionToken) ? Language.GetString(ult.descriptionToken) : ult.description;
                ultDescText.text = string.IsNullOrEmpty(desc) ? "" : "<color=#" + hex + ">" + ult.name + "</color>: <color=#D8DDE8>" + desc + "</color>";
                ultDescTimer = string.IsNullOrEmpty(desc) ? 0f : UltDescSeconds;
            }
            // Alpha is the remaining seconds clamped to 0–1, so the text stays full for 7 of its 8
            // seconds and then fades over the last one. The timer may run below zero harmlessly.
            ultDescTimer -= Time.unscaledDeltaTime;
            ultDescText.alpha = Mathf.Clamp01(ultDescTimer / 1f);

            popupTimer -= Time.unscaledDeltaTime;
            // Each popup holds for 2.2 s. When it expires, the earliest entry that is unowned or
            // owned by this HUD's target is taken, and entries for other bodies stay queued.
            if (popupTimer <= 0f)
            {
                GameObject mine = hud ? hud.targetBodyObject : null;
                int index = popupQueue.FindIndex(e => e.owner == null || e.owner == mine);
                if (index >= 0)
                {
                    PopupEntry entry = popupQueue[index];
                    popupQueue.RemoveAt(index);
                    popupText.text = "<color=#" + ColorUtility.ToHtmlStringRGB(entry.color) + ">" + entry.text + "</color>";
                    popupTimer = 2.2f;
                }
                else
                {
                    // Nothing eligible is waiting, so the line is cleared and checked again next
                    // frame.
                    popupText.text = "";
                }
            }
            // Fades out over the final 0.4 s of the hold.
            popupText.alpha = Mathf.Clamp01(popupTimer / 0.4f);
        }
    }
}
