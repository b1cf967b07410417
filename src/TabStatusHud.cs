/*
 * Adds two status rows beneath the game's FPS read-out in the hold-TAB details overlay, and passes
 * the stock FPS text through the render coordinator's decoration. Two Harmony postfixes drive it:
 * after each WorldMenuManager update the overlay is bound, and a styled text object is created
 * only when the overlay changes; after each FPSDisplay update the stock text is decorated, and at
 * most every quarter second the rows are rebuilt and placed. Placement measures the stock text in
 * the space of the root canvas, derives an inset through HudPlacement and maps the resulting row
 * rectangle back into the overlay, using a fixed inset whenever a step fails. While the static
 * Instance is null both postfixes do nothing; Dispose destroys the injected object and clears the
 * per-overlay state.
 */
using System;
using System.Reflection;
using System.Text;
using BigScale.Core;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BigScale
{
    /// <summary>
    /// The hold-TAB status rows: a small text block beneath the game's own
    /// FPS read-out in the hold-TAB details overlay.
    /// </summary>
    internal sealed class TabStatusHud
    {
        /// <summary>
        /// Name given to the injected GameObject under the overlay.
        /// </summary>
        private const string ObjectName = "BigScale.HudStatus";
        /// <summary>
        /// Interval in unscaled seconds, so a paused or slowed time scale does not stall the rows.
        /// </summary>
        private const float RefreshSeconds = 0.25f;

        /// <summary>
        /// The single instance the static postfixes forward to; while it is null both postfixes
        /// return without work.
        /// </summary>
        internal static TabStatusHud Instance;

        /// <summary>
        /// Separate log source used only for the one-time placement diagnostics; problems meant for
        /// the user go through _report instead.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BigScale.HUD");

        internal static class Patches
        {
            /// <summary>
            /// Runs after every manager update, so Bind has to be cheap when nothing changed; it
            /// returns early once the same overlay is bound.
            /// </summary>
            internal static void AfterManagerUpdate(WorldMenuManager __instance)
                => Instance?.Bind(__instance);

            /// <summary>
            /// This runs after every FPSDisplay Update, once the game has written the stock text.
            /// </summary>
            internal static void AfterFpsUpdate()
                => Instance?.OnFpsUpdated();

            /// <summary>
            /// Each hook is installed on its own, so one missing method does not block the other;
            /// the return value counts the successes, from 0 to 2.
            /// </summary>
            internal static int Install(Harmony harmony, Action<string> report)
            {
                int installed = 0;
                installed += Patch(harmony, typeof(WorldMenuManager), "Update",
                    nameof(AfterManagerUpdate), report);
                // The patch name is looked up by string, so it has to match the method name in
                // Patches exactly.
                installed += Patch(harmony, typeof(FPSDisplay), "Update",
                    "AfterFpsUpdate", report);
                return installed;
            }

            /// <summary>
            /// Never throws: a method that is not found or a Harmony failure is reported and
            /// counted as 0, leaving the stock method unpatched.
            /// </summary>
            private static int Patch(Harmony harmony,
                Type type, string method, string patchName, Action<string> report)
            {
                try
                {
                    MethodInfo target = AccessTools.Method(type, method);
                    if (target == null)
                    {
                        report($"HUD hook {type.Name}.{method}: method not found; the stock HUD stays unchanged.");
                        return 0;
                    }

                    // HarmonyMethod resolves patchName on the Patches type, so the postfix has to
                    // be declared in this nested class.
                    harmony.Patch(target,
                        postfix: new HarmonyMethod(typeof(Patches), patchName));
                    return 1;
                }
                catch (Exception ex)
                {
                    report($"HUD hook {type.Name}.{method} could not be installed: {ex.Message}");
                    return 0;
                }
            }
        }

        private readonly Action<string> _report;
        private WorldMenuManager _manager;
        private Transform _overlay;
        private RectTransform _canvasRect;
        private FPSDisplay _fps;
        private TextMeshProUGUI _text;
        /// <summary>
        /// Set after one hierarchy report and cleared only by a successful bind, so a mismatching
        /// overlay is reported once rather than every frame.
        /// </summary>
        private bool _missingLogged;
        /// <summary>
        /// Once a measured placement succeeds, later failed measurements keep that position instead
        /// of snapping back to the fallback corner.
        /// </summary>
        private bool _placed;
        private bool _placementReported;
        private bool _placementLogged;
        private float _nextRefresh;
        /// <summary>
        /// Four-corner buffer for GetWorldCorners, allocated once so each refresh does not create a
        /// new Il2Cpp array.
        /// </summary>
        private readonly Il2CppStructArray<Vector3> _corners = new Il2CppStructArray<Vector3>(4);
        /// <summary>
        /// Last text written to the rows, compared ordinally to skip writes that would not change
        /// anything.
        /// </summary>
        private string _writtenRows = "";
        /// <summary>
        /// The stock text before decoration and the text produced from it; together they let
        /// RepairStockFps recognise its own output.
        /// </summary>
        private string _lastStock = "";
        private string _lastDecorated = "";

        internal string Status { get; private set; } = "not bound";

        internal TabStatusHud(Action<string> report)
        {
            _report = report;
        }

        private void Bind(WorldMenuManager manager)
        {
            if (manager == null) return;
            _manager = manager;

            Transform overlay;
            // Reading the overlay can throw when the native object is gone; that is treated the
            // same as having no overlay.
            try { overlay = manager.detailsOverlay; }
            catch { return; }            // nothing to bind to
            if (overlay == null)
                return;

            // Returns early only after a fully successful bind; a bind that failed leaves _text or
            // _fps null, so it is retried on the next manager update.
            if (overlay == _overlay && _text != null && _fps != null)
                return;                  // same overlay: nothing changed

            Rebind(overlay);
        }

        /// <summary>
        /// Destroys the previous rows and resets all per-overlay state before measuring, so nothing
        /// from an old overlay leaks into the new one.
        /// </summary>
        private void Rebind(Transform overlay)
        {
            DestroyInjected();
            _overlay = overlay;
            _canvasRect = null;
            _fps = null;
            _text = null;
            _writtenRows = "";
            _lastStock = "";
            _lastDecorated = "";
            _nextRefresh = 0f;
            _placed = false;
            _placementReported = false;
            _placementLogged = false;

            try
            {
                // ResolveViewRect reads _overlay, so it has to run after _overlay is assigned
                // above.
                _canvasRect = ResolveViewRect();
                // Inactive children are included because the overlay's children may be inactive
                // while TAB is not held.
                FPSDisplay fps = overlay.GetComponentInChildren<FPSDisplay>(true);
                TMP_Text stock = fps != null ? fps.textField : null;
                if (fps == null || stock == null)
                {
                    ReportMissingHierarchy(overlay, fps != null);
                    return;                  // hierarchy moved: leave the stock HUD be
                }

                _fps = fps;
                _text = CreateText(overlay, stock);
                // Clearing this after a success lets a later mismatching overlay be reported
                // again.
                _missingLogged = false;
                Status = "bound";
            }
            catch (Exception ex)
            {
                // _text stays null after a failure, so the next manager update tries to bind
                // again.
                Status = "binding failed";
                _report($"could not bind the hold-TAB status rows: {ex.Message}");
            }
        }

        /// <summary>
        /// A sibling of the stock <see cref="TMP_Text"/> under the same
        /// overlay, with the same font and styling as the read-out it rides
        /// beneath. A <see cref="LayoutElement"/> with ignoreLayout keeps
        /// layout parents from moving it, so adding it cannot reflow the
        /// stock row.
        /// </summary>
        private static TextMeshProUGUI CreateText(Transform overlay, TMP_Text stock)
        {
            GameObject host = new GameObject(ObjectName);
            // The RectTransform is added before parenting, so the host joins the overlay as a UI
            // element.
            host.AddComponent<RectTransform>();
            host.transform.SetParent(overlay, false);

            LayoutElement layout = host.AddComponent<LayoutElement>();
            if (layout != null) layout.ignoreLayout = true;

            // The host starts inactive and is activated by the first refresh after placement, so
            // it never shows empty text at an unplaced spot.
            host.SetActive(false);

            TextMeshProUGUI text = host.AddComponent<TextMeshProUGUI>();
            text.font = stock.font;
            if (stock.fontSharedMaterial != null)
                text.fontSharedMaterial = stock.fontSharedMaterial;
            text.fontSize = stock.fontSize;
            text.fontStyle = stock.fontStyle;
            text.color = stock.color;
            text.outlineWidth = stock.outlineWidth;
            text.outlineColor = stock.outlineColor;
            text.characterSpacing = stock.characterSpacing;
            text.wordSpacing = stock.wordSpacing;
            text.lineSpacing = stock.lineSpacing;
            text.paragraphSpacing = stock.paragraphSpacing;
            text.margin = Vector4.zero;
            // Zero anchors, zero pivot and bottom-left alignment make the text start at the
            // anchored position and grow up and right; with wrapping off, text spills out of the
            // 1x1 starting rectangle rather than being clipped.
            text.alignment = TextAlignmentOptions.BottomLeft;
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.enableAutoSizing = false;
            text.richText = true;

            RectTransform rect = text.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.localScale = Vector3.one;
            rect.sizeDelta = Vector2.one;
            rect.anchoredPosition3D = new Vector3(HudPlacement.FallbackInset, HudPlacement.FallbackInset, 0f);
            // Being the last sibling makes it draw above the overlay's other children.
            text.transform.SetAsLastSibling();

            return text;
        }

        /// <summary>
        /// Returns true only when a measured placement was applied; each failing step hands over to
        /// ApplyFallbackPlacement with its reason and returns false.
        /// </summary>
        private bool UpdatePlacement()
        {
            TextMeshProUGUI rows = _text;
            Transform overlay = _overlay;
            TMP_Text stock = _fps != null ? _fps.textField : null;
            if (rows == null || overlay == null || stock == null)
                return false;

            RectTransform view = _canvasRect;
            // The cached view is resolved again when it is missing or has no usable size, for
            // example before the canvas has been laid out.
            if (view == null || !IsUsableView(view.rect))
                view = _canvasRect = ResolveViewRect();

            if (view == null || !IsUsableView(view.rect))
            {
                ApplyFallbackPlacement("no measurable view");
                return false;
            }

            Rect viewRect = view.rect;
            if (!TryMeasureStock(stock, view,
                    out float stockMinX, out float stockMaxX,
                    out float stockMinY, out float stockMaxY,
                    out bool glyphBounds))
            {
                ApplyFallbackPlacement("the stock counter has no measurable bounds");
                return false;
            }

            // The four gaps between the stock bounds and the view edges feed the inset, capped at
            // half the smaller view side; for a 1920x1080 view the cap is 540.
            if (!HudPlacement.TryResolveInset(
                    stockMinX - viewRect.xMin, viewRect.xMax - stockMaxX,
                    stockMinY - viewRect.yMin, viewRect.yMax - stockMaxY,
                    HudPlacement.FallbackInset,
                    Mathf.Min(viewRect.width, viewRect.height) * 0.5f,
                    out float inset))
            {
                ApplyFallbackPlacement("no usable stock margin");
                return false;
            }

            float stockHeight = stockMaxY - stockMinY;
            // The stock text height serves as the row advance; with a height of 0 and a font size
            // of 18 the advance is 18, and it never drops below 1.
            float stockAdvance = stockHeight > 0f ? stockHeight : Mathf.Max(1f, stock.fontSize);
            // Two rows are requested, matching the hold and console lines written by OnFpsUpdated.
            if (!HudPlacement.TryGetRows(
                    viewRect.xMin, viewRect.yMin, viewRect.width, viewRect.height,
                    inset, 2, stockAdvance,
                    out float rowMinX, out float rowMinY, out float rowWidth, out float rowHeight))
            {
                ApplyFallbackPlacement("no usable row rectangle");
                return false;
            }

            RectTransform overlayRect = overlay as RectTransform;
            // The row rectangle is in view space, so both corners go through world space into the
            // overlay's local space.
            Vector3 lowerLeft = overlay.InverseTransformPoint(
                view.TransformPoint(new Vector3(rowMinX, rowMinY, 0f)));
            Vector3 upperRight = overlay.InverseTransformPoint(
                view.TransformPoint(new Vector3(rowMinX + rowWidth, rowMinY + rowHeight, 0f)));
            float width = upperRight.x - lowerLeft.x;
            float height = upperRight.y - lowerLeft.y;
            if (!float.IsFinite(width) || !float.IsFinite(height)
                || !float.IsFinite(lowerLeft.x) || !float.IsFinite(lowerLeft.y))
            {
                ApplyFallbackPlacement("the view could not be mapped into the overlay");
                return false;
            }

            // With zero anchors the position is measured from the overlay's lower-left corner; for
            // an overlay rect with xMin -960, a lowerLeft.x of -940 gives an anchored x of 20. For
            // a plain Transform the local point is used as it is.
            Vector2 anchored = overlayRect != null
                ? new Vector2(
                    lowerLeft.x - overlayRect.rect.xMin,
                    lowerLeft.y - overlayRect.rect.yMin)
                : new Vector2(lowerLeft.x, lowerLeft.y);
            if (!float.IsFinite(anchored.x) || !float.IsFinite(anchored.y))
            {
                ApplyFallbackPlacement("the overlay rectangle is not finite");
                return false;
            }

            RectTransform rect = rows.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            // Each side is kept at 1 or more so the rectangle never has a zero or negative size.
            rect.sizeDelta = new Vector2(
                Mathf.Max(1f, width),
                Mathf.Max(1f, height));
            rect.anchoredPosition3D = new Vector3(anchored.x, anchored.y, 0f);

            _placed = true;
            _placementReported = false;
            ReportPlacement(view, overlay, glyphBounds,
                stockMinX - viewRect.xMin, viewRect.xMax - stockMaxX,
                stockMinY - viewRect.yMin, viewRect.yMax - stockMaxY,
                inset, rect.sizeDelta, anchored);
            return true;
        }

        private static bool IsUsableView(Rect view)
            => view.width > 0f && view.height > 0f
                && float.IsFinite(view.width) && float.IsFinite(view.height);

        /// <summary>
        /// Prefers the root canvas rectangle. Otherwise the loop keeps overwriting lastUsable while
        /// it climbs, so it returns the outermost ancestor with a usable size, and when none is
        /// found it returns the root rect even if that is unusable, which callers check.
        /// </summary>
        private RectTransform ResolveViewRect()
        {
            Transform overlay = _overlay;
            if (overlay == null)
                return null;

            Canvas ownerCanvas = overlay.GetComponentInParent<Canvas>(true);
            Canvas rootCanvas = ownerCanvas != null ? ownerCanvas.rootCanvas : null;
            RectTransform rootRect = rootCanvas != null
                ? rootCanvas.transform as RectTransform
                : null;
            if (rootRect != null && IsUsableView(rootRect.rect))
                return rootRect;

            RectTransform lastUsable = null;
            for (Transform current = overlay; current != null; current = current.parent)
            {
                if (current is RectTransform rectTransform && IsUsableView(rectTransform.rect))
                    lastUsable = rectTransform;
            }

            return lastUsable ?? rootRect;
        }

        /// <summary>
        /// Outputs the stock extent in view space. It tries the glyph bounds first (glyphs is true)
        /// and falls back to the RectTransform's four corners when those bounds are empty, not
        /// finite or throw.
        /// </summary>
        private bool TryMeasureStock(TMP_Text stock, RectTransform view,
            out float minX, out float maxX, out float minY, out float maxY, out bool glyphs)
        {
            minX = float.PositiveInfinity;
            maxX = float.NegativeInfinity;
            minY = float.PositiveInfinity;
            maxY = float.NegativeInfinity;
            glyphs = false;

            if (stock == null || view == null)
                return false;

            RectTransform stockRect = stock.rectTransform;
            if (stockRect == null)
                return false;

            try
            {
                Bounds bounds = stock.textBounds;
                if (IsUsableBounds(bounds)
                    && TryMeasureCorners(bounds.min, bounds.max, stockRect, view,
                        out minX, out maxX, out minY, out maxY))
                {
                    glyphs = true;
                    return true;
                }
            }
            catch { }

            try
            {
                stockRect.GetWorldCorners(_corners);
                // Reset because TryMeasureCorners may already have written zeros into the outputs.
                minX = minY = float.PositiveInfinity;
                maxX = maxY = float.NegativeInfinity;
                for (int i = 0; i < _corners.Length; i++)
                {
                    Vector3 local = view.InverseTransformPoint(_corners[i]);
                    if (!IsFinite(local)) return false;
                    if (local.x < minX) minX = local.x;
                    if (local.x > maxX) maxX = local.x;
                    if (local.y < minY) minY = local.y;
                    if (local.y > maxY) maxY = local.y;
                }
                // A zero-width or zero-height extent counts as unmeasurable.
                return maxX > minX && maxY > minY;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Transforms all four corners of the local box, because rotation or mirroring can make any
        /// corner the extreme one; outputs stay zero when a point is not finite.
        /// </summary>
        private static bool TryMeasureCorners(Vector3 localMin, Vector3 localMax,
            RectTransform source, RectTransform view,
            out float minX, out float maxX, out float minY, out float maxY)
        {
            Vector3 a = view.InverseTransformPoint(source.TransformPoint(
                new Vector3(localMin.x, localMin.y, 0f)));
            Vector3 b = view.InverseTransformPoint(source.TransformPoint(
                new Vector3(localMin.x, localMax.y, 0f)));
            Vector3 c = view.InverseTransformPoint(source.TransformPoint(
                new Vector3(localMax.x, localMin.y, 0f)));
            Vector3 d = view.InverseTransformPoint(source.TransformPoint(
                new Vector3(localMax.x, localMax.y, 0f)));

            minX = maxX = minY = maxY = 0f;
            if (!IsFinite(a) || !IsFinite(b) || !IsFinite(c) || !IsFinite(d))
                return false;

            minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
            maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
            minY = Mathf.Min(Mathf.Min(a.y, b.y), Mathf.Min(c.y, d.y));
            maxY = Mathf.Max(Mathf.Max(a.y, b.y), Mathf.Max(c.y, d.y));
            return maxX > minX && maxY > minY;
        }

        private static bool IsUsableBounds(Bounds bounds)
            => float.IsFinite(bounds.center.x) && float.IsFinite(bounds.center.y)
                && float.IsFinite(bounds.size.x) && float.IsFinite(bounds.size.y)
                && bounds.size.x > 0f && bounds.size.y > 0f;

        private static bool IsFinite(Vector3 value)
            => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

        /// <summary>
        /// Puts the rows 1x1 at the fallback inset from the overlay's lower-left. It leaves a
        /// measured placement alone and reports the problem only once per bind.
        /// </summary>
        private void ApplyFallbackPlacement(string reason)
        {
            TextMeshProUGUI rows = _text;
            if (rows == null || _placed)
                return;

            RectTransform rect = rows.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.zero;
            rect.pivot = Vector2.zero;
            rect.sizeDelta = Vector2.one;
            rect.anchoredPosition3D = new Vector3(HudPlacement.FallbackInset, HudPlacement.FallbackInset, 0f);

            if (_placementReported)
                return;

            _placementReported = true;
            _report(
                $"the hold-TAB status rows could not be measured ({reason}); " +
                "they use the fallback margin. The stock HUD is unaffected.");
        }

        private void ReportPlacement(RectTransform view, Transform overlay,
            bool glyphBounds,
            float left, float right, float bottom, float top,
            float inset, Vector2 size, Vector2 anchored)
        {
            // Logs at most once per bind, on the first successful placement.
            if (_placementLogged)
                return;

            _placementLogged = true;
            Rect viewRect = view.rect;
            Log.LogInfo(
                $"hold-TAB status rows placed: view={view.name} {viewRect.width:F0}x{viewRect.height:F0}, " +
                $"overlay='{overlay.name}' ({(overlay is RectTransform ? "RectTransform" : "Transform")}), " +
                $"stock={(glyphBounds ? "glyph" : "rect")} gaps=({left:F1},{right:F1},{bottom:F1},{top:F1}), " +
                $"inset={inset:F1}, size={size.x:F1}x{size.y:F1}, anchored=({anchored.x:F1}, {anchored.y:F1})");
        }

        private void DestroyInjected()
        {
            if (_text == null)
                return;

            // A failure to destroy is ignored and the reference is dropped regardless, so a new
            // text can be created on the next bind.
            try { UnityEngine.Object.Destroy(_text.gameObject); }
            catch { }
            _text = null;
        }

        /// <summary>
        /// Runs after every FPSDisplay update. It decorates the stock text on every call, but
        /// rebuilds and places the rows only when the throttle allows.
        /// </summary>
        private void OnFpsUpdated()
        {
            TextMeshProUGUI rows = _text;
            FPSDisplay fps = _fps;
            if (rows == null || fps == null)
                return;

            try
            {
                // `textField` is the `TMP_Text` FPSDisplay writes each frame.
                TMP_Text stockField = fps.textField;
                if (stockField == null)
                    return;

                // Placed before the throttle because the game writes the stock text each frame, so
                // the decoration has to be applied again each frame.
                RepairStockFps(stockField);

                // A throttled refresh: the rows and their placement are
                // rebuilt at most every RefreshSeconds.
                float now = Time.unscaledTime;
                if (now < _nextRefresh)
                    return;
                _nextRefresh = now + RefreshSeconds;

                RenderCoordinator coordinator = Plugin.Instance?.Coordinator;
                if (coordinator == null)
                {
                    // Without a coordinator the rows are emptied once and then left alone.
                    if (_writtenRows.Length > 0)
                    {
                        _writtenRows = "";
                        rows.text = "";
                    }
                    return;
                }

                coordinator.BuildHudText(out string hold, out string console);
                string rowsText = $"{hold}\n{console}";

                UpdatePlacement();

                if (!rows.gameObject.activeSelf)
                    rows.gameObject.SetActive(true);

                // Writes when the text changed or something else overwrote the field; otherwise
                // the TMP text is not reassigned.
                if (!string.Equals(rowsText, _writtenRows, StringComparison.Ordinal)
                    || !string.Equals(rows.text, rowsText, StringComparison.Ordinal))
                {
                    _writtenRows = rowsText;
                    rows.text = rowsText;
                }
            }
            catch (Exception ex)
            {
                string message = $"the hold-TAB status rows could not refresh: {ex.Message}";
                // The message also serves as a dedupe key through Status, so a failure repeating
                // every refresh is reported once.
                if (!string.Equals(Status, message, StringComparison.Ordinal))
                {
                    Status = message;
                    _report(message);
                }
            }
        }

        /// <summary>
        /// If the field still holds the last decorated text, the game did not rewrite it, so the
        /// remembered original is decorated again and decorations do not stack; with stock S
        /// decorated to D, seeing D again decorates S rather than D.
        /// </summary>
        private void RepairStockFps(TMP_Text stockField)
        {
            // When the field still holds the last decorated text, decorate
            // the remembered stock text again instead of the decorated one.
            string current = stockField.text ?? "";
            string source = string.Equals(current, _lastDecorated, StringComparison.Ordinal)
                && _lastStock.Length > 0
                    ? _lastStock
                    : current;

            RenderCoordinator coordinator = Plugin.Instance?.Coordinator;
            if (coordinator == null)
            {
                // With no coordinator the undecorated text is put back and the remembered pair is
                // forgotten.
                if (!string.Equals(source, current, StringComparison.Ordinal))
                    stockField.text = source;
                _lastStock = "";
                _lastDecorated = "";
                return;
            }

            string decorated = coordinator.DecorateStockFps(source);
            _lastStock = source;
            _lastDecorated = decorated;
            // Skips the write when the field already shows the decorated text.
            if (!string.Equals(current, decorated, StringComparison.Ordinal))
                stockField.text = decorated;
        }

        private void ReportMissingHierarchy(Transform overlay, bool hasDisplay)
        {
            if (_missingLogged)
                return;

            _missingLogged = true;
            StringBuilder children = new StringBuilder();
            // Lists at most 12 child names so the report stays short on large overlays.
            int shown = Math.Min(overlay.childCount, 12);
            for (int i = 0; i < shown; i++)
            {
                if (i > 0) children.Append(", ");
                children.Append(overlay.GetChild(i).name);
            }

            _report(
                $"the hold-TAB details overlay does not match the expected hierarchy " +
                $"(FPSDisplay={(hasDisplay ? "present" : "missing")}, " +
                $"stock text={(hasDisplay ? "missing" : "n/a")}); children=[{children}]. " +
                "The stock HUD is kept unchanged.");
        }

        /// <summary>
        /// Destroys the injected rows and drops the overlay references and placement flags; a later
        /// Bind builds everything again through Rebind.
        /// </summary>
        internal void Dispose()
        {
            DestroyInjected();
            _fps = null;
            _overlay = null;
            _canvasRect = null;
            _manager = null;
            _placed = false;
            _placementReported = false;
            _placementLogged = false;
        }
    }
}
