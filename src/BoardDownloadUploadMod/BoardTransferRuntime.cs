/*
 * Adds an in-game panel and hotkeys that save the active drawing board's painted grid to JSON
 * files and paint a saved file back onto a board. Saving scans the board's per-column paint lists
 * into same-color row runs, stores them both as integer text and as normalized coordinates, and
 * writes them under the BepInEx config folder. Loading builds a target grid scaled to the current
 * board. It then either writes that grid into the board in one step or starts a replay job that
 * turns each painted cell into a queued 2x2 stamp. Each frame, Update first drains that queue,
 * calling a local fill and the board's RPC fill for each stamp, and then lets the job queue more,
 * within per-frame budgets and soft and hard queue limits. All state is static, so only one replay
 * job and one queue exist at a time.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Logging;
using Object = UnityEngine.Object;
using PurrNet;
using UnityEngine;

namespace BoardDownloadUploadMod
{
    /// <summary>
    /// Unity component whose Update and OnGUI drive everything; every field and helper is static,
    /// so the instance is only the per-frame entry point and several instances would share one
    /// queue and job.
    /// </summary>
    internal class BoardTransferRuntime : MonoBehaviour
    {
        /// <summary>
        /// The single active replay, or null when idle; it is replaced by StartBaseReplay and
        /// cleared by CancelReplay, by FinishReplayJob, or when its board reference becomes null.
        /// </summary>
        private static ReplayJob _job;
        /// <summary>
        /// Number of sent stamps after which FlushNetworkQueue forces ReadPixelData on the board.
        /// The counter carries across frames, so with a flush budget of 20 the read happens on the
        /// third frame (20, 40, 60 reaches 48).
        /// </summary>
        private const int LocalSyncEveryOps = 48;
        /// <summary>
        /// Cap on characters in the save-name text field and on the sanitized file base name.
        /// </summary>
        private const int MaxFileNameLength = 64;

        /// <summary>
        /// Procedurally built textures for the panel, buttons in three states, list rows, tags,
        /// icons and scrollbar; EnsureUiStyles creates each one only while it is null, hidden and
        /// never saved with a scene.
        /// </summary>
        private static Texture2D _txPanel;
        private static Texture2D _txPanelHeader;
        private static Texture2D _txHeaderDivider;
        private static Texture2D _txBtn;
        private static Texture2D _txBtnHover;
        private static Texture2D _txBtnActive;
        private static Texture2D _txBtnWarn;
        private static Texture2D _txBtnWarnHover;
        private static Texture2D _txBtnWarnActive;
        private static Texture2D _txBtnGhost;
        private static Texture2D _txBtnGhostHover;
        private static Texture2D _txBtnGhostActive;
        private static Texture2D _txInput;
        private static Texture2D _txList;
        private static Texture2D _txListRow;
        private static Texture2D _txListRowHover;
        private static Texture2D _txListRowSel;
        private static Texture2D _txTagWorking;
        private static Texture2D _txTagDone;
        private static Texture2D _txIconD;
        private static Texture2D _txIconDHover;
        private static Texture2D _txIconDActive;
        private static Texture2D _txIconClose;
        private static Texture2D _txIconCloseHover;
        private static Texture2D _txIconCloseActive;
        private static Texture2D _txScrollTrack;
        private static Texture2D _txScrollThumb;
        private static Texture2D _txScrollThumbHover;
        private static Texture2D _txScrollThumbActive;

        /// <summary>
        /// Styles recreated by EnsureUiStyles whenever the UI scale changes; they point at the
        /// textures above and take font sizes from the scale.
        /// </summary>
        private static GUIStyle _stPanel;
        private static GUIStyle _stHeader;
        private static GUIStyle _stBtn;
        private static GUIStyle _stBtnWarn;
        private static GUIStyle _stBtnGhost;
        private static GUIStyle _stIconBtn;
        private static GUIStyle _stCloseBtn;
        private static GUIStyle _stLabel;
        private static GUIStyle _stValue;
        private static GUIStyle _stTiny;
        private static GUIStyle _stTextField;
        private static GUIStyle _stListItem;
        private static GUIStyle _stListItemSel;
        private static GUIStyle _stTagWorking;
        private static GUIStyle _stTagDone;
        private static GUIStyle _stVScrollbar;
        private static GUIStyle _stVScrollbarThumb;
        private static GUIStyle _stVScrollbarBtn;

        /// <summary>
        /// On leaving drawing mode, the list scroll position is reset and any replay is stopped
        /// silently, which discards all unsent stamps.
        /// </summary>
        public static void NotifyDrawingState(bool isActive)
        {
            if (!isActive)
            {
                _scroll = Vector2.zero;
                CancelReplay("退出绘制状态", true);
            }
        }

        /// <summary>
        /// Work counts as pending while a job exists or the queue still holds stamps, so the busy
        /// state lasts until the last queued stamp is flushed, even after the job itself has
        /// finished scanning.
        /// </summary>
        private static bool HasReplayWork()
        {
            return _job != null || SendQueue.Count > 0;
        }

        /// <summary>
        /// Returns the same busy or done text that the panel's tag shows, derived from
        /// HasReplayWork.
        /// </summary>
        private static string GetSimpleStatusText()
        {
            return HasReplayWork() ? "绘画中" : "绘画完成";
        }

        /// <summary>
        /// Stops everything at once: the job is dropped and unsent stamps are discarded, not
        /// flushed. hadWork is read first because clearing would make HasReplayWork false; a status
        /// message appears only for a non-silent cancel of real work.
        /// </summary>
        private static void CancelReplay(string reason, bool silent)
        {
            bool hadWork = HasReplayWork();
            _job = null;
            SendQueue.Clear();
            // Resetting the dirty counter keeps a partial count from the cancelled replay from
            // triggering an early ReadPixelData in the next one.
            _localDirtyOps = 0;
            if (!silent && hadWork)
            {
                SetStatus("网络重放已中断: " + reason);
            }
        }

        /// <summary>
        /// Loads the saved file list at start and selects index 0, which is the newest file after
        /// sorting.
        /// </summary>
        void Start()
        {
            RefreshTransferFileList();
            if (TransferFiles.Count > 0) _selectedIndex = 0;
        }

        void Update()
        {
            // Queue draining and job stepping run before the enable and drawing-state checks, so a
            // replay already in progress keeps going even if the mod is switched off. Flushing
            // first means stamps queued by this frame's step are sent on the next frame.
            FlushNetworkQueue();
            StepReplayJob();

            if (ModShared.EnableMod == null || !ModShared.EnableMod.Value) return;

            var dm = MonoSingleton<DrawingManager>.I;
            if (dm == null || !dm.IsActive) return;

            // Hotkeys work only while a board is active; returning after the download means
            // pressing both keys in the same frame only downloads.
            if (Input.GetKeyDown(ModShared.DownloadKey.Value))
            {
                DownloadUniqueSnapshot(_customSaveName);
                return;
            }

            if (Input.GetKeyDown(ModShared.UploadKey.Value))
            {
                UploadSelectedSnapshot();
                return;
            }
        }

        /// <summary>
        /// Draws the panel only while the mod and its top-centre UI setting are enabled and a board
        /// is being drawn on; all GUI state it changes is restored in the finally block.
        /// </summary>
        void OnGUI()
        {
            if (ModShared.EnableMod == null || !ModShared.EnableMod.Value) return;
            if (ModShared.ShowTopCenterUI == null || !ModShared.ShowTopCenterUI.Value) return;

            var dm = MonoSingleton<DrawingManager>.I;
            if (dm == null || !dm.IsActive) return;

            // Saved here so the finally block can restore them even when drawing throws.
            var oldColor = GUI.color;
            var oldBg = GUI.backgroundColor;
            var oldContent = GUI.contentColor;
            var oldMatrix = GUI.matrix;

            try
            {
                float sw = Screen.width;
                float sh = Screen.height;
                // UI scale follows screen height relative to 1080 rows and is clamped to
                // 0.85..1.18: 720 rows gives 0.85, and 1440 rows gives 1.18 instead of 1.33.
                float scale = Mathf.Clamp(sh / 1080f, 0.85f, 1.18f);
                EnsureUiStyles(scale);

                // Worked for a 1920x1080 screen: sideMargin is 15.36, rightReserve 53.76 and
                // btnSize 44, so the collapsed button sits at x = 1920 - 44 - 15.36 - 53.76 =
                // 1806.88.
                float sideMargin = Mathf.Clamp(sw * 0.008f, 8f, 16f);
                float rightReserve = Mathf.Clamp(sw * 0.028f, 24f, 64f);
                float btnSize = Mathf.Round(44f * scale);

                // 收起时右上角只留 D 按钮
                float btnX = sw - btnSize - sideMargin - rightReserve;
                // While collapsed only this one button is drawn; clicking it expands the panel
                // from the next OnGUI pass.
                if (_uiCollapsed)
                {
                    if (GUI.Button(new Rect(btnX, sideMargin, btnSize, btnSize), "D", _stIconBtn))
                        _uiCollapsed = false;
                    return;
                }

                // Panel width is 34% of the screen, clamped to 500..780 and then halved, so a
                // width of 1920 gives 326.4. Height is 47% of the screen clamped to 300..500, so a
                // height of 1080 gives 500.
                float panelW = Mathf.Clamp(sw * 0.34f, 500f, 780f) * 0.5f;
                float panelH = Mathf.Clamp(sh * 0.47f, 300f, 500f);

                float panelX = sw - panelW - sideMargin - rightReserve;
                float panelY = sideMargin;
                Rect panel = new Rect(panelX, panelY, panelW, panelH);
                // A faint tint is drawn under the textured box; GUI.color is reset right after so
                // the tint does not affect later controls.
                GUI.color = UI_BG_OVERLAY;
                GUI.DrawTexture(panel, Texture2D.whiteTexture);
                GUI.color = oldColor;
                GUI.Box(panel, GUIContent.none, _stPanel);

                // The title bar is six pixels taller than the icon button, and a one-pixel divider
                // is drawn along its bottom edge.
                float titleBarH = Mathf.Round(btnSize + 6f);
                Rect titleBar = new Rect(panelX + 1f, panelY + 1f, panelW - 2f, titleBarH);
                GUI.DrawTexture(new Rect(titleBar.x, titleBar.yMax - 1f, titleBar.width, 1f), _txHeaderDivider);

                float closeX = panelX + panelW - btnSize - 8f;
                float btnYTop = panelY + Mathf.Round((titleBarH - btnSize) * 0.5f) + 1f;
                Rect closeBtnRect = new Rect(closeX, btnYTop, btnSize, btnSize);

                float titleX = panelX + 14f;
                float titleW = Mathf.Max(60f, closeBtnRect.x - 10f - titleX);
                Rect titleRect = new Rect(titleX, panelY + 1f, titleW, titleBarH - 2f);
                // The group clips the title label so long text cannot run under the close button;
                // titleW keeps at least 60 pixels.
                GUI.BeginGroup(titleRect);
                GUI.Label(new Rect(0, 0, titleRect.width, titleRect.height), "黑板画下载与上传", _stHeader);
                GUI.EndGroup();

                // Collapsing returns at once, so none of the panel's remaining controls are drawn
                // in this pass.
                if (GUI.Button(closeBtnRect, "x", _stCloseBtn))
                {
                    _uiCollapsed = true;
                    return;
                }

                float y = panelY + titleBarH + 10f;
                float topBtnH = Mathf.Round(30f * scale);
                float colGap = 8f;
                // Two columns of buttons: with panelW 326.4 the content is 302.4 wide, leftW =
                // floor((302.4 - 8) / 2) = 147, and rightW takes the remaining 147.4.
                float contentWidth = panelW - 24f;
                float leftW = Mathf.Floor((contentWidth - colGap) * 0.5f);
                float rightW = contentWidth - colGap - leftW;
                float x0 = panelX + 12f;

                // The button and the download hotkey both pass the typed name;
                // DownloadUniqueSnapshot clears it only after a successful save.
                if (GUI.Button(new Rect(x0, y, leftW, topBtnH), "下载", _stBtn))
                    DownloadUniqueSnapshot(_customSaveName);

                if (GUI.Button(new Rect(x0 + leftW + colGap, y, rightW, topBtnH), "上传", _stBtn))
                    UploadSelectedSnapshot();

                y += topBtnH + 8f;
                if (GUI.Button(new Rect(x0, y, leftW, topBtnH), "刷新", _stBtnGhost))
                    RefreshTransferFileList();

                // A manual interrupt is non-silent, so a status message is set only if a job or
                // queued stamps existed.
                if (GUI.Button(new Rect(x0 + leftW + colGap, y, rightW, topBtnH), "中断", _stBtnWarn))
                    CancelReplay("手动中断", false);

                y += topBtnH + 10f;

                float rowH = Mathf.Round(30f * scale);
                GUI.Label(new Rect(x0, y, 82f, rowH), "保存文件名", _stLabel);
                Rect fieldRect = new Rect(panelX + 94f, y, panelW - 94f - 12f, rowH);

                // The control name lets the IME check below tell whether this field has keyboard
                // focus.
                GUI.SetNextControlName("BDU_SaveNameInput");
                // Cursor and selection colors are global skin settings, so they are swapped only
                // around this field and restored right after, which leaves other text controls
                // unchanged.
                GUISettings guiSkinSettings = GUI.skin != null ? GUI.skin.settings : null;
                Color oldCursorColor = Color.white;
                Color oldSelectionColor = Color.clear;
                if (guiSkinSettings != null)
                {
                    oldCursorColor = guiSkinSettings.cursorColor;
                    oldSelectionColor = guiSkinSettings.selectionColor;
                    guiSkinSettings.cursorColor = Color.black;
                    guiSkinSettings.selectionColor = new Color(0f, 0f, 0f, 0.22f);
                }

                // Null becomes an empty string, and TextField caps input at MaxFileNameLength
                // characters.
                _customSaveName = GUI.TextField(fieldRect, _customSaveName ?? "", MaxFileNameLength, _stTextField);

                if (guiSkinSettings != null)
                {
                    guiSkinSettings.cursorColor = oldCursorColor;
                    guiSkinSettings.selectionColor = oldSelectionColor;
                }

                // During IME composition the pending text is not yet in _customSaveName, so the
                // placeholder would overlap it; the hint shows only when the field is empty and
                // nothing is being composed.
                bool imeComposing = GUI.GetNameOfFocusedControl() == "BDU_SaveNameInput" && !string.IsNullOrEmpty(Input.compositionString);
                if (string.IsNullOrEmpty(_customSaveName) && !imeComposing)
                {
                    // A new style is allocated on every OnGUI pass from _stTiny, with left padding
                    // that lines the hint up with the text field's own padding.
                    GUIStyle hintStyle = new GUIStyle(_stTiny);
                    hintStyle.alignment = TextAnchor.MiddleLeft;
                    hintStyle.padding = new RectOffset(14, 0, 0, 0);
                    GUI.Label(fieldRect, "默认文件名为时间戳", hintStyle);
                }

                y += rowH + 10f;

                // The tag reflects both the job and the queued stamps, so it keeps the busy look
                // until the queue is empty.
                bool replayActive = HasReplayWork();
                GUIStyle tagStyle = replayActive ? _stTagWorking : _stTagDone;
                string tagText = replayActive ? "绘画中" : "绘画完成";
                GUI.Box(new Rect(x0, y, 86f, 24f), tagText, tagStyle);

                string selectedName = "(无)";
                // The index can be -1 or out of range after the files change, so it is
                // range-checked before it is used.
                if (_selectedIndex >= 0 && _selectedIndex < TransferFiles.Count)
                    selectedName = Path.GetFileName(TransferFiles[_selectedIndex]);

                GUI.Label(new Rect(panelX + 104f, y, panelW - 116f, 24f), "当前选中: " + selectedName, _stValue);
                y += 28f;

                // The list fills the rest of the panel below the current y, with a 12-pixel bottom
                // margin, but never shrinks below 92 pixels.
                float listH = Mathf.Max(92f, panelH - (y - panelY) - 12f);
                Rect listRect = new Rect(x0, y, contentWidth, listH);
                // The list background is drawn first, then four one-pixel divider strips form its
                // border.
                GUI.DrawTexture(listRect, _txList);
                GUI.DrawTexture(new Rect(listRect.x, listRect.y, listRect.width, 1f), _txHeaderDivider);
                GUI.DrawTexture(new Rect(listRect.x, listRect.yMax - 1f, listRect.width, 1f), _txHeaderDivider);
                GUI.DrawTexture(new Rect(listRect.x, listRect.y, 1f, listRect.height), _txHeaderDivider);
                GUI.DrawTexture(new Rect(listRect.xMax - 1f, listRect.y, 1f, listRect.height), _txHeaderDivider);

                float rowHeight = Mathf.Round(27f * scale);
                // The scroll content is at least as tall as the list and grows to one row per file
                // plus 6 pixels; 20 pixels of width are left for the vertical scrollbar, which is
                // always shown.
                float viewH = Mathf.Max(listRect.height - 6f, TransferFiles.Count * rowHeight + 6f);
                Rect view = new Rect(0, 0, listRect.width - 20f, viewH);

                // BeginScrollView without style arguments takes its scrollbar styles from the
                // current skin, so the custom styles are put into the skin here and the previous
                // ones restored after EndScrollView.
                var oldVScroll = GUI.skin.verticalScrollbar;
                var oldVThumb = GUI.skin.verticalScrollbarThumb;
                var oldVUp = GUI.skin.verticalScrollbarUpButton;
                var oldVDown = GUI.skin.verticalScrollbarDownButton;
                GUI.skin.verticalScrollbar = _stVScrollbar;
                GUI.skin.verticalScrollbarThumb = _stVScrollbarThumb;
                GUI.skin.verticalScrollbarUpButton = _stVScrollbarBtn;
                GUI.skin.verticalScrollbarDownButton = _stVScrollbarBtn;

                _scroll = GUI.BeginScrollView(listRect, _scroll, view, false, true);
                for (int i = 0; i < TransferFiles.Count; i++)
                {
                    string fn = Path.GetFileName(TransferFiles[i]);
                    GUIStyle style = (i == _selectedIndex) ? _stListItemSel : _stListItem;
                    // Rows start 4 pixels down and are one rowHeight apart; each button is 2
                    // pixels shorter, leaving room for the divider line drawn under it.
                    float yy = 4f + i * rowHeight;
                    // Clicking a row only changes the selection; an upload reads it later through
                    // GetSelectedPathOrLatest.
                    if (GUI.Button(new Rect(4, yy, view.width - 8, rowHeight - 2f), fn, style))
                        _selectedIndex = i;
                    GUI.DrawTexture(new Rect(8f, yy + rowHeight - 2f, view.width - 16f, 1f), _txHeaderDivider);
                }
                GUI.EndScrollView();

                GUI.skin.verticalScrollbar = oldVScroll;
                GUI.skin.verticalScrollbarThumb = oldVThumb;
                GUI.skin.verticalScrollbarUpButton = oldVUp;
                GUI.skin.verticalScrollbarDownButton = oldVDown;
            }
            catch (Exception ex)
            {
                // If any drawing step throws, a plain box with the exception message is drawn at
                // the top left instead, and the full exception is logged.
                GUI.Box(new Rect(20, 20, 360, 90), "Board D/U UI fallback");
                GUI.Label(new Rect(28, 52, 340, 20), "UI异常: " + ex.Message);
                if (ModShared.Log != null) ModShared.Log.LogError("OnGUI skin draw failed: " + ex);
            }
            finally
            {
                // Restores the colors and matrix saved at the start, whichever path the drawing
                // took.
                GUI.color = oldColor;
                GUI.backgroundColor = oldBg;
                GUI.contentColor = oldContent;
                GUI.matrix = oldMatrix;
            }
        }

        /// <summary>
        /// A 1x1 texture of one color, used for flat fills and for lines stretched to any rect;
        /// Apply with makeNoLongerReadable true uploads it and drops the CPU copy.
        /// </summary>
        private static Texture2D MakeTex(Color c)
        {
            var t = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.SetPixel(0, 0, c);
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Parses an HTML color string; a string that cannot be parsed yields magenta instead of
        /// throwing.
        /// </summary>
        private static Color Hex(string hex)
        {
            Color c;
            if (!ColorUtility.TryParseHtmlString(hex, out c)) c = Color.magenta;
            return c;
        }

        /// <summary>
        /// Scales RGB and clamps each channel to 0..1, keeping alpha; the factor 1.04 gives the
        /// hover shades and 0.95 or 0.96 the pressed shades.
        /// </summary>
        private static Color Mul(Color c, float m)
        {
            return new Color(Mathf.Clamp01(c.r * m), Mathf.Clamp01(c.g * m), Mathf.Clamp01(c.b * m), c.a);
        }

        /// <summary>
        /// Deterministic per-pixel value in 0..1. The coordinates are mixed by multiply and
        /// xor-shift steps in unchecked int arithmetic, and the low 24 bits are divided by 2^24 -
        /// 1, so the same (x, y) always gives the same value and the grain looks the same each time
        /// a texture is built.
        /// </summary>
        private static float Hash01(int x, int y)
        {
            unchecked
            {
                int h = x * 374761393 + y * 668265263;
                h = (h ^ (h >> 13)) * 1274126177;
                h = h ^ (h >> 16);
                uint u = (uint)(h & 0x00FFFFFF);
                return u / 16777215f;
            }
        }

        /// <summary>
        /// Signed distance from (px, py) to a rounded rectangle filling a w-by-h box with corner
        /// radius r: negative inside, zero on the edge, positive outside. For w=112, h=44, r=16 at
        /// the centre (56, 22): qx = -40, qy = -6, the outside part is 0, the inside part is -6,
        /// and the result is -6 - 16 = -22, the distance to the nearest long edge.
        /// </summary>
        private static float SdfRoundRect(float px, float py, float w, float h, float r)
        {
            float cx = w * 0.5f;
            float cy = h * 0.5f;
            float hx = w * 0.5f - r;
            float hy = h * 0.5f - r;
            float qx = Mathf.Abs(px - cx) - hx;
            float qy = Mathf.Abs(py - cy) - hy;
            float ax = Mathf.Max(qx, 0f);
            float ay = Mathf.Max(qy, 0f);
            float outside = Mathf.Sqrt(ax * ax + ay * ay);
            float inside = Mathf.Min(Mathf.Max(qx, qy), 0f);
            return outside + inside - r;
        }

        /// <summary>
        /// Blends the fill, stroke and shadow colors as an alpha-weighted average, with output
        /// alpha equal to the clamped sum of the three alphas; when all alphas are near zero it
        /// returns transparent black instead of dividing by zero.
        /// </summary>
        private static Color Compose(Color fill, float fillA, Color stroke, float strokeA, Color shadow, float shadowA)
        {
            float outA = fillA + strokeA + shadowA;
            if (outA <= 0.00001f) return new Color(0f, 0f, 0f, 0f);
            float r = (fill.r * fillA + stroke.r * strokeA + shadow.r * shadowA) / outA;
            float g = (fill.g * fillA + stroke.g * strokeA + shadow.g * shadowA) / outA;
            float b = (fill.b * fillA + stroke.b * strokeA + shadow.b * shadowA) / outA;
            float a = Mathf.Clamp01(fillA + strokeA + shadowA);
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Renders a rounded-rectangle texture pixel by pixel on the CPU from the signed distance:
        /// a filled interior, a stroke band strokePx wide just inside the edge, a soft shadow up to
        /// outerPx outside it, plus row shading and per-pixel grain.
        /// </summary>
        private static Texture2D MakeCartoonTex(
            int w, int h,
            float radius,
            float strokePx,
            Color fill,
            Color stroke,
            float noiseAmt,
            float topLight,
            float outerPx,
            Color outerColor)
        {
            var t = new Texture2D(w, h, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;

            // aaWidth is the half-width, in pixels, of the smoothstep ramp that softens edges;
            // invH keeps the row fraction from dividing by zero on one-pixel-tall textures.
            float aaWidth = 1.15f;
            float invH = Mathf.Max(1f, h - 1f);

            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Sampling at pixel centres keeps the shape symmetric about the texture's
                    // middle.
                    float px = x + 0.5f;
                    float py = y + 0.5f;

                    // Subtle edge wobble to break strict geometry.
                    float wobble = (Mathf.Sin(x * 0.17f + y * 0.11f) + Mathf.Sin(x * 0.31f - y * 0.07f)) * 0.35f;
                    // The radius varies slightly from pixel to pixel but is never below 2.
                    float rr = Mathf.Max(2f, radius + wobble * 0.55f);

                    float dOuter = SdfRoundRect(px, py, w, h, rr);
                    // outer is near 1 inside the shape and 0 outside, and inner is the same test
                    // moved strokePx inward, so outer minus inner is the stroke band and inner
                    // alone is the fill. With strokePx 3, a pixel 1.5 pixels inside the edge has
                    // outer near 1 and inner near 0, so it is stroke.
                    float outer = 1f - Mathf.SmoothStep(-aaWidth, aaWidth, dOuter);
                    float inner = 1f - Mathf.SmoothStep(-aaWidth, aaWidth, dOuter + strokePx);
                    float strokeA = Mathf.Clamp01(outer - inner);
                    float fillA = Mathf.Clamp01(inner);

                    // Brightness changes linearly with the row: row 0 gets 1 + topLight and the
                    // last row 1 - 0.35 * topLight, then grain of up to plus or minus noiseAmt is
                    // added before clamping to 0.88..1.12. With topLight 0.03 that runs from 1.03
                    // down to about 0.99.
                    float n = py / invH;
                    float light = 1f + topLight * (1f - n) - topLight * 0.35f * n;
                    float grain = (Hash01(x, y) - 0.5f) * 2f * noiseAmt;
                    light = Mathf.Clamp(light + grain, 0.88f, 1.12f);

                    Color fillC = new Color(
                        Mathf.Clamp01(fill.r * light),
                        Mathf.Clamp01(fill.g * light),
                        Mathf.Clamp01(fill.b * light),
                        fill.a);

                    // Stroke brightness uses the hash with swapped coordinates, which gives a
                    // separate 0.95..1.03 pattern.
                    float strokeGrain = 0.95f + Hash01(y, x) * 0.08f;
                    Color strokeC = new Color(
                        Mathf.Clamp01(stroke.r * strokeGrain),
                        Mathf.Clamp01(stroke.g * strokeGrain),
                        Mathf.Clamp01(stroke.b * strokeGrain),
                        stroke.a);

                    float shadowA = 0f;
                    // Shadow alpha fades linearly from outerColor.a at the edge to 0 at outerPx
                    // outside it; halfway out it is half that alpha, and inside the shape it is 0.
                    if (outerPx > 0f && dOuter > 0f && dOuter < outerPx)
                    {
                        shadowA = (1f - (dOuter / outerPx)) * outerColor.a;
                    }

                    // Fill and stroke coverage are multiplied by their colors' own alpha before
                    // blending.
                    Color outC = Compose(fillC, fillA * fillC.a, strokeC, strokeA * strokeC.a, outerColor, shadowA);
                    t.SetPixel(x, y, outC);
                }
            }

            // Uploads once after all pixels are set and drops the CPU copy.
            t.Apply(false, true);
            return t;
        }
        /// <summary>
        /// Builds a fixed 128x40 strip of baseColor with a gentle vertical gradient, from 1.015 at
        /// row 0 to 0.985 at the last row, plus grain of up to 0.01 either way, clamped to
        /// 0.94..1.06.
        /// </summary>
        private static Texture2D MakeHeaderStripTex(Color baseColor)
        {
            const int w = 128;
            const int h = 40;
            var t = new Texture2D(w, h, TextureFormat.ARGB32, false);
            t.hideFlags = HideFlags.HideAndDontSave;
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;

            for (int y = 0; y < h; y++)
            {
                float ny = y / (float)(h - 1);
                float vGrad = 1.015f - 0.03f * ny;
                for (int x = 0; x < w; x++)
                {
                    float grain = (Hash01(x, y) - 0.5f) * 0.02f;
                    float mul = Mathf.Clamp(vGrad + grain, 0.94f, 1.06f);
                    var c = new Color(
                        Mathf.Clamp01(baseColor.r * mul),
                        Mathf.Clamp01(baseColor.g * mul),
                        Mathf.Clamp01(baseColor.b * mul),
                        baseColor.a
                    );
                    t.SetPixel(x, y, c);
                }
            }

            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Called on every OnGUI pass, but does work only on first use or when the scale moves by
        /// more than 0.001. Textures do not depend on scale and are created only while null, while
        /// every style is recreated so font sizes follow the new scale. The styles copy GUI.skin,
        /// so this must run inside OnGUI.
        /// </summary>
        private static void EnsureUiStyles(float scale)
        {
            if (_uiInited && Mathf.Abs(_uiLastScale - scale) <= 0.001f) return;
            _uiLastScale = scale;
            _uiInited = true;

            // Font sizes at scale 1 are 18, 13 and 12 (11.5 rounds to 12); at scale 1.18 they
            // become 21, 15 and 14.
            int titleSize = Mathf.RoundToInt(18f * scale);
            int btnSize = Mathf.RoundToInt(13f * scale);
            int hintSize = Mathf.RoundToInt(11.5f * scale);
            var iconFill = new Color(0.95f, 0.92f, 0.87f, 1f);

            // The panel texture is a rounded card with the main stroke and a faint outer shadow;
            // the textures below follow the same pattern with their own sizes, radii and colors.
            if (_txPanel == null) _txPanel = MakeCartoonTex(128, 96, 20f, 3.2f, UI_PANEL_BG, UI_STROKE_MAIN, 0.010f, 0.03f, 1.6f, new Color(0.23f, 0.18f, 0.17f, 0.10f));
            if (_txPanelHeader == null) _txPanelHeader = MakeHeaderStripTex(new Color(iconFill.r, iconFill.g, iconFill.b, 0.98f));
            if (_txHeaderDivider == null) _txHeaderDivider = MakeTex(new Color(UI_STROKE_SUB.r, UI_STROKE_SUB.g, UI_STROKE_SUB.b, 0.55f));

            // Each button family has normal, hover and pressed textures that differ only in fill
            // brightness, 1.04 for hover and 0.95 for pressed.
            if (_txBtn == null) _txBtn = MakeCartoonTex(112, 44, 16f, 3.0f, UI_ACCENT_GREEN, UI_STROKE_MAIN, 0.010f, 0.028f, 1.4f, new Color(0.23f, 0.18f, 0.17f, 0.11f));
            if (_txBtnHover == null) _txBtnHover = MakeCartoonTex(112, 44, 16f, 3.0f, Mul(UI_ACCENT_GREEN, 1.04f), UI_STROKE_MAIN, 0.010f, 0.028f, 1.4f, new Color(0.23f, 0.18f, 0.17f, 0.11f));
            if (_txBtnActive == null) _txBtnActive = MakeCartoonTex(112, 44, 16f, 3.0f, Mul(UI_ACCENT_GREEN, 0.95f), UI_STROKE_MAIN, 0.010f, 0.028f, 1.4f, new Color(0.23f, 0.18f, 0.17f, 0.11f));

            if (_txBtnWarn == null) _txBtnWarn = MakeCartoonTex(112, 44, 16f, 3.0f, UI_ACCENT_ORANGE, UI_STROKE_MAIN, 0.010f, 0.028f, 1.4f, new Color(0.23f, 0.18f, 0.17f, 0.11f));
            if (_txBtnWarnHover == null) _txBtnWarnHover = MakeCartoonTex(112, 44, 16f, 3.0f, Mul(UI_ACCENT_ORANGE, 1.04f), UI_STROKE_MAIN, 0.010f, 0.028f, 1.4f, new Color(0.23f, 0.18f, 0.17f, 0.11f));
            if (_txBtnWarnActive == null) _txBtnWarnActive = MakeCartoonTex(112, 44, 16f, 3.0f, Mul(UI_ACCENT_ORANGE, 0.95f), UI_STROKE_MAIN, 0.010f, 0.028f, 1.4f, new Color(0.23f, 0.18f, 0.17f, 0.11f));

            if (_txBtnGhost == null) _txBtnGhost = MakeCartoonTex(112, 44, 16f, 2.6f, new Color(0.93f, 0.90f, 0.84f, 1f), UI_STROKE_SUB, 0.009f, 0.020f, 1.2f, new Color(0.23f, 0.18f, 0.17f, 0.08f));
            if (_txBtnGhostHover == null) _txBtnGhostHover = MakeCartoonTex(112, 44, 16f, 2.6f, new Color(0.96f, 0.93f, 0.88f, 1f), UI_STROKE_SUB, 0.009f, 0.020f, 1.2f, new Color(0.23f, 0.18f, 0.17f, 0.08f));
            if (_txBtnGhostActive == null) _txBtnGhostActive = MakeCartoonTex(112, 44, 16f, 2.6f, new Color(0.89f, 0.86f, 0.80f, 1f), UI_STROKE_SUB, 0.009f, 0.020f, 1.2f, new Color(0.23f, 0.18f, 0.17f, 0.08f));

            // The input field texture has no outer shadow because outerPx is 0.
            if (_txInput == null) _txInput = MakeCartoonTex(128, 40, 18f, 3.0f, new Color(0.90f, 0.86f, 0.80f, 1f), UI_STROKE_MAIN, 0.008f, 0.018f, 0f, new Color(0f, 0f, 0f, 0f));

            // List row backgrounds are flat 1x1 textures; the normal row is almost fully
            // transparent, so the list background shows through.
            if (_txList == null) _txList = MakeTex(new Color(0.95f, 0.92f, 0.87f, 0.92f));
            if (_txListRow == null) _txListRow = MakeTex(new Color(0.95f, 0.92f, 0.87f, 0.01f));
            if (_txListRowHover == null) _txListRowHover = MakeTex(new Color(0.90f, 0.87f, 0.82f, 0.35f));
            if (_txListRowSel == null) _txListRowSel = MakeTex(new Color(0.88f, 0.93f, 0.86f, 0.88f));

            if (_txTagWorking == null) _txTagWorking = MakeCartoonTex(92, 30, 14f, 2.8f, new Color(0.92f, 0.82f, 0.72f, 1f), UI_STROKE_MAIN, 0.008f, 0.018f, 1.0f, new Color(0.23f, 0.18f, 0.17f, 0.07f));
            if (_txTagDone == null) _txTagDone = MakeCartoonTex(92, 30, 14f, 2.8f, new Color(0.86f, 0.91f, 0.83f, 1f), UI_STROKE_MAIN, 0.008f, 0.018f, 1.0f, new Color(0.23f, 0.18f, 0.17f, 0.07f));
            if (_txIconD == null) _txIconD = MakeCartoonTex(64, 64, 20f, 3.4f, iconFill, UI_STROKE_MAIN, 0.011f, 0.020f, 1.5f, new Color(0.23f, 0.18f, 0.17f, 0.10f));
            if (_txIconDHover == null) _txIconDHover = MakeCartoonTex(64, 64, 20f, 3.4f, Mul(iconFill, 1.03f), UI_STROKE_MAIN, 0.011f, 0.020f, 1.5f, new Color(0.23f, 0.18f, 0.17f, 0.10f));
            if (_txIconDActive == null) _txIconDActive = MakeCartoonTex(64, 64, 20f, 3.4f, Mul(iconFill, 0.96f), UI_STROKE_MAIN, 0.011f, 0.020f, 1.5f, new Color(0.23f, 0.18f, 0.17f, 0.10f));
            if (_txIconClose == null) _txIconClose = MakeCartoonTex(64, 64, 20f, 3.4f, iconFill, UI_STROKE_MAIN, 0.011f, 0.020f, 1.5f, new Color(0.23f, 0.18f, 0.17f, 0.10f));
            if (_txIconCloseHover == null) _txIconCloseHover = MakeCartoonTex(64, 64, 20f, 3.4f, Mul(iconFill, 1.03f), UI_STROKE_MAIN, 0.011f, 0.020f, 1.5f, new Color(0.23f, 0.18f, 0.17f, 0.10f));
            if (_txIconCloseActive == null) _txIconCloseActive = MakeCartoonTex(64, 64, 20f, 3.4f, Mul(iconFill, 0.96f), UI_STROKE_MAIN, 0.011f, 0.020f, 1.5f, new Color(0.23f, 0.18f, 0.17f, 0.10f));

            if (_txScrollTrack == null) _txScrollTrack = MakeTex(new Color(0.89f, 0.85f, 0.79f, 0.85f));
            // Scrollbar thumb textures are narrow and tall, 14x36, with a 7-pixel radius so that
            // both ends are fully rounded.
            if (_txScrollThumb == null) _txScrollThumb = MakeCartoonTex(14, 36, 7f, 2.2f, new Color(0.93f, 0.89f, 0.83f, 1f), UI_STROKE_SUB, 0.008f, 0.018f, 0.8f, new Color(0.22f, 0.17f, 0.15f, 0.08f));
            if (_txScrollThumbHover == null) _txScrollThumbHover = MakeCartoonTex(14, 36, 7f, 2.2f, new Color(0.95f, 0.91f, 0.85f, 1f), UI_STROKE_SUB, 0.008f, 0.018f, 0.8f, new Color(0.22f, 0.17f, 0.15f, 0.08f));
            if (_txScrollThumbActive == null) _txScrollThumbActive = MakeCartoonTex(14, 36, 7f, 2.2f, new Color(0.89f, 0.85f, 0.79f, 1f), UI_STROKE_SUB, 0.008f, 0.018f, 0.8f, new Color(0.22f, 0.17f, 0.15f, 0.08f));

            // Border values mark the texture edges that GUI keeps unstretched, so rounded corners
            // keep their shape when the panel is drawn at other sizes.
            _stPanel = new GUIStyle(GUI.skin.box);
            _stPanel.normal.background = _txPanel;
            _stPanel.border = new RectOffset(18, 18, 18, 18);
            _stPanel.padding = new RectOffset(12, 12, 12, 12);
            _stPanel.margin = new RectOffset(0, 0, 0, 0);

            _stHeader = new GUIStyle(GUI.skin.label);
            _stHeader.fontStyle = FontStyle.Bold;
            _stHeader.fontSize = titleSize;
            _stHeader.normal.textColor = UI_TEXT_MAIN;
            _stHeader.alignment = TextAnchor.MiddleCenter;
            _stHeader.wordWrap = false;
            _stHeader.clipping = TextClipping.Clip;

            _stLabel = new GUIStyle(GUI.skin.label);
            _stLabel.fontSize = btnSize;
            _stLabel.fontStyle = FontStyle.Bold;
            _stLabel.normal.textColor = UI_TEXT_SUB;
            _stLabel.alignment = TextAnchor.MiddleLeft;

            // _stValue and _stTiny copy _stLabel, so they must be built after it.
            _stValue = new GUIStyle(_stLabel);
            _stValue.fontStyle = FontStyle.Normal;
            _stValue.normal.textColor = UI_TEXT_MAIN;
            _stValue.alignment = TextAnchor.MiddleLeft;

            _stTiny = new GUIStyle(_stLabel);
            _stTiny.fontSize = hintSize;
            _stTiny.fontStyle = FontStyle.Italic;
            _stTiny.normal.textColor = UI_TEXT_HINT;

            _stBtn = new GUIStyle(GUI.skin.button);
            _stBtn.fontSize = btnSize;
            _stBtn.fontStyle = FontStyle.Bold;
            _stBtn.normal.background = _txBtn;
            _stBtn.hover.background = _txBtnHover;
            _stBtn.active.background = _txBtnActive;
            _stBtn.normal.textColor = UI_TEXT_MAIN;
            _stBtn.hover.textColor = UI_TEXT_MAIN;
            _stBtn.active.textColor = UI_TEXT_MAIN;
            _stBtn.border = new RectOffset(14, 14, 14, 14);
            _stBtn.alignment = TextAnchor.MiddleCenter;
            _stBtn.padding = new RectOffset(10, 10, 4, 4);

            // Warn and ghost buttons copy _stBtn and change only the backgrounds, so they share
            // its font, padding and border.
            _stBtnWarn = new GUIStyle(_stBtn);
            _stBtnWarn.normal.background = _txBtnWarn;
            _stBtnWarn.hover.background = _txBtnWarnHover;
            _stBtnWarn.active.background = _txBtnWarnActive;

            _stBtnGhost = new GUIStyle(_stBtn);
            _stBtnGhost.normal.background = _txBtnGhost;
            _stBtnGhost.hover.background = _txBtnGhostHover;
            _stBtnGhost.active.background = _txBtnGhostActive;

            _stIconBtn = new GUIStyle(GUI.skin.button);
            _stIconBtn.normal.background = _txIconD;
            _stIconBtn.hover.background = _txIconDHover;
            _stIconBtn.active.background = _txIconDActive;
            _stIconBtn.normal.textColor = UI_TEXT_MAIN;
            _stIconBtn.hover.textColor = UI_TEXT_MAIN;
            _stIconBtn.active.textColor = UI_TEXT_MAIN;
            _stIconBtn.fontStyle = FontStyle.BoldAndItalic;
            _stIconBtn.fontSize = Mathf.RoundToInt(24f * scale);
            _stIconBtn.alignment = TextAnchor.MiddleCenter;
            _stIconBtn.border = new RectOffset(18, 18, 18, 18);
            // A negative top padding moves the glyph up by two pixels within the icon.
            _stIconBtn.padding = new RectOffset(0, 0, -2, 0);

            _stCloseBtn = new GUIStyle(_stIconBtn);
            _stCloseBtn.normal.background = _txIconClose;
            _stCloseBtn.hover.background = _txIconCloseHover;
            _stCloseBtn.active.background = _txIconCloseActive;
            _stCloseBtn.fontStyle = FontStyle.Bold;
            _stCloseBtn.fontSize = Mathf.RoundToInt(22f * scale);
            _stCloseBtn.padding = new RectOffset(0, 0, -1, 0);

            // Every normal and on state gets the same background and text color, so the field
            // looks the same whether it is hovered, focused or idle.
            _stTextField = new GUIStyle(GUI.skin.textField);
            _stTextField.fontSize = btnSize;
            _stTextField.fontStyle = FontStyle.Bold;
            _stTextField.normal.background = _txInput;
            _stTextField.hover.background = _txInput;
            _stTextField.active.background = _txInput;
            _stTextField.focused.background = _txInput;
            _stTextField.onNormal.background = _txInput;
            _stTextField.onHover.background = _txInput;
            _stTextField.onActive.background = _txInput;
            _stTextField.onFocused.background = _txInput;
            _stTextField.normal.textColor = UI_TEXT_MAIN;
            _stTextField.hover.textColor = UI_TEXT_MAIN;
            _stTextField.active.textColor = UI_TEXT_MAIN;
            _stTextField.focused.textColor = UI_TEXT_MAIN;
            _stTextField.onNormal.textColor = UI_TEXT_MAIN;
            _stTextField.onHover.textColor = UI_TEXT_MAIN;
            _stTextField.onActive.textColor = UI_TEXT_MAIN;
            _stTextField.onFocused.textColor = UI_TEXT_MAIN;
            _stTextField.border = new RectOffset(12, 12, 12, 12);
            _stTextField.padding = new RectOffset(12, 12, 6, 2);
            _stTextField.contentOffset = new Vector2(0f, 1.1f);

            _stListItem = new GUIStyle(GUI.skin.button);
            _stListItem.fontSize = btnSize;
            _stListItem.fontStyle = FontStyle.Bold;
            _stListItem.alignment = TextAnchor.MiddleLeft;
            _stListItem.padding = new RectOffset(10, 8, 0, 0);
            _stListItem.border = new RectOffset(1, 1, 1, 1);
            _stListItem.normal.background = _txListRow;
            _stListItem.hover.background = _txListRowHover;
            _stListItem.active.background = _txListRowHover;
            _stListItem.normal.textColor = UI_TEXT_MAIN;
            _stListItem.hover.textColor = UI_TEXT_MAIN;
            _stListItem.active.textColor = UI_TEXT_MAIN;

            // The selected row uses one background for normal, hover and pressed, so hovering does
            // not change its look.
            _stListItemSel = new GUIStyle(_stListItem);
            _stListItemSel.normal.background = _txListRowSel;
            _stListItemSel.hover.background = _txListRowSel;
            _stListItemSel.active.background = _txListRowSel;

            _stTagWorking = new GUIStyle(GUI.skin.box);
            _stTagWorking.alignment = TextAnchor.MiddleCenter;
            _stTagWorking.fontSize = hintSize;
            _stTagWorking.fontStyle = FontStyle.Bold;
            _stTagWorking.normal.textColor = UI_TEXT_MAIN;
            _stTagWorking.normal.background = _txTagWorking;
            _stTagWorking.border = new RectOffset(10, 10, 10, 10);

            _stTagDone = new GUIStyle(_stTagWorking);
            _stTagDone.normal.background = _txTagDone;

            _stVScrollbar = new GUIStyle(GUI.skin.verticalScrollbar);
            _stVScrollbar.normal.background = _txScrollTrack;
            _stVScrollbar.hover.background = _txScrollTrack;
            _stVScrollbar.active.background = _txScrollTrack;
            // The thumb and the step buttons share the track's fixed width so that they line up
            // with it.
            _stVScrollbar.fixedWidth = Mathf.RoundToInt(12f * scale);
            _stVScrollbar.border = new RectOffset(4, 4, 4, 4);
            _stVScrollbar.margin = new RectOffset(2, 0, 2, 2);
            _stVScrollbar.padding = new RectOffset(0, 0, 0, 0);

            _stVScrollbarThumb = new GUIStyle(GUI.skin.verticalScrollbarThumb);
            _stVScrollbarThumb.normal.background = _txScrollThumb;
            _stVScrollbarThumb.hover.background = _txScrollThumbHover;
            _stVScrollbarThumb.active.background = _txScrollThumbActive;
            _stVScrollbarThumb.fixedWidth = _stVScrollbar.fixedWidth;
            _stVScrollbarThumb.border = new RectOffset(6, 6, 6, 6);

            _stVScrollbarBtn = new GUIStyle(GUI.skin.verticalScrollbarUpButton);
            _stVScrollbarBtn.normal.background = _txScrollTrack;
            _stVScrollbarBtn.hover.background = _txScrollTrack;
            _stVScrollbarBtn.active.background = _txScrollTrack;
            _stVScrollbarBtn.fixedWidth = _stVScrollbar.fixedWidth;
            _stVScrollbarBtn.fixedHeight = Mathf.RoundToInt(8f * scale);
            _stVScrollbarBtn.border = new RectOffset(2, 2, 2, 2);
        }

        /// <summary>
        /// Saves the active board to a new JSON file. It checks the drawing state, finds the board,
        /// encodes it, writes it under a unique name, clears the typed name, refreshes the list and
        /// selects the new file; any exception becomes a status message and an error log line.
        /// </summary>
        private static void DownloadUniqueSnapshot(string customName)
        {
            try
            {
                var dm = MonoSingleton<DrawingManager>.I;
                if (dm == null || !dm.IsActive)
                {
                    SetStatus("下载失败：未处于黑板绘制状态");
                    return;
                }

                var board = GetCurrentBoard(dm);
                if (board == null)
                {
                    SetStatus("下载失败：未找到当前黑板");
                    return;
                }

                TransferFileDto snap;
                if (!TryBuildSnapshotFromBoard(board, out snap))
                {
                    // An empty board produces no runs, so no file is written.
                    SetStatus("下载失败：未读取到有效像素（空板不会写入）");
                    return;
                }

                string path = MakeUniqueTransferPath(customName);
                WriteSnapshotAtomic(path, snap);
                // The name box is cleared only after the file has been written, so a failed save
                // keeps the typed name.
                _customSaveName = string.Empty;
                RefreshTransferFileList();

                // The written path is looked up in the refreshed list; if it is not found, the
                // selection falls back to index 0.
                int idx = TransferFiles.IndexOf(path);
                _selectedIndex = (idx >= 0) ? idx : 0;

                SetStatus("已下载: " + Path.GetFileName(path) + " | runs=" + snap.runCount);
                if (ModShared.Log != null) ModShared.Log.LogInfo("[Download] " + path + " | runs=" + snap.runCount);
            }
            catch (Exception ex)
            {
                SetStatus("下载异常: " + ex.Message);
                if (ModShared.Log != null) ModShared.Log.LogError("Download exception: " + ex);
            }
        }

        /// <summary>
        /// Encodes the board's painted cells as horizontal runs of equal value per row. Board
        /// values are 0 for unpainted and color + 1 for painted, so a row [0, 2, 2, 2, 0, 5] yields
        /// columns 1..3 with color 1 and column 5 with color 4. Returns false for a missing board
        /// or when no cell is painted.
        /// </summary>
        private static bool TryBuildSnapshotFromBoard(QuadPainterGPU board, out TransferFileDto snap)
        {
            snap = null;
            if (board == null || board.PaintColors == null) return false;

            // The grid size is taken as at least 1 in each direction even if the board reports 0.
            int w = Mathf.Max(1, board.gridSize.x);
            int h = Mathf.Max(1, board.gridSize.y);
            var runs = new List<RowRun>(4096);
            int paintedCells = 0;

            for (int y = 0; y < h; y++)
            {
                int x = 0;
                while (x < w)
                {
                    int v = GetPaintValue(board, x, y);
                    // Values of 0 and below count as unpainted and are skipped one cell at a time.
                    if (v <= 0) { x++; continue; }

                    int c = Mathf.Max(0, v - 1);
                    int x0 = x;
                    // The run grows while the next cell has exactly the same value; x then jumps
                    // to the first cell after the run.
                    int x1 = x + 1;
                    while (x1 < w && GetPaintValue(board, x1, y) == v) x1++;
                    int end = x1 - 1;

                    RowRun rr = new RowRun();
                    rr.y = y;
                    rr.x0 = x0;
                    rr.x1 = end;
                    rr.color = c;
                    rr.len = end - x0 + 1;
                    runs.Add(rr);
                    paintedCells += rr.len;

                    x = x1;
                }
            }

            if (paintedCells <= 0 || runs.Count <= 0) return false;

            TransferRunDto[] outRuns = new TransferRunDto[runs.Count];
            for (int i = 0; i < runs.Count; i++)
            {
                var rr = runs[i];
                TransferRunDto tr = new TransferRunDto();
                // center-based normalization for cross-resolution consistency
                tr.y = (rr.y + 0.5f) / Mathf.Max(1, h);
                // Worked example with w = 6: cell 1 becomes 1.5 / 6 = 0.25 and cell 3 becomes 3.5
                // / 6, about 0.583; TryBuildTargetGridFromSnapshot inverts this with v * w - 0.5.
                tr.x0 = (rr.x0 + 0.5f) / Mathf.Max(1, w);
                tr.x1 = (rr.x1 + 0.5f) / Mathf.Max(1, w);
                tr.color = rr.color;
                outRuns[i] = tr;
            }

            snap = new TransferFileDto();
            // Both forms are saved: runsPackedInt keeps exact integer cells in source-grid
            // coordinates and is preferred on load, while runs holds the normalized form used when
            // the packed string is missing or has no valid item.
            snap.version = 2;
            // The timestamp uses the invariant culture, so its format does not depend on the
            // system locale.
            snap.createdAtUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            snap.sourceGridW = w;
            snap.sourceGridH = h;
            snap.runs = outRuns;
            snap.runCount = outRuns.Length;
            snap.runsPackedInt = PackRunsInt(runs);

            return snap.runCount > 0;
        }

        /// <summary>
        /// Reads board.PaintColors[x].Ints[y], indexed by column first; any out-of-range index or
        /// missing list reads as 0, the unpainted value, so scanning does not throw on short
        /// columns.
        /// </summary>
        private static int GetPaintValue(QuadPainterGPU board, int x, int y)
        {
            if (board == null || board.PaintColors == null) return 0;
            if (x < 0 || y < 0) return 0;
            if (x >= board.PaintColors.Length) return 0;
            var arr = board.PaintColors[x].Ints;
            if (arr == null) return 0;
            if (y >= arr.Count) return 0;
            return arr[y];
        }

        /// <summary>
        /// Writes runs as y,x0,x1,color items joined by ';' with invariant digits; the example row
        /// above at y = 3 becomes 3,1,3,1;3,5,5,4. len is not stored and is recomputed on unpack.
        /// </summary>
        private static string PackRunsInt(List<RowRun> runs)
        {
            if (runs == null || runs.Count == 0) return "";
            StringBuilder sb = new StringBuilder(runs.Count * 20);
            for (int i = 0; i < runs.Count; i++)
            {
                var r = runs[i];
                if (i > 0) sb.Append(';');
                sb.Append(r.y.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(r.x0.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(r.x1.ToString(CultureInfo.InvariantCulture)).Append(',');
                sb.Append(r.color.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses the packed form back into runs. Empty items from doubled or trailing separators
        /// are dropped, and any item without exactly four integer fields is skipped without failing
        /// the whole load. len uses the absolute difference, so a reversed pair such as 5 and 2
        /// still gets length 4.
        /// </summary>
        private static List<RowRun> UnpackRunsInt(string packedInt)
        {
            List<RowRun> outRuns = new List<RowRun>();
            if (string.IsNullOrEmpty(packedInt)) return outRuns;

            string[] items = packedInt.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < items.Length; i++)
            {
                string[] p = items[i].Split(new char[] { ',' });
                int y, x0, x1, c;
                if (p.Length == 4 &&
                    int.TryParse(p[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out y) &&
                    int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out x0) &&
                    int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out x1) &&
                    int.TryParse(p[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out c))
                {
                    RowRun rr = new RowRun();
                    rr.y = y;
                    rr.x0 = x0;
                    rr.x1 = x1;
                    rr.color = c;
                    rr.len = Mathf.Abs(x1 - x0) + 1;
                    outRuns.Add(rr);
                }
            }
            return outRuns;
        }

        /// <summary>
        /// Loads the selected file, or the newest one if nothing valid is selected, onto the active
        /// board. Each failed step ends with its own status message, and a missing file also
        /// refreshes the list so it drops out of the panel.
        /// </summary>
        private static void UploadSelectedSnapshot()
        {
            try
            {
                var dm = MonoSingleton<DrawingManager>.I;
                if (dm == null || !dm.IsActive)
                {
                    SetStatus("上传失败：未处于黑板绘制状态");
                    return;
                }

                var board = GetCurrentBoard(dm);
                if (board == null)
                {
                    SetStatus("上传失败：未找到当前黑板");
                    return;
                }

                string path = GetSelectedPathOrLatest();
                if (string.IsNullOrEmpty(path))
                {
                    SetStatus("上传失败：没有可用文件");
                    return;
                }
                if (!File.Exists(path))
                {
                    RefreshTransferFileList();
                    SetStatus("上传失败：文件不存在");
                    return;
                }

                // JsonUtility fills only the fields present in the file; missing numeric fields
                // stay 0, which the grid builder reads as "use the destination size".
                string json = File.ReadAllText(path, Encoding.UTF8);
                var snap = JsonUtility.FromJson<TransferFileDto>(json);
                if (snap == null)
                {
                    SetStatus("上传失败：JSON 无效");
                    return;
                }

                int dstW = Mathf.Max(1, board.gridSize.x);
                int dstH = Mathf.Max(1, board.gridSize.y);
                // The highest allowed color index is one less than the brush color count, or 4
                // when that list is missing or empty; snapshot colors are clamped to it.
                int maxColor = dm.BrushColors != null && dm.BrushColors.Count > 0 ? (dm.BrushColors.Count - 1) : 4;

                int[,] target;
                int paintCells;
                if (!TryBuildTargetGridFromSnapshot(snap, dstW, dstH, maxColor, out target, out paintCells))
                {
                    SetStatus("上传失败：无可用绘图数据");
                    return;
                }

                // Any running replay is dropped, together with its unsent stamps, before new work
                // starts.
                CancelReplay("开始新上传任务", true);

                // In replay mode the board is wiped locally and then repainted stamp by stamp
                // through the queue; otherwise the whole target is written locally in one step,
                // and the status names which outcome occurred.
                bool replayMode = ModShared.NetworkReplayAfterUpload != null && ModShared.NetworkReplayAfterUpload.Value;
                if (replayMode)
                {
                    ClearBoardLocal(board, dm);
                    StartBaseReplay(board, target, maxColor, paintCells);
                    SetStatus("已上传: " + Path.GetFileName(path) + " | 本地/他人同节奏底图重放中 | paintCells=" + paintCells);
                }
                else
                {
                    // The compatible label is shown when the local apply returns false; no further
                    // attempt is made here.
                    string applyMode = TryApplySnapshotLosslessLocal(board, target, dm) ? "无损本地" : "兼容本地";
                    SetStatus("已上传(" + applyMode + "): " + Path.GetFileName(path) + " | paintCells=" + paintCells);
                }

                if (ModShared.Log != null) ModShared.Log.LogInfo("[Upload] " + path + " | replay=" + replayMode + " | paintCells=" + paintCells);
            }
            catch (Exception ex)
            {
                SetStatus("上传异常: " + ex.Message);
                if (ModShared.Log != null) ModShared.Log.LogError("Upload exception: " + ex);
            }
        }

        /// <summary>
        /// Builds a destination-sized grid, with -1 for empty and 0..maxColor for a color index, by
        /// mapping each saved run from the source grid size onto the board's size. paintCells
        /// counts distinct cells, so overlapping runs are not counted twice.
        /// </summary>
        private static bool TryBuildTargetGridFromSnapshot(TransferFileDto snap, int dstW, int dstH, int maxColor, out int[,] target, out int paintCells)
        {
            target = new int[dstW, dstH];
            paintCells = 0;
            for (int x = 0; x < dstW; x++)
                for (int y = 0; y < dstH; y++)
                    target[x, y] = -1;

            // The grid is filled with -1 before this check, so callers get a valid grid even when
            // the result is false.
            if (snap == null) return false;

            // A missing or zero source size falls back to the destination size, which copies runs
            // one to one.
            int srcW = (snap.sourceGridW > 0) ? snap.sourceGridW : dstW;
            int srcH = (snap.sourceGridH > 0) ? snap.sourceGridH : dstH;

            // Packed integer runs win whenever at least one of them parses, and the normalized
            // array is then ignored.
            var packed = UnpackRunsInt(snap.runsPackedInt);
            if (packed.Count > 0)
            {
                for (int i = 0; i < packed.Count; i++)
                {
                    var r = packed[i];
                    int c = Mathf.Clamp(r.color, 0, maxColor);
                    PaintMappedRun(r.y, r.x0, r.x1, c, srcW, srcH, target, dstW, dstH, ref paintCells);
                }
                return paintCells > 0;
            }

            // fallback: normalized runs (v2)
            var runs = snap.runs;
            if (runs == null || runs.Length == 0) return false;

            for (int i = 0; i < runs.Length; i++)
            {
                var r = runs[i];
                int c = Mathf.Clamp(r.color, 0, maxColor);
                // Inverts the centre normalization: with srcW = 6, a stored 0.25 gives round(0.25
                // * 6 - 0.5) = 1, the original cell. Values outside 0..1 are clamped first.
                int ySrc = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(r.y) * srcH - 0.5f), 0, srcH - 1);
                int x0Src = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(r.x0) * srcW - 0.5f), 0, srcW - 1);
                int x1Src = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(r.x1) * srcW - 0.5f), 0, srcW - 1);
                PaintMappedRun(ySrc, x0Src, x1Src, c, srcW, srcH, target, dstW, dstH, ref paintCells);
            }

            return paintCells > 0;
        }

        /// <summary>
        /// Paints one source run into the destination grid. The ends are ordered and clamped,
        /// mapped by cell centres, then widened so every destination cell whose centre lies in the
        /// source cell is covered. Scaling 10 rows up to 20, source row 3 maps to row 7; row 6 maps
        /// back to 3 as well, so rows 6 and 7 are painted, while row 8 maps back to 4 and stops the
        /// widening.
        /// </summary>
        private static void PaintMappedRun(int ySrc, int x0Src, int x1Src, int color, int srcW, int srcH, int[,] dst, int dstW, int dstH, ref int paintCells)
        {
            if (srcW <= 0 || srcH <= 0 || dstW <= 0 || dstH <= 0) return;
            if (x1Src < x0Src) { int t = x0Src; x0Src = x1Src; x1Src = t; }

            ySrc = Mathf.Clamp(ySrc, 0, srcH - 1);
            x0Src = Mathf.Clamp(x0Src, 0, srcW - 1);
            x1Src = Mathf.Clamp(x1Src, 0, srcW - 1);

            // center-based mapping to reduce striping under different resolutions
            int yDst = MapCenterIndex(ySrc, srcH, dstH);
            int x0Dst = MapCenterIndex(x0Src, srcW, dstW);
            int x1Dst = MapCenterIndex(x1Src, srcW, dstW);
            if (x1Dst < x0Dst) { int t = x0Dst; x0Dst = x1Dst; x1Dst = t; }

            // widen to every destination cell whose center falls in the source cell (no gaps when scaling up)
            int yDst0 = yDst;
            while (yDst0 > 0 && MapCenterIndex(yDst0 - 1, dstH, srcH) == ySrc) yDst0--;
            while (yDst < dstH - 1 && MapCenterIndex(yDst + 1, dstH, srcH) == ySrc) yDst++;
            while (x0Dst > 0 && MapCenterIndex(x0Dst - 1, dstW, srcW) == x0Src) x0Dst--;
            while (x1Dst < dstW - 1 && MapCenterIndex(x1Dst + 1, dstW, srcW) == x1Src) x1Dst++;

            // Columns are widened only at the ends, leftward from the first cell and rightward
            // from the last; the columns in between are covered by the range itself.
            for (int y = yDst0; y <= yDst; y++)
            for (int x = x0Dst; x <= x1Dst; x++)
            {
                // A cell is counted only when it goes from empty to painted; later runs can still
                // change its color.
                if (dst[x, y] < 0) paintCells++;
                dst[x, y] = color;
            }
        }

        /// <summary>
        /// Maps a cell index to the destination cell that contains its centre: floor((i + 0.5) /
        /// src * dst), clamped. Scaling 20 down to 10, index 7 gives floor(3.75) = 3. When either
        /// size is 1 or less, every index maps to 0.
        /// </summary>
        private static int MapCenterIndex(int srcIdx, int srcSize, int dstSize)
        {
            if (srcSize <= 1 || dstSize <= 1) return 0;
            int dst = Mathf.FloorToInt(((srcIdx + 0.5f) / srcSize) * dstSize);
            return Mathf.Clamp(dst, 0, dstSize - 1);
        }
        /// <summary>
        /// Clears the board by sending an all-empty grid through the same local path an upload
        /// uses, so every cell is written as 0.
        /// </summary>
        private static bool ClearBoardLocal(QuadPainterGPU board, DrawingManager dm)
        {
            if (board == null || dm == null) return false;
            int w = Mathf.Max(1, board.gridSize.x);
            int h = Mathf.Max(1, board.gridSize.y);
            int[,] empty = new int[w, h];
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                    empty[x, y] = -1;
            return TryApplySnapshotLosslessLocal(board, empty, dm);
        }

        /// <summary>
        /// Writes a full target grid onto the board locally. It converts the grid to per-column
        /// value lists, clears the board's render texture and pending pixel updates through private
        /// fields, then prefers calling GetQuadImage_Original_1 with the lists; if that method is
        /// absent or takes fewer than three parameters, it copies into PaintColors and calls
        /// ReadPixelData. Returns false only when neither path is available or an exception is
        /// thrown and logged.
        /// </summary>
        private static bool TryApplySnapshotLosslessLocal(QuadPainterGPU board, int[,] target, DrawingManager dm)
        {
            try
            {
                if (board == null || dm == null) return false;
                int w = Mathf.Max(1, board.gridSize.x);
                int h = Mathf.Max(1, board.gridSize.y);
                // maxColor is recomputed from the brush list here, so the grid is clamped the same
                // way as in UploadSelectedSnapshot.
                int maxColor = dm.BrushColors != null && dm.BrushColors.Count > 0 ? (dm.BrushColors.Count - 1) : 4;
                IntList[] painted = DecodeTargetToPaintColors(target, w, h, maxColor);

                // GetQuadImage_Original_1 only draws into RenderTexture; clear first to avoid stale RT content.
                var rtObj = FI_RT != null ? FI_RT.GetValue(board) as RenderTexture : null;
                if (rtObj != null)
                {
                    // RenderTexture.active is restored after the clear so that other rendering
                    // keeps its target.
                    var prevRt = RenderTexture.active;
                    RenderTexture.active = rtObj;
                    GL.Clear(true, true, Color.clear);
                    RenderTexture.active = prevRt;
                }

                var pixToUpdate = FI_PixelsToUpdate != null ? FI_PixelsToUpdate.GetValue(board) as System.Collections.IDictionary : null;
                // Entries already waiting in the board's _pixelsToUpdate dictionary are discarded
                // before the new image is applied.
                if (pixToUpdate != null) pixToUpdate.Clear();

                if (MI_GetQuadImageOriginal != null)
                {
                    var ps = MI_GetQuadImageOriginal.GetParameters();
                    if (ps != null && ps.Length >= 3)
                    {
                        // The first and third arguments are default-constructed from their
                        // parameter types; only the second carries data, the decoded lists.
                        var rt = Activator.CreateInstance(ps[0].ParameterType);
                        var cp = Activator.CreateInstance(ps[2].ParameterType);
                        MI_GetQuadImageOriginal.Invoke(board, new object[] { rt, painted, cp });
                        return true;
                    }
                }

                if (TryDirectWritePaintColors(board, painted))
                {
                    board.ReadPixelData(default(RPCInfo));
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                if (ModShared.Log != null) ModShared.Log.LogError("TryApplySnapshotLosslessLocal failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Converts the target grid to the board encoding, one list per column: -1 becomes 0 and
        /// color c becomes clamp(c, 0, maxColor) + 1, so color 2 is stored as 3. Each list is
        /// padded with zeros to at least h entries before writing, so indexing by row stays in
        /// range.
        /// </summary>
        private static IntList[] DecodeTargetToPaintColors(int[,] target, int w, int h, int maxColor)
        {
            IntList[] painted = new IntList[w];
            for (int x = 0; x < w; x++)
            {
                painted[x] = new IntList(h);
                var list = painted[x].Ints;
                if (list != null)
                {
                    while (list.Count < h) list.Add(0);
                }
            }

            for (int x = 0; x < w; x++)
            {
                var list = painted[x].Ints;
                if (list == null) continue;
                for (int y = 0; y < h; y++)
                {
                    int ci = target[x, y];
                    list[y] = (ci < 0) ? 0 : (Mathf.Clamp(ci, 0, maxColor) + 1);
                }
            }

            return painted;
        }

        /// <summary>
        /// Copies the decoded lists element by element into the board's existing lists, for the
        /// columns both have. Destination lists are grown with zeros to the source length but never
        /// shrunk, so any extra rows keep their old values.
        /// </summary>
        private static bool TryDirectWritePaintColors(QuadPainterGPU board, IntList[] painted)
        {
            try
            {
                if (board == null || board.PaintColors == null || painted == null) return false;
                int n = Mathf.Min(board.PaintColors.Length, painted.Length);
                for (int x = 0; x < n; x++)
                {
                    var dst = board.PaintColors[x].Ints;
                    var src = painted[x].Ints;
                    if (dst == null || src == null) continue;
                    while (dst.Count < src.Count) dst.Add(0);
                    int m = Mathf.Min(dst.Count, src.Count);
                    for (int i = 0; i < m; i++) dst[i] = src[i];
                }
                return true;
            }
            catch (Exception ex)
            {
                if (ModShared.Log != null) ModShared.Log.LogError("TryDirectWritePaintColors failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Sets up a replay over the whole target grid, starting at cell 0. The queue and dirty
        /// counter are cleared here as well, so the job starts from an empty queue even without a
        /// prior CancelReplay.
        /// </summary>
        private static void StartBaseReplay(QuadPainterGPU board, int[,] target, int maxColor, int targetPaintedCells)
        {
            if (board == null || target == null) return;

            SendQueue.Clear();
            _localDirtyOps = 0;

            _job = new ReplayJob
            {
                board = board,
                target = target,
                w = target.GetLength(0),
                h = target.GetLength(1),
                maxColor = maxColor,
                baseIndex = 0,
                baseQueuedDone = false,
                targetPaintedCells = targetPaintedCells,
                totalQueued = 0,
                startTime = Time.realtimeSinceStartup
            };

            SetStatus("网络慢速重放开始：底图阶段（无修复轮）");
            if (ModShared.Log != null) ModShared.Log.LogInfo("[Replay] started base-only.");
        }

        /// <summary>
        /// Per-frame entry for the job. If the job's board reference is null, the job ends with a
        /// status message; otherwise one scanning step runs, limited by the soft queue limit.
        /// </summary>
        private static void StepReplayJob()
        {
            if (_job == null) return;
            if (_job.board == null)
            {
                SetStatus("网络重放中止：黑板不存在");
                _job = null;
                return;
            }

            StepBasePass(GetQueueSoftLimit());
        }

        /// <summary>
        /// Scans target cells in row-major order and queues one stamp per painted cell, until the
        /// per-frame budget, the soft queue limit or the end of the grid stops it. Empty cells also
        /// use budget, so a budget of 220 covers 220 grid cells per frame, not 220 stamps. On a
        /// 100-wide grid, index 250 is x = 50, y = 2.
        /// </summary>
        private static void StepBasePass(int queueSoft)
        {
            int total = _job.w * _job.h;
            int budget = GetPlanCellsPerFrame();
            // Ensures at least one cell per call, though GetPlanCellsPerFrame already clamps to a
            // minimum of 10.
            if (budget <= 0) budget = 1;

            while (_job.baseIndex < total && budget > 0 && SendQueue.Count < queueSoft)
            {
                int idx = _job.baseIndex++;
                int x = idx % _job.w;
                int y = idx / _job.w;
                int colIndex = _job.target[x, y];
                if (colIndex >= 0)
                {
                    int ax, ay;
                    Vector2 uv = ChooseBestAnchorUvForCell(_job.target, _job.w, _job.h, x, y, colIndex, out ax, out ay);
                    if (!EnqueueStampNetwork(_job.board, uv, colIndex, ax, ay))
                    {
                        // If the hard limit refuses the stamp, the index steps back so the same
                        // cell is tried again next frame instead of being lost.
                        _job.baseIndex--;
                        break;
                    }
                    _job.totalQueued++;
                }
                budget--;
            }

            // The job ends only after scanning is complete and the queue has fully drained; the
            // "all queued" status is set once.
            if (_job.baseIndex >= total)
            {
                if (!_job.baseQueuedDone)
                {
                    _job.baseQueuedDone = true;
                    SetStatus("底图已全部入队，等待发送完成（无修复轮）...");
                }
                if (SendQueue.Count == 0) FinishReplayJob("底图完成（无修复轮）");
            }
        }

        /// <summary>
        /// Refreshes the board's pixel data once more, reports elapsed real time and the number of
        /// queued stamps, and clears the job. A failed refresh is logged as a warning and does not
        /// keep the job alive.
        /// </summary>
        private static void FinishReplayJob(string reason)
        {
            if (_job == null) return;
            float elapsed = Time.realtimeSinceStartup - _job.startTime;
            try
            {
                if (_job.board != null) _job.board.ReadPixelData(default(RPCInfo));
            }
            catch (Exception ex)
            {
                if (ModShared.Log != null) ModShared.Log.LogWarning("ReadPixelData at finish failed: " + ex.Message);
            }

            SetStatus("网络重放完成: " + reason + " | 耗时 " + elapsed.ToString("F1", CultureInfo.InvariantCulture) + "s | totalQueued=" + _job.totalQueued);
            if (ModShared.Log != null) ModShared.Log.LogInfo("[Replay] finished. reason=" + reason + " elapsed=" + elapsed.ToString("F2", CultureInfo.InvariantCulture) + " queued=" + _job.totalQueued);
            _job = null;
            _localDirtyOps = 0;
        }

        /// <summary>
        /// Cells scanned per frame: 220 when the setting is absent, otherwise clamped to 10..5000.
        /// </summary>
        private static int GetPlanCellsPerFrame()
        {
            if (ModShared.ReplayPlanCellsPerFrame == null) return 220;
            return Mathf.Clamp(ModShared.ReplayPlanCellsPerFrame.Value, 10, 5000);
        }

        /// <summary>
        /// Queue size at which scanning pauses: 12000 without the setting, otherwise clamped
        /// between 500 and the hard limit, so the configured value cannot exceed it.
        /// </summary>
        private static int GetQueueSoftLimit()
        {
            if (ModShared.ReplayQueueSoftLimit == null) return 12000;
            int hard = GetQueueHardLimit();
            return Mathf.Clamp(ModShared.ReplayQueueSoftLimit.Value, 500, hard);
        }

        /// <summary>
        /// Queue size at which EnqueueIfRoom refuses new stamps: 30000 without the setting,
        /// otherwise clamped to 2000..2000000.
        /// </summary>
        private static int GetQueueHardLimit()
        {
            if (ModShared.MaxQueueSize == null) return 30000;
            return Mathf.Clamp(ModShared.MaxQueueSize.Value, 2000, 2000000);
        }

        /// <summary>
        /// Picks the top-left corner of a 2x2 stamp that covers cell (x, y) from up to four
        /// anchors, x or x-1 combined with y or y-1, that keep the stamp inside the grid. Each
        /// covered cell adds 3 if it already wants this color, subtracts 6 if empty and 8 if
        /// another color, plus 2 when the stamp covers (x, y). Ties go to fewer empty cells, then
        /// to fewer other-colored ones. The anchor cell's centre is returned as UV.
        /// </summary>
        private static Vector2 ChooseBestAnchorUvForCell(int[,] grid, int w, int h, int x, int y, int color, out int outAx, out int outAy)
        {
            // Fallback anchor when no candidate fits, as on a grid one cell wide: the cell itself,
            // clamped to the last valid anchor position.
            int bestAx = Mathf.Clamp(x, 0, Mathf.Max(0, w - 2));
            int bestAy = Mathf.Clamp(y, 0, Mathf.Max(0, h - 2));

            int bestScore = int.MinValue;
            int bestNotPaintedCount = int.MaxValue;
            int bestOtherPaintedCount = int.MaxValue;
            bool hasPerfectCandidate = false;

            // 两个可能的锚点：x-1 和 x
            // 由于需要覆盖 [anchorX, anchorX+1] x [anchorY, anchorY+1]
            // 所以覆盖 x 的锚点只能是 anchorX = x 或者 anchorX = x - 1
            int[] anchorXs = new int[] { x, x - 1 };
            int[] anchorYs = new int[] { y, y - 1 };

            for (int ayi = 0; ayi < anchorYs.Length; ayi++)
            {
                for (int axi = 0; axi < anchorXs.Length; axi++)
                {
                    int ax = anchorXs[axi];
                    int ay = anchorYs[ayi];

                    // The anchor must leave room for a second column and row, so valid values run
                    // from 0 to w - 2 and from 0 to h - 2.
                    if (ax < 0 || ay < 0 || ax > w - 2 || ay > h - 2) continue;

                    int score = 0;
                    int otherPaintedCount = 0;
                    int notPaintedCount = 0;

                    // 计算 2x2 区域的代价
                    // 我们要笔刷的色块 (x,y) 落在这个 2x2 区域中的哪个位置最好
                    for (int dy = 0; dy <= 1; dy++)
                    {
                        for (int dx = 0; dx <= 1; dx++)
                        {
                            int cx = ax + dx;
                            int cy = ay + dy;
                            int c = grid[cx, cy];

                            if (c == color)
                            {
                                score += 3; // 已经有相同颜色的，不需要重画（盖过去就好），加分
                            }
                            else if (c < 0)
                            {
                                score -= 6; // 这是空格，会被多余地涂上
                                notPaintedCount++;
                            }
                            else
                            {
                                score -= 8; // 这是别的颜色，覆盖很昂贵，惩罚
                                otherPaintedCount++;
                            }
                        }
                    }

                    // 如果锚点覆盖目标格子自身，额外给点分
                    if (x >= ax && x <= ax + 1 && y >= ay && y <= ay + 1)
                    {
                        score += 2;
                    }

                    // 如果出现了完美候选（2x2 内没有空格），就锁定只用完美候选
                    if (notPaintedCount == 0 && !hasPerfectCandidate)
                    {
                        hasPerfectCandidate = true;
                        bestScore = int.MinValue; // 重置最佳分数
                        bestNotPaintedCount = int.MaxValue;
                        bestOtherPaintedCount = int.MaxValue;
                    }

                    // Once any candidate with no empty cell has been seen, every candidate with an
                    // empty cell is skipped, so the stamp avoids painting empty cells whenever
                    // possible. Four cells of this color score 12 + 2 = 14, while three of them
                    // plus one empty score 9 - 6 + 2 = 5 and are excluded before scores are
                    // compared.
                    if (hasPerfectCandidate && notPaintedCount > 0) continue;

                    bool isBetter = false;
                    if (score > bestScore)
                    {
                        isBetter = true;
                    }
                    else if (score == bestScore)
                    {
                        if (notPaintedCount < bestNotPaintedCount)
                        {
                            isBetter = true;
                        }
                        else if (notPaintedCount == bestNotPaintedCount)
                        {
                            if (otherPaintedCount < bestOtherPaintedCount)
                            {
                                isBetter = true;
                            }
                        }
                    }

                    if (isBetter)
                    {
                        bestScore = score;
                        bestNotPaintedCount = notPaintedCount;
                        bestOtherPaintedCount = otherPaintedCount;
                        bestAx = ax;
                        bestAy = ay;
                    }
                }
            }

            outAx = bestAx;
            outAy = bestAy;

            // On a 100x100 grid, anchor (10, 20) gives UV (0.105, 0.205), the centre of the anchor
            // cell.
            return CellCenterUv(bestAx, bestAy, w, h);
        }

        /// <summary>
        /// Sizes are floored at 1, so a zero size cannot cause a division by zero.
        /// </summary>
        private static Vector2 CellCenterUv(int x, int y, int w, int h)
        {
            return new Vector2((x + 0.5f) / Mathf.Max(1, w), (y + 0.5f) / Mathf.Max(1, h));
        }

        /// <summary>
        /// Wraps one stamp as a non-erasing segment with prev (-1, -1) and its anchor cell, so
        /// FlushNetworkQueue can fall back to writing the 2x2 block directly. Returns false when
        /// the queue is full.
        /// </summary>
        private static bool EnqueueStampNetwork(QuadPainterGPU board, Vector2 uv, int colIndex, int anchorX, int anchorY)
        {
            StrokeSeg seg = new StrokeSeg();
            seg.board = board;
            seg.uv = Clamp01(uv);
            seg.prev = new Vector2(-1f, -1f);
            seg.colIndex = Mathf.Max(0, colIndex);
            seg.isErase = false;
            seg.isBigErase = false;
            seg.hasAnchor = true;
            seg.anchorX = anchorX;
            seg.anchorY = anchorY;
            return EnqueueIfRoom(seg);
        }

        /// <summary>
        /// At the hard limit nothing is queued and false is returned, and the caller must retry.
        /// The warning is logged at most once per second, and the initial time of -999 makes the
        /// first one log immediately.
        /// </summary>
        private static bool EnqueueIfRoom(StrokeSeg seg)
        {
            int hard = GetQueueHardLimit();
            if (SendQueue.Count >= hard)
            {
                float now = Time.realtimeSinceStartup;
                if (now - _lastQueueWaitLogTime > 1f)
                {
                    _lastQueueWaitLogTime = now;
                    if (ModShared.Log != null) ModShared.Log.LogWarning("[BoardDownloadUpload] Queue full, waiting (no drop).");
                }
                return false;
            }
            SendQueue.Enqueue(seg);
            return true;
        }

        /// <summary>
        /// Sends up to the flush budget of queued stamps per frame. Each one first goes to the
        /// board's local fill method found by reflection; if that fails and the stamp has an
        /// anchor, the 2x2 block is written into PaintColors directly and a refresh is requested.
        /// The board's FillTheBlanksRPC is called for every stamp in both cases.
        /// </summary>
        private static void FlushNetworkQueue()
        {
            if (SendQueue.Count <= 0) return;

            int budget = GetFlushBudget();
            QuadPainterGPU lastDirty = null;
            bool syncNow = false;

            for (int i = 0; i < budget && SendQueue.Count > 0; i++)
            {
                StrokeSeg seg = SendQueue.Dequeue();
                // Stamps whose board reference is null are dequeued and dropped without being
                // counted.
                if (seg.board == null) continue;

                if (!TryInvokeLocalFill(seg.board, seg.uv, seg.prev, seg.colIndex, seg.isErase, seg.isBigErase))
                {
                    if (seg.hasAnchor)
                    {
                        ApplyLocalStampByAnchor(seg.board, seg.anchorX, seg.anchorY, seg.colIndex);
                        syncNow = true;
                    }
                }

                // The RPC-named fill runs after the local attempt for every dequeued stamp,
                // including stamps that were drawn by direct write.
                seg.board.FillTheBlanksRPC(seg.uv, seg.prev, seg.colIndex, seg.isErase, seg.isBigErase, default(RPCInfo));
                lastDirty = seg.board;
                _localDirtyOps++;
            }

            // _localDirtyOps builds up across frames; at 48 it forces ReadPixelData on the last
            // board touched and resets. With the default budget of 80, every frame that sends 48
            // or more stamps triggers it.
            if (lastDirty != null && _localDirtyOps >= LocalSyncEveryOps)
            {
                ForceReadPixelData(lastDirty);
                _localDirtyOps = 0;
                return;
            }

            // Otherwise a refresh happens only when a direct write occurred this frame, since
            // those change PaintColors without the fill call.
            if (lastDirty != null && syncNow)
                ForceReadPixelData(lastDirty);
        }

        /// <summary>
        /// Stamps sent per frame: 80 without the setting, otherwise clamped to 1..5000.
        /// </summary>
        private static int GetFlushBudget()
        {
            if (ModShared.SlowReplayOpsPerFrame == null) return 80;
            return Mathf.Clamp(ModShared.SlowReplayOpsPerFrame.Value, 1, 5000);
        }

        /// <summary>
        /// Searches QuadPainterGPU's public and private instance methods for a fill method with the
        /// expected signature. It tries the exact names FillTheBlanks_Original_1 and FillTheBlanks
        /// first, then any name starting with FillTheBlanks_Original, and returns null if none
        /// match. It runs once, during static initialization.
        /// </summary>
        private static MethodInfo FindFillTheBlanksLocalMethod()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo[] methods = typeof(QuadPainterGPU).GetMethods(flags);

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (m.Name.Equals("FillTheBlanks_Original_1", StringComparison.Ordinal) ||
                    m.Name.Equals("FillTheBlanks", StringComparison.Ordinal))
                {
                    if (IsLocalFillSignature(m)) return m;
                }
            }

            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo m = methods[i];
                if (m.Name.StartsWith("FillTheBlanks_Original", StringComparison.Ordinal) && IsLocalFillSignature(m))
                    return m;
            }

            return null;
        }

        /// <summary>
        /// Accepts five or six parameters whose first five are (Vector2, Vector2, int, bool, bool);
        /// the sixth, if present, may be of any type.
        /// </summary>
        private static bool IsLocalFillSignature(MethodInfo m)
        {
            if (m == null) return false;
            ParameterInfo[] ps = m.GetParameters();
            if (ps == null) return false;
            if (ps.Length != 5 && ps.Length != 6) return false;
            if (ps[0].ParameterType != typeof(Vector2)) return false;
            if (ps[1].ParameterType != typeof(Vector2)) return false;
            if (ps[2].ParameterType != typeof(int)) return false;
            if (ps[3].ParameterType != typeof(bool)) return false;
            if (ps[4].ParameterType != typeof(bool)) return false;
            return true;
        }

        /// <summary>
        /// Calls the reflected fill with the stamp's arguments; for a six-parameter method, the
        /// last argument is a default-constructed instance of its type. Returns false if the method
        /// was not found, has another parameter count, or throws, and a thrown exception is logged
        /// as a warning.
        /// </summary>
        private static bool TryInvokeLocalFill(QuadPainterGPU board, Vector2 uv, Vector2 prev, int colIndex, bool isErase, bool isBigErase)
        {
            if (board == null || MI_FillTheBlanksLocal == null) return false;

            try
            {
                ParameterInfo[] ps = MI_FillTheBlanksLocal.GetParameters();
                if (ps.Length == 5)
                {
                    MI_FillTheBlanksLocal.Invoke(board, new object[] { uv, prev, colIndex, isErase, isBigErase });
                    return true;
                }
                if (ps.Length == 6)
                {
                    object rpc = Activator.CreateInstance(ps[5].ParameterType);
                    MI_FillTheBlanksLocal.Invoke(board, new object[] { uv, prev, colIndex, isErase, isBigErase, rpc });
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (ModShared.Log != null) ModShared.Log.LogWarning("TryInvokeLocalFill failed: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// Writes colIndex + 1 into the 2x2 block at (ax, ay) in PaintColors, the same encoding
        /// that snapshots read. Cells outside the grid and missing columns are skipped, short
        /// column lists are padded with zeros, and errors are logged instead of thrown.
        /// </summary>
        private static void ApplyLocalStampByAnchor(QuadPainterGPU board, int ax, int ay, int colIndex)
        {
            try
            {
                if (board == null || board.PaintColors == null) return;
                int w = Mathf.Max(1, board.gridSize.x);
                int h = Mathf.Max(1, board.gridSize.y);
                // Width is capped by the real column array, so a reported grid size larger than
                // PaintColors cannot index past its end.
                w = Mathf.Min(w, board.PaintColors.Length);
                if (w <= 0 || h <= 0) return;

                // The stored value is the color index plus one, so index 0 becomes 1 and 0 stays
                // reserved for unpainted.
                int v = Mathf.Max(0, colIndex) + 1;

                for (int dx = 0; dx <= 1; dx++)
                {
                    int x = ax + dx;
                    if (x < 0 || x >= w) continue;
                    var ints = board.PaintColors[x].Ints;
                    if (ints == null) continue;

                    for (int dy = 0; dy <= 1; dy++)
                    {
                        int y = ay + dy;
                        if (y < 0 || y >= h) continue;
                        EnsureCount(ints, y + 1);
                        ints[y] = v;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ModShared.Log != null) ModShared.Log.LogWarning("ApplyLocalStampByAnchor failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Pads the list with zeros until it has at least needCount entries; longer lists are left
        /// as they are.
        /// </summary>
        private static void EnsureCount(IList<int> ints, int needCount)
        {
            if (ints == null) return;
            while (ints.Count < needCount) ints.Add(0);
        }

        /// <summary>
        /// Refreshes the board from its paint data; a failure is only logged as a warning.
        /// </summary>
        private static void ForceReadPixelData(QuadPainterGPU board)
        {
            try { if (board != null) board.ReadPixelData(default(RPCInfo)); }
            catch (Exception ex)
            {
                if (ModShared.Log != null) ModShared.Log.LogWarning("ReadPixelData failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Prefers DrawingManager's private _currentActiveBoard. If that field is unreadable or
        /// null, it takes the first active board in CurrentBoards, then the first entry even if it
        /// is inactive, and otherwise returns null.
        /// </summary>
        private static QuadPainterGPU GetCurrentBoard(DrawingManager dm)
        {
            if (dm == null) return null;

            if (FI_CurrentActiveBoard != null)
            {
                var b = FI_CurrentActiveBoard.GetValue(dm) as QuadPainterGPU;
                if (b != null) return b;
            }

            if (dm.CurrentBoards != null)
            {
                for (int i = 0; i < dm.CurrentBoards.Count; i++)
                {
                    var b = dm.CurrentBoards[i];
                    if (b != null && b.IsActive) return b;
                }
                if (dm.CurrentBoards.Count > 0) return dm.CurrentBoards[0];
            }

            return null;
        }

        /// <summary>
        /// Snapshots live in BoardDownloadUploadMod/files under BepInEx's config path; the folder
        /// is created on demand, so every caller can rely on it existing.
        /// </summary>
        private static string GetTransferDir()
        {
            string baseDir = Path.Combine(BepInEx.Paths.ConfigPath, "BoardDownloadUploadMod", "files");
            if (!Directory.Exists(baseDir)) Directory.CreateDirectory(baseDir);
            return baseDir;
        }

        
        /// <summary>
        /// Tries name.json first and appends _1, _2 and so on only when a file already has that
        /// name: if sketch.json and sketch_1.json exist, the result is sketch_2.json.
        /// </summary>
        private static string MakeUniqueTransferPath(string customName)
        {
            string dir = GetTransferDir();
            string baseName = BuildBaseFileName(customName);

            // First choice: exactly as typed (or timestamp if empty)
            string path = Path.Combine(dir, baseName + ".json");
            int idx = 1;

            // Only auto-increment when name already exists
            while (File.Exists(path))
            {
                path = Path.Combine(dir, baseName + "_" + idx.ToString(CultureInfo.InvariantCulture) + ".json");
                idx++;
            }

            return path;
        }

        /// <summary>
        /// Sanitizes the typed name and strips a trailing .json in any letter case, so Cat.JSON
        /// becomes Cat; when nothing is left, it falls back to board_ plus a UTC timestamp with
        /// milliseconds.
        /// </summary>
        private static string BuildBaseFileName(string customName)
        {
            string safe = SanitizeFileName(customName);

            // Default: no custom name -> timestamp
            if (string.IsNullOrEmpty(safe))
                return "board_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);

            // If user typed extension, remove it and keep exact base.
            if (safe.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                safe = safe.Substring(0, safe.Length - 5);

            if (string.IsNullOrEmpty(safe))
                safe = "board_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);

            return safe;
        }

        /// <summary>
        /// Replaces every character that is invalid in file names on the current platform, and
        /// every control character, with '_'. It then trims whitespace, cuts the result to 64
        /// characters and trims dots and spaces from both ends, so "  a/b.  " becomes "a_b".
        /// </summary>
        private static string SanitizeFileName(string input)
        {
            if (string.IsNullOrEmpty(input)) return "";
            string s = input.Trim();
            if (s.Length == 0) return "";
            char[] bad = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool isBad = false;
                for (int j = 0; j < bad.Length; j++)
                {
                    if (c == bad[j]) { isBad = true; break; }
                }
                if (char.IsControl(c) || isBad) sb.Append('_');
                else sb.Append(c);
            }
            string res = sb.ToString().Trim();
            if (res.Length > MaxFileNameLength)
                res = res.Substring(0, MaxFileNameLength);
            // avoid trailing dot/space issues
            res = res.Trim('.', ' ');
            return res;
        }

        /// <summary>
        /// Writes indented JSON to path + ".tmp" first; only after that write completes is any
        /// existing file at path deleted and the temp file moved into its place.
        /// </summary>
        private static void WriteSnapshotAtomic(string path, TransferFileDto snap)
        {
            string tmp = path + ".tmp";
            string json = JsonUtility.ToJson(snap, true);
            File.WriteAllText(tmp, json, Encoding.UTF8);

            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
        }

        /// <summary>
        /// Reloads the top-level .json files, newest last-write time first, with equal times
        /// ordered by file name descending, ignoring case. The selected index is kept while it is
        /// in range, so after a refresh it can point at a different file; it becomes 0 when out of
        /// range and -1 when the list is empty.
        /// </summary>
        private static void RefreshTransferFileList()
        {
            TransferFiles.Clear();
            string dir = GetTransferDir();
            string[] files = Directory.Exists(dir)
                ? Directory.GetFiles(dir, "*.json", SearchOption.TopDirectoryOnly)
                : new string[0];

            Array.Sort(files, delegate (string a, string b)
            {
                // Each comparison reads both files' write times from disk.
                DateTime ta = File.GetLastWriteTimeUtc(a);
                DateTime tb = File.GetLastWriteTimeUtc(b);
                int cmp = tb.CompareTo(ta);
                if (cmp != 0) return cmp;
                return string.Compare(Path.GetFileName(b), Path.GetFileName(a), StringComparison.OrdinalIgnoreCase);
            });

            for (int i = 0; i < files.Length; i++) TransferFiles.Add(files[i]);

            if (TransferFiles.Count == 0)
            {
                _selectedIndex = -1;
            }
            else
            {
                if (_selectedIndex < 0 || _selectedIndex >= TransferFiles.Count) _selectedIndex = 0;
            }
        }

        /// <summary>
        /// Refreshes once if the list is empty; an out-of-range selection falls back to index 0,
        /// the newest file.
        /// </summary>
        private static string GetSelectedPathOrLatest()
        {
            if (TransferFiles.Count == 0) RefreshTransferFileList();
            if (TransferFiles.Count == 0) return null;

            if (_selectedIndex < 0 || _selectedIndex >= TransferFiles.Count) _selectedIndex = 0;
            return TransferFiles[_selectedIndex];
        }

        /// <summary>
        /// Vector2 is a value type, so the caller's copy is clamped and returned without changing
        /// the original.
        /// </summary>
        private static Vector2 Clamp01(Vector2 v)
        {
            v.x = Mathf.Clamp01(v.x);
            v.y = Mathf.Clamp01(v.y);
            return v;
        }

        /// <summary>
        /// Stores the message in _status and also logs it at info level.
        /// </summary>
        private static void SetStatus(string msg)
        {
            _status = msg;
            if (ModShared.Log != null) ModShared.Log.LogInfo(msg);
        }

        /// <summary>
        /// A run in source-grid cells: row y, inclusive columns x0..x1, a zero-based color and len
        /// = x1 - x0 + 1.
        /// </summary>
        private struct RowRun
        {
            public int y;
            public int x0;
            public int x1;
            public int color;
            public int len;
        }

        /// <summary>
        /// One queued stamp. The first six fields are passed to the fill calls, and the anchor
        /// fields let FlushNetworkQueue write the 2x2 block directly when the local fill call
        /// fails.
        /// </summary>
        private struct StrokeSeg
        {
            public QuadPainterGPU board;
            public Vector2 uv;
            public Vector2 prev;
            public int colIndex;
            public bool isErase;
            public bool isBigErase;

            public bool hasAnchor;
            public int anchorX;
            public int anchorY;
        }

        /// <summary>
        /// Shared by the replay job and FlushNetworkQueue; it starts with room for 8192 entries and
        /// EnqueueIfRoom bounds it at GetQueueHardLimit.
        /// </summary>
        private static readonly Queue<StrokeSeg> SendQueue = new Queue<StrokeSeg>(8192);
        private static float _lastQueueWaitLogTime = -999f;
        /// <summary>
        /// Stamps sent since the last forced ReadPixelData, compared with LocalSyncEveryOps.
        /// </summary>
        private static int _localDirtyOps = 0;

        /// <summary>
        /// Full paths of the saved snapshot files in the order set by RefreshTransferFileList;
        /// _selectedIndex indexes into this list.
        /// </summary>
        private static readonly List<string> TransferFiles = new List<string>();
        private static int _selectedIndex = -1;
        private static Vector2 _scroll = Vector2.zero;
        /// <summary>
        /// Last message set by SetStatus.
        /// </summary>
        private static string _status = "";
        private static bool _uiCollapsed = false;
        private static string _customSaveName = ""; // empty => timestamp default

        /// <summary>
        /// Cache keys for EnsureUiStyles: whether styles exist yet and the scale they were built
        /// for.
        /// </summary>
        private static bool _uiInited = false;
        private static float _uiLastScale = -1f;

        // ===== residential/log low-fi palette =====
        private static readonly Color UI_PANEL_BG = Hex("#ECE3D5");
        private static readonly Color UI_PANEL_HILITE = Hex("#F5EEE4");
        private static readonly Color UI_STROKE_MAIN = Hex("#786562");
        private static readonly Color UI_STROKE_SUB = Hex("#9A8681");
        private static readonly Color UI_ACCENT_GREEN = Hex("#9EAF95");
        private static readonly Color UI_ACCENT_ORANGE = Hex("#D2A38F");
        private static readonly Color UI_BG_OVERLAY = new Color(0.95f, 0.93f, 0.88f, 0.16f);
        private static readonly Color UI_TEXT_MAIN = Hex("#6D5B58");
        private static readonly Color UI_TEXT_SUB = Hex("#8A7670");
        private static readonly Color UI_TEXT_HINT = new Color(0.52f, 0.44f, 0.42f, 0.62f);

        /// <summary>
        /// State of one replay: the board, the target grid and its sizes, and baseIndex, the next
        /// row-major cell to scan. baseQueuedDone marks that every cell has been queued, and
        /// totalQueued and startTime feed the final status.
        /// </summary>
        private class ReplayJob
        {
            public QuadPainterGPU board;
            public int[,] target;
            public int w;
            public int h;
            public int maxColor;
            public int baseIndex;
            public bool baseQueuedDone;
            public int targetPaintedCells;
            public int totalQueued;
            public float startTime;
        }

        /// <summary>
        /// These private members are looked up by name once, when the class is first used. Any that
        /// is missing stays null, and the code that uses it takes its fallback: the board list,
        /// skipping the clear, direct writes, or the anchor stamp.
        /// </summary>
        private static readonly FieldInfo FI_CurrentActiveBoard = typeof(DrawingManager).GetField("_currentActiveBoard", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FI_RT = typeof(QuadPainterGPU).GetField("_rt", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FI_PixelsToUpdate = typeof(QuadPainterGPU).GetField("_pixelsToUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo MI_GetQuadImageOriginal = typeof(QuadPainterGPU).GetMethod("GetQuadImage_Original_1", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly MethodInfo MI_FillTheBlanksLocal = FindFillTheBlanksLocalMethod();
    }
}
