/*
 * Adds two menu entries built by cloning the game's own MenuButton objects: a main-menu entry that
 * turns on the arena flow and starts hosting, and a lobby row with Arena, Race and adjust buttons.
 * The main-menu click sets ModeState before calling ButtonEventHostGame. AddLobbySelector later
 * requires ModeState.Active, so the lobby row only appears when the game was entered through that
 * entry. Clicking Arena or Race writes ModeState.Mode and recolours the row. The row is first
 * aligned once, then realigned every frame by an AlignLater component until the lobby layout
 * settles.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ArenaMode
{
    /// <summary>
    /// 注入两个官方外观的按钮 —— 主菜单「竞技模式」入口，大厅「Arena / Race」模式选择。
    /// 整套界面由官方 <see cref="MenuButton"/> 克隆得到，字体与边廓完全是原版样式。
    /// </summary>
    internal static class UiInject
    {
        /// <summary>
        /// Sibling name used both to create the main button and to detect that it already exists,
        /// so repeated page setups do not add duplicates.
        /// </summary>
        private const string MainButtonName = "Menu Button - Arena Mode";
        /// <summary>
        /// Holder name that AddLobbySelector checks to avoid injecting twice and that ChooseMode
        /// uses to find the row again.
        /// </summary>
        private const string SelectorName = "Arena Mode Selector";
        private const float LiftRatio = 0.7f;

        private static readonly Vector2 MainButtonPos = new Vector2(0f, 260f);
        /// <summary>
        /// Initial anchored position of the holder. AlignToColumns overwrites it once a start
        /// button is found.
        /// </summary>
        private static readonly Vector2 SelectorPos = new Vector2(180f, 128f);

        internal static void AddMainButton(MenuPageMain page)
        {
            if (page == null) return;
            Transform buttons = page.transform.Find("LeftTransform/Buttons");
            if (buttons == null) { Logx.Warn("[竞技] 找不到主菜单按钮组"); return; }
            // Returning here keeps injection idempotent when the main page is shown more than
            // once.
            if (buttons.Find(MainButtonName) != null) return;

            RectTransform src = buttons.Find("Menu Button - singleplayer") as RectTransform;
            // If there is no singleplayer button, the first MenuButton anywhere under the group,
            // including inactive ones, becomes the template.
            if (src == null) src = FirstButton(buttons);
            if (src == null) { Logx.Warn("[竞技] 找不到可克隆的主菜单按钮"); return; }

            MenuButton clone = CloneButton(src, buttons, MainButtonName, ModeState.EntryLabel(), OnMainButton);
            if (clone == null) return;

            // 排到最前面
            RectTransform rt = clone.transform as RectTransform;
            // Index 0 makes it the first child, which is the position any layout group on the
            // parent will use.
            rt.SetSiblingIndex(0);
            rt.localPosition = MainButtonPos;
            clone.ResizeToText();
            rt.localPosition = MainButtonPos;   // ResizeToText 之后再摆一次

            // 父物体若带布局组，它会接管位置；记一下便于排查
            bool layouted = buttons.GetComponent<LayoutGroup>() != null;
            Logx.Msg("[竞技] 主菜单入口已加入（" + (layouted ? "按钮组带布局，排在第一位" : "按坐标摆在顶部") +
                     "），文字 '" + ModeState.EntryLabel() + "'");
        }

        private static void OnMainButton()
        {
            try
            {
                // These must be set before ButtonEventHostGame, because the lobby injection later
                // returns early unless Active is true.
                ModeState.Active = true;
                ModeState.Mode = FightMode.Arena;
                Logx.Msg("[竞技] 进入竞技模式开房流程");
                MenuPageMain page = MenuPageMain.instance;
                if (page != null) page.ButtonEventHostGame();
                else Logx.Warn("[竞技] 主菜单页不见了，没法开房");
            }
            catch (Exception ex) { Logx.Err("[竞技] 打开开房流程失败: " + ex); }
        }

        internal static void AddLobbySelector(MenuPageLobby page)
        {
            if (page == null || !ModeState.Active) return;
            // 已经注入过就不再重复
            Transform root = page.transform;
            if (root.Find(SelectorName) != null) { return; }

            // 「开始游戏」按钮可见才是房主
            MenuButton start = page.startButton;
            // A null start button does not stop injection. Only an existing but inactive one is
            // read as "not host".
            if (start != null && !start.gameObject.activeSelf) { Logx.Msg("[竞技] 非房主，不显示模式选择"); return; }

            // The Settings button is the template for all three mode buttons, so they share its
            // size and skin.
            RectTransform modelBtn = FindButton(root, "Menu Button - Settings");
            if (modelBtn == null) { Logx.Warn("[竞技] 找不到可克隆的大厅按钮"); return; }

            RectTransform customize = FindButton(root, "Menu Button - Customize");
            RectTransform leave = FindButton(root, "Menu Button - Leave");

            // The RectTransform is requested at creation so the holder can be anchored and sized
            // like UI.
            GameObject holderGo = new GameObject(SelectorName, new Type[] { typeof(RectTransform) });
            RectTransform holder = holderGo.transform as RectTransform;
            holder.SetParent(root, false);
            holder.anchorMin = holder.anchorMax = Vector2.zero;
            holder.pivot = new Vector2(0.5f, 0.5f);
            holder.anchoredPosition = SelectorPos;
            holder.sizeDelta = new Vector2(240, 40);

            MenuButton aBtn = CloneButton(modelBtn, holder, "Mode - Arena", ModeState.Label(FightMode.Arena),
                                          () => ChooseMode(FightMode.Arena));
            MenuButton rBtn = CloneButton(modelBtn, holder, "Mode - Race", ModeState.Label(FightMode.Race),
                                          () => ChooseMode(FightMode.Race));
            // The adjust button's result is not checked. Only the two mode buttons are required
            // for the row to be finished.
            CloneButton(modelBtn, holder, "Mode - Adjust", ModeState.AdjustLabel(), () => AdjustPanel.Open());
            if (aBtn == null || rBtn == null) return;

            // 横向顺排：摆到「开始游戏」右缘往外
            RectTransform startRt = start != null ? start.transform as RectTransform : null;
            // log is false here so the one-off alignment stays quiet. Only the final realignment
            // in AlignLater logs.
            AlignToColumns(page, holder, customize, leave, modelBtn, startRt, false);
            // 之后几帧布局还会变，逐帧重新对位
            AlignLater later = holderGo.AddComponent<AlignLater>();
            later.page = page;
            later.holder = holder;
            later.customize = customize;
            later.leave = leave;
            later.settings = modelBtn;
            later.start = startRt;
            // Colours the row for whatever ModeState.Mode already holds, so a previously chosen
            // mode shows as selected.
            RefreshSelection(holder);

            Logx.Msg("[竞技] 大厅模式选择已加入，当前位置 " +
                     holder.anchoredPosition.x.ToString("0.#") + "," + holder.anchoredPosition.y.ToString("0.#") +
                     "，宽度 " + holder.sizeDelta.x.ToString("0.#"));
        }

        /// <summary>
        /// 横向顺排：对到「开始游戏」文字那一行，从它右缘 + 18px 起依次摆放子按钮，间隔 20px。
        /// </summary>
        private static void AlignToColumns(MenuPageLobby page, RectTransform holder, RectTransform customize, RectTransform leave,
                                           RectTransform settings, RectTransform start, bool log = true)
        {
            RectTransform root = page.transform as RectTransform;
            if (root == null) return;
            // 没有「开始游戏」按钮就不对位
            if (start == null) { Logx.Warn("[竞技] 拿不到「开始游戏」的位置，模式选择沿用默认坐标"); return; }
            // The row's line is found in order: the start button's text, then the Customize
            // button's text, then the start button's box centre.
            float line = TextLineY(root, start);
            if (float.IsNaN(line)) line = TextLineY(root, customize);
            if (float.IsNaN(line)) line = LocalRect(root, start).center.y;
            // line is measured from the page's pivot and the holder is anchored at its bottom-left,
            // so the rect's lower edge (yMin) is taken off.
            holder.anchoredPosition = new Vector2(0f, line - root.rect.yMin);
            // Width 0 is used because children are positioned individually in page space, not laid
            // out by the holder's size.
            holder.sizeDelta = new Vector2(0f, 40f);

            // Fewer than two children means the clones did not both succeed, so horizontal
            // placement is skipped.
            if (holder.childCount < 2) return;

            Rect startRect = LocalRect(root, start);
            // Example: start xMax 100 and children widths 80 and 60. The first centre is
            // 100+18+40=158, pageX becomes 218, and the second centre is 218+30=248.
            float pageX = startRect.xMax + 18f;
            for (int i = 0; i < holder.childCount; i++)
            {
                RectTransform ch = holder.GetChild(i) as RectTransform;
                if (ch == null) continue;
                float w = ch.rect.width;
                PlaceAtPageX(ch, root, pageX + w * 0.5f);
                pageX += w + 20f;
            }

            if (log)
                Logx.Msg("[竞技] 对位：开始游戏 xMax=" + startRect.xMax.ToString("0.#") +
                         " 行高y=" + line.ToString("0.#") + "，按钮数 " + holder.childCount.ToString());
        }

        /// <summary>把子按钮的矩形水平中心对到指定页内 x</summary>
        private static void PlaceAtPageX(RectTransform child, RectTransform root, float pageX)
        {
            if (child == null) return;
            // The first placement is only a guess. The child's real box centre in root space
            // depends on its pivot and the holder's offset.
            child.localPosition = new Vector3(pageX, 0f, 0f);
            Rect local = LocalRect(root, child);
            // Shifting by the measured error puts the box centre exactly at pageX. Example: target
            // 158 measured at 150 moves the child 8 units right.
            child.localPosition += new Vector3(pageX - local.center.x, 0f, 0f);
        }

        /// <summary>按钮 TMPro 文字在 root 坐标系下的 Y</summary>
        private static float TextLineY(RectTransform root, RectTransform button)
        {
            if (root == null || button == null) return float.NaN;
            // The true argument includes inactive text objects. NaN tells the caller to try its
            // next fallback.
            TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
            if (text == null) return float.NaN;
            return root.InverseTransformPoint(text.transform.position).y;
        }

        /// <summary>把 rt 的四角投影到 root 坐标系，得到在 root 里的轴对齐包围盒</summary>
        private static Rect LocalRect(RectTransform root, RectTransform rt)
        {
            Vector3[] c = new Vector3[4];
            rt.GetWorldCorners(c);
            // GetWorldCorners returns bottom-left at index 0 and top-right at index 2, so these
            // two give the min and max.
            Vector3 min = root.InverseTransformPoint(c[0]);
            Vector3 max = root.InverseTransformPoint(c[2]);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static void ChooseMode(FightMode mode)
        {
            ModeState.Mode = mode;
            MenuPageLobby page = MenuPageLobby.instance;
            // The holder is looked up again by name because the lambda does not capture it. With
            // no lobby instance, only the mode changes.
            Transform holder = page != null ? page.transform.Find(SelectorName) : null;
            if (holder != null) RefreshSelection(holder as RectTransform);
            Logx.Msg("[竞技] 模式切换为 " + mode.ToString());
        }

        private static void RefreshSelection(RectTransform holder)
        {
            for (int i = 0; i < holder.childCount; i++)
            {
                Transform child = holder.GetChild(i);
                MenuButton btn = child.GetComponent<MenuButton>();
                if (btn == null) continue;
                // The enum's name forms the clone names "Mode - Arena" and "Mode - Race". The
                // adjust button never matches, so it stays gray.
                bool sel = child.name == "Mode - " + ModeState.Mode;
                btn.colorNormal = sel ? new Color(1f, 0.85f, 0.05f) : Color.gray;   // 选中金色 / 可点置灰
                btn.colorHover = Color.white;
                btn.colorClick = new Color(1f, 0.55f, 0f);
            }
        }

        /// <summary>克隆官方 MenuButton（保留皮肤/动画/字体），改文字与回调</summary>
        private static MenuButton CloneButton(RectTransform src, Transform parent, string name, string label, Action onClick)
        {
            if (src == null || parent == null) return null;
            // worldPositionStays is false, so the copy keeps the template's local layout under the
            // new parent.
            GameObject go = UnityEngine.Object.Instantiate(src.gameObject, parent, false);
            go.name = name;
            // The template may be inactive, for example the Settings button found through the
            // inactive search.
            go.SetActive(true);
            MenuButtonPopUp pop = go.GetComponent<MenuButtonPopUp>();
            // DestroyImmediate removes it right away, before any later code this frame can run it.
            if (pop != null) UnityEngine.Object.DestroyImmediate(pop);  // 防它反排我们的按钮
            Button btn = go.GetComponent<Button>();
            if (btn != null)
            {
                // A fresh event drops every listener copied from the template, including
                // persistent ones, so the clone runs only onClick.
                btn.onClick = new Button.ButtonClickedEvent();
                btn.onClick.AddListener(() => onClick());
            }
            SetLabel(go, label);                              // 去掉本地化组件后写入文字
            MenuButton mb = go.GetComponent<MenuButton>();
            // A clone without a MenuButton returns null, which callers treat as a failed clone.
            if (mb != null) { mb.buttonTextString = label; mb.ResizeToText(); }
            return mb;
        }

        private static void SetLabel(GameObject go, string text)
        {
            // The local position is saved so that changing text and components cannot leave the
            // button moved.
            Vector2 p = go.transform.localPosition;
            TMP_Text[] texts = go.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                MonoBehaviour[] mbs = texts[i].GetComponents<MonoBehaviour>();
                for (int j = 0; j < mbs.Length; j++)
                {
                    MonoBehaviour m = mbs[j];
                    if (m == null) continue;
                    string tn = m.GetType().Name;
                    // Matching by type name removes these components without referencing their
                    // type. Otherwise they could rewrite the text with a localized string.
                    if (tn == "LocalizeChangedUI" || tn == "LocalizationChangedEvent") UnityEngine.Object.DestroyImmediate(m);
                }
                texts[i].text = text;
            }
            go.transform.localPosition = p;
        }

        private static RectTransform FirstButton(Transform parent)
        {
            MenuButton b = parent.GetComponentInChildren<MenuButton>(true);
            return b != null ? b.transform as RectTransform : null;
        }

        private static RectTransform FindButton(Transform root, string name)
        {
            // Find only matches a direct child path. The fallback searches every descendant
            // MenuButton, inactive ones too, by exact object name.
            RectTransform t = root.Find(name) as RectTransform;
            if (t != null) return t;
            MenuButton[] bs = root.GetComponentsInChildren<MenuButton>(true);
            for (int i = 0; i < bs.Length; i++)
                if (bs[i] != null && bs[i].gameObject.name == name) return bs[i].transform as RectTransform;
            return null;
        }

        /// <summary>
        /// 大厅建好之后布局还会把列挤动，按钮尺寸也是稍后才定下的——
        /// 逐帧重对一遍直到过程结束。
        /// </summary>
        private sealed class AlignLater : MonoBehaviour
        {
            /// <summary>
            /// Alignment runs from frame 2 to frame 45. Frame 1 is skipped and only the last pass
            /// logs.
            /// </summary>
            private const int StartFrame = 2, StopFrame = 45;
            public MenuPageLobby page;
            public RectTransform holder, customize, leave, settings, start;
            private int _frames;
            void LateUpdate()
            {
                _frames++;
                if (_frames < StartFrame) return;
                // The component removes itself if the holder or page has been destroyed, which
                // stops realignment.
                if (holder == null || page == null) { UnityEngine.Object.Destroy(this); return; }
                RectTransform root = page.transform as RectTransform;
                // Forcing a rebuild first means the widths and positions that AlignToColumns reads
                // are current for this frame.
                if (root != null) LayoutRebuilder.ForceRebuildLayoutImmediate(root);   // 每次对位前刷尺寸
                UiInject.AlignToColumns(page, holder, customize, leave, settings, start, _frames >= StopFrame);
                if (_frames >= StopFrame) UnityEngine.Object.Destroy(this);
            }
        }
    }
}
