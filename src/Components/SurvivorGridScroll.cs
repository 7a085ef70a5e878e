/*
 * Waits for the character select bar after each scene change, then moves its icon grid into a new
 * transparent window that keeps the grid's measured height, adds a scrollbar beside it, and
 * attaches this component to the window. Each LateUpdate rebuilds the list of laid-out icons,
 * derives the row count and maxOffset, shifts the grid up by offset rows, zeroes the scale of
 * icons outside the visible rows and syncs the scrollbar. Wheel input, scrollbar drags and
 * selection changes only change offset, and LateUpdate applies it. The settingBar flag keeps
 * LateUpdate's own writes to the scrollbar from coming back through OnBar.
 */
using System.Collections;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace GohanMod.Components
{
    // Wraps the character select bar's icon grid (RoR2
    // CharacterSelectBarController.iconContainerGrid) in a panel with a
    // 12px scrollbar, showing as many rows as fit in the grid's original height.
    //
    // Scrolling is row by row: this script moves the grid content up and hides
    // the icons of rows outside the visible window by scaling them to zero.
    public class SurvivorGridScroll : MonoBehaviour, IScrollHandler
    {
        /// <summary>
        /// Scrollbar width in pixels; the bar sits 4px outside the window's right edge.
        /// </summary>
        private const float BarWidth = 12f;

        private GridLayoutGroup grid;
        private RectTransform content;
        private CharacterSelectBarController bar;
        private Scrollbar scrollbar;
        private int offset;        // first visible row
        /// <summary>
        /// Recomputed every LateUpdate as rows minus visibleRows, never below 0; zero means every
        /// row fits and scrolling is off.
        /// </summary>
        private int maxOffset;
        /// <summary>
        /// Defaults only; Wrap replaces both from the measured grid geometry.
        /// </summary>
        private int visibleRows = 3;
        private int columns = 8;
        /// <summary>
        /// True while LateUpdate writes the scrollbar, so OnBar ignores the onValueChanged
        /// callbacks that those writes raise.
        /// </summary>
        private bool settingBar;
        /// <summary>
        /// Focus only moves offset when the selection changes, so wheel scrolling away from a
        /// selected icon is not snapped back every frame.
        /// </summary>
        private GameObject lastFocus;
        /// <summary>
        /// Original scale per icon, restored when its row comes back into view.
        /// </summary>
        private readonly Dictionary<Transform, Vector3> baseScale = new Dictionary<Transform, Vector3>();
        /// <summary>
        /// Last visibility applied per icon; scale is written only when it flips.
        /// </summary>
        private readonly Dictionary<Transform, bool> shown = new Dictionary<Transform, bool>();
        private readonly List<Transform> items = new List<Transform>();

        /// <summary>
        /// Distance between row tops, e.g. cell 70 plus spacing 4 gives 74, so offset 2 moves the
        /// grid up 148.
        /// </summary>
        private float RowStep => grid.cellSize.y + grid.spacing.y;

        public static void Init()
        {
            SceneManager.activeSceneChanged += (_, __) =>
            {
                // With no plugin instance there is no coroutine host and that scene gets no scroll
                // view.
                if (GohanPlugin.Instance)
                    GohanPlugin.Instance.StartCoroutine(FindBars());
            };
        }

        // The character select bar may appear some time after the scene loads
        private static IEnumerator FindBars()
        {
            // Polls up to 40 times every 0.25 real seconds, about ten seconds, and stops at the
            // first poll that finds any bars.
            for (int i = 0; i < 40; i++)
            {
                yield return new WaitForSecondsRealtime(0.25f);
                var bars = Object.FindObjectsOfType<CharacterSelectBarController>();
                if (bars.Length > 0)
                {
                    foreach (var found in bars)
                        Wrap(found);
                    yield break;
                }
            }
        }

        private static void Wrap(CharacterSelectBarController bar)
        {
            var grid = bar ? bar.iconContainerGrid : null;
            // An existing SurvivorGridScroll above the grid means it is already wrapped, so
            // repeated scene events never nest windows.
            if (!grid || grid.GetComponentInParent<SurvivorGridScroll>())
                return;

            var content = (RectTransform)grid.transform;
            var host = (RectTransform)content.parent;
            // Forces pending layout so the rect read below is current; its height becomes the
            // fixed view height.
            Canvas.ForceUpdateCanvases();
            LogLayout(grid);
            float viewHeight = content.rect.height;
            float viewWidth = content.rect.width;

            // The scroll view takes the grid's place in the bar, inheriting its
            // layout role (anchors, pivot, size, and any layout element)
            var window = new GameObject("DBZSurvivorScroll",
                typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            window.SetParent(host, false);
            // The grid is still in host here, so taking its index puts the window in the grid's
            // slot and pushes the grid after it.
            window.SetSiblingIndex(content.GetSiblingIndex());
            window.anchorMin = content.anchorMin;
            window.anchorMax = content.anchorMax;
            window.pivot = content.pivot;
            window.anchoredPosition = content.anchoredPosition;
            window.sizeDelta = content.sizeDelta;
            window.localScale = content.localScale;
            window.GetComponent<Image>().color = new Color(0, 0, 0, 0); // transparent

            // Parent layout groups size and place children through their
            // LayoutElement, ignoring anchors: move the layout role to the
            // window and pin the grid inside it.
            LayoutElement sizing = content.GetComponent<LayoutElement>();
            // A LayoutElement is needed when host lays out its children or the grid carried one.
            if (host.GetComponent<LayoutGroup>() || sizing)
            {
                var windowSizing = window.gameObject.AddComponent<LayoutElement>();
                if (sizing)
                {
                    windowSizing.ignoreLayout = sizing.ignoreLayout;
                    windowSizing.minWidth = sizing.minWidth;
                    windowSizing.preferredWidth = sizing.preferredWidth;
                    windowSizing.flexibleWidth = sizing.flexibleWidth;
                    windowSizing.layoutPriority = sizing.layoutPriority;
                }
                // Width never drops below the measured grid width, even if the copied values are
                // smaller; height is fixed to the view.
                windowSizing.minWidth = Mathf.Max(windowSizing.minWidth, viewWidth);
                windowSizing.preferredWidth = Mathf.Max(windowSizing.preferredWidth, viewWidth);
                windowSizing.minHeight = viewHeight;
                windowSizing.preferredHeight = viewHeight;
                windowSizing.flexibleHeight = 0; // never fold under layout pressure
            }
            content.SetParent(window, false);
            // Grid stretches across the window width, pinned to its top; its anchoredPosition.y
            // then serves as the scroll position LateUpdate sets.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(0f, viewHeight);

            // Scrollbar to the right of the window
            var barObj = new GameObject("Scrollbar",
                typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            var barRect = barObj.GetComponent<RectTransform>();
            barRect.SetParent(window, false);
            // Anchored to the window's right edge with a left pivot, so the bar starts 4px outside
            // the window and spans its height less 4px at each end.
            barRect.anchorMin = new Vector2(1f, 0f);
            barRect.anchorMax = new Vector2(1f, 1f);
            barRect.pivot = new Vector2(0f, 0.5f);
            barRect.anchoredPosition = new Vector2(4f, 0f);
            barRect.sizeDelta = new Vector2(BarWidth, -8f);
            barObj.GetComponent<Image>().color = new Color(0, 0, 0, 0.45f);

            var slide = new GameObject("Sliding Area", typeof(RectTransform)).GetComponent<RectTransform>();
            slide.SetParent(barRect, false);
            slide.anchorMin = Vector2.zero;
            slide.anchorMax = Vector2.one;
            slide.offsetMin = new Vector2(2f, 2f);
            slide.offsetMax = new Vector2(-2f, -2f);

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            handle.SetParent(slide, false);
            // Zero offsets fill the sliding area; Scrollbar then sets the handle anchors from
            // value and size.
            handle.offsetMin = Vector2.zero;
            handle.offsetMax = Vector2.zero;
            var handleImage = handle.GetComponent<Image>();
            handleImage.color = new Color(1f, 0.85f, 0.35f, 0.85f);

            var scrollbar = barObj.GetComponent<Scrollbar>();
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;
            // Value 0 is the top, matching offset 0.
            scrollbar.direction = Scrollbar.Direction.TopToBottom;
            var nav = scrollbar.navigation; // arrow keys must not drag the bar
            nav.mode = Navigation.Mode.None;
            scrollbar.navigation = nav;

            var scroll = window.gameObject.AddComponent<SurvivorGridScroll>();
            scroll.grid = grid;
            scroll.content = content;
            scroll.bar = bar;
            scroll.scrollbar = scrollbar;
            // Rows that fit, counting one extra spacing since the last row needs no gap after it,
            // plus 1px slack: height 230, spacing 4, cell 70, no padding gives 235/74 = 3.17, so
            // 3.
            scroll.visibleRows = Mathf.Max(1, Mathf.FloorToInt(
                (viewHeight - grid.padding.vertical + grid.spacing.y + 1f) / (grid.cellSize.y + grid.spacing.y)));
            // Fixed column grids give columns directly; otherwise the same formula runs on the
            // width.
            scroll.columns = grid.constraint == GridLayoutGroup.Constraint.FixedColumnCount
                ? grid.constraintCount
                : Mathf.Max(1, Mathf.FloorToInt(
                    (viewWidth - grid.padding.horizontal + grid.spacing.x + 1f) / (grid.cellSize.x + grid.spacing.x)));
            // The listener is added only after every field of the new component is set.
            scrollbar.onValueChanged.AddListener(scroll.OnBar);
            GohanPlugin.Log.LogInfo($"[DBZ] Character select grid scrolls: {scroll.visibleRows} rows visible, {scroll.columns} columns.");
        }

        // Logs the transform hierarchy above the grid with rects and sizing so the
        // geometry can be checked from the log
        private static void LogLayout(GridLayoutGroup grid)
        {
            var sb = new System.Text.StringBuilder("[DBZ] Character select layout:");
            Transform t = grid.transform;
            // Walks the grid and up to three ancestors, stopping early at the root.
            for (int i = 0; i < 4 && t; i++, t = t.parent)
            {
                var rt = t as RectTransform;
                var layoutGroup = t.GetComponent<LayoutGroup>();
                sb.Append($"\n  {t.name}: rect={(rt ? rt.rect.ToString() : "-")} anchors={(rt ? rt.anchorMin + "-" + rt.anchorMax : "-")} layoutGroup={(layoutGroup ? layoutGroup.GetType().Name : "none")} children={t.childCount}");
            }
            sb.Append($"\n  grid: cell={grid.cellSize} spacing={grid.spacing} padding={grid.padding} constraint={grid.constraint}/{grid.constraintCount} icons={grid.transform.childCount}");
            GohanPlugin.Log.LogInfo(sb.ToString());
        }

        public void OnScroll(PointerEventData eventData)
        {
            // Each wheel event moves exactly one row whatever its size; deltas within 0.01 of zero
            // are ignored, and positive y moves toward the first row.
            if (eventData.scrollDelta.y > 0.01f)
                SetOffset(offset - 1);
            else if (eventData.scrollDelta.y < -0.01f)
                SetOffset(offset + 1);
        }

        private void OnBar(float value)
        {
            if (settingBar || maxOffset <= 0)
                return;
            // Maps 0 to 1 onto the nearest row, e.g. 0.6 with maxOffset 3 gives 1.8, so row 2.
            SetOffset(Mathf.RoundToInt(value * maxOffset));
        }

        private void SetOffset(int value)
        {
            // Clamps against maxOffset from the last LateUpdate.
            offset = Mathf.Clamp(value, 0, maxOffset);
        }

        private void LateUpdate()
        {
            if (!grid || !content)
                return;

            // Active icons in grid order (skip ignoreLayout extras)
            items.Clear();
            foreach (Transform child in content)
            {
                // Inactive and ignoreLayout children are skipped, so an item's index matches its
                // grid cell.
                if (!child.gameObject.activeSelf)
                    continue;
                var element = child.GetComponent<LayoutElement>();
                if (!element || !element.ignoreLayout)
                    items.Add(child);
            }
            // Ceiling division: 19 icons in 8 columns make 3 rows, and with 2 visible rows
            // maxOffset is 1.
            int rows = (items.Count + columns - 1) / columns;
            maxOffset = Mathf.Max(0, rows - visibleRows);

            // Any player's selection inside the grid keeps its row in view
            GameObject current = null;
            // The first event system whose selection lies inside the grid wins.
            foreach (MPEventSystem eventSystem in MPEventSystem.readOnlyInstancesList)
            {
                GameObject selected = eventSystem ? eventSystem.currentSelectedGameObject : null;
                if (selected && selected.transform.IsChildOf(content))
                {
                    current = selected;
                    break;
                }
            }
            // Before any focus has been handled, the picked icon's row is brought into view once.
            if (!current && !lastFocus && bar && bar.pickedIcon) // nothing selected yet: start at the picked icon
                current = bar.pickedIcon.gameObject;
            if (current && current != lastFocus)
            {
                lastFocus = current;
                Transform icon = current.transform;
                // The selection may be nested inside an icon, so climb to the grid's direct child
                // before looking it up.
                while (icon.parent && icon.parent != content)
                    icon = icon.parent;
                int index = items.IndexOf(icon);
                int row = index < 0 ? -1 : index / columns;
                if (row >= 0)
                {
                    // Scrolls as little as possible: a row above the window becomes the first
                    // visible row, a row below it the last, e.g. 3 visible rows, offset 0, row 4
                    // gives offset 2.
                    if (row < offset)
                        offset = row;
                    else if (row >= offset + visibleRows)
                        offset = row - visibleRows + 1;
                }
            }
            // Clamped again because the item count, and with it maxOffset, may have shrunk since
            // the offset was set.
            offset = Mathf.Clamp(offset, 0, maxOffset);
            // With a top pivot, positive y lifts the grid and reveals lower rows.
            content.anchoredPosition = new Vector2(0f, offset * RowStep);

            for (int i = 0; i < items.Count; i++)
            {
                Transform item = items[i];
                int row = i / columns;
                // Icons stay active; deactivating them would drop them from items and from the
                // grid's cell layout.
                bool show = row >= offset && row < offset + visibleRows;
                if (!baseScale.ContainsKey(item))
                    baseScale[item] = item.localScale; // capture before anything scales it
                // Written on first sight of an icon or when its visibility flips.
                if (!shown.TryGetValue(item, out bool was) || was != show)
                {
                    shown[item] = show;
                    item.localScale = show ? baseScale[item] : Vector3.zero;
                }
            }

            if (scrollbar)
            {
                bool needed = maxOffset > 0;
                // The bar is hidden whenever every row fits.
                if (scrollbar.gameObject.activeSelf != needed)
                    scrollbar.gameObject.SetActive(needed);
                if (needed)
                {
                    settingBar = true;
                    // maxOffset + 1 steps snap the handle to whole rows; size is the visible
                    // share, e.g. 3 of 5 rows is 0.6, and maxOffset is above zero here, so the
                    // division is defined.
                    scrollbar.numberOfSteps = maxOffset + 1;
                    scrollbar.size = Mathf.Clamp01((float)visibleRows / Mathf.Max(1, rows));
                    scrollbar.value = (float)offset / maxOffset;
                    settingBar = false;
                }
            }
        }
    }
}
