/*
 * Adds extra settings pages to the game's settings menu by cloning the Graphics category page,
 * replacing its rows with freshly bound clones, and inserting one tab per page into the stock tab
 * column. Harmony postfixes on SettingsMenu Start, OnEnable, OnDisable and SwapToCatagory build,
 * re-place, hide and re-check the panel, while prefixes on SettingsRow actions send arrow, select,
 * cycle and refresh input for owned rows to this panel instead of the game. Static dictionaries
 * keyed by Unity instance IDs map menus, rows, sliders and host components back to their panel,
 * and lookups re-check the stored object before trusting an entry. A build waits until the menu
 * has run Start, assembles everything under an inactive staging object, and either completes or
 * disposes everything it made, with the failure remembered per menu until Start or OnEnable clears
 * it. Slider rows only preview while dragged and write their config entry on pointer-up, deselect,
 * move, show, hide or dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BigScale.Core;
using Object = UnityEngine.Object;

namespace BigScale;

/// <summary>
/// The Upscaling category, built on a clone of the game's own "Graphics" category page, plus one
/// page per Neural Rendering schema page when that feature is enabled. Each page gets its own tab,
/// placed directly after the Graphics tab inside the stock category column.
/// </summary>
internal sealed partial class SettingsPanel
{
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BigScale.Panel");
    /// <summary>
    /// Cloned row instance ID to owning panel. TryHandle reads it, so the SettingsRow prefixes take
    /// over exactly the rows registered here; every release path removes an entry only when it
    /// still points at the releasing panel.
    /// </summary>
    private static readonly Dictionary<int, SettingsPanel> PanelsByRow = new();
    /// <summary>
    /// One panel per menu instance ID. ForMenu removes entries whose panel is null, disposed or
    /// bound to a different menu object, so a stale entry never survives a lookup.
    /// </summary>
    private static readonly Dictionary<int, SettingsPanel> PanelsByMenu = new();
    /// <summary>
    /// PanelHost component ID to panel, so the host's OnDestroy can dispose the panel without
    /// having to look the menu up.
    /// </summary>
    private static readonly Dictionary<int, SettingsPanel> PanelsByHost = new();
    /// <summary>
    /// Slider instance ID to its binding. The slider commit hooks receive only the Selectable, so
    /// this is how they find the binding and its owning panel.
    /// </summary>
    private static readonly Dictionary<int, RowBinding> SliderBindings = new();

    // Menus that have reached Start, and menus whose build failed (not retried until Start or
    // OnEnable runs again).
    private static readonly Dictionary<int, SettingsMenu> StartedMenus = new();
    /// <summary>
    /// Failure text per menu ID. While an entry exists Ensure returns null at once instead of
    /// rebuilding on every call; AfterStart and AfterEnable remove it to allow one more attempt.
    /// </summary>
    private static readonly Dictionary<int, string> BuildFailures = new();
    /// <summary>
    /// Object names and tab label used by the primary page; neural pages take theirs from their
    /// schema page instead.
    /// </summary>
    private const string CategoryObjectName = "BigScale.Category";
    private const string SettingsObjectName = "BigScale.Settings";
    private const string CategoryLabel = "Upscaling";

    private readonly SettingsMenu _menu;
    private readonly List<Page> _pages = new();
    /// <summary>
    /// The primary page is always _pages[0]. These forwarding properties are usable only after
    /// BuildPage has added it, because indexing an empty list throws.
    /// </summary>
    private Page Primary => _pages[0];
    private SettingsCatagory _category => Primary.Category;
    private SettingsRow[] _navigation => Primary.Navigation;
    private SettingsRow[] _all => Primary.All;
    private List<RowBinding> _bindings => Primary.Bindings;
    private GameObject _cloneRoot => Primary.CloneRoot;
    private GameObject _categoryButton { get => Primary.CategoryButton; set => Primary.CategoryButton = value; }
    private CategorySnapshot _categoryButtonSnapshot { get => Primary.ButtonSnapshot; set => Primary.ButtonSnapshot = value; }
    private bool _localisationStripped { get => Primary.LocalisationStripped; set => Primary.LocalisationStripped = value; }
    /// <summary>
    /// Bindings of the five fixed primary rows, looked up by schema key once the primary page
    /// exists. HandleDirection and Refresh identify rows by comparing against these.
    /// </summary>
    private RowBinding _enabledRow;
    private RowBinding _upscalerRow;
    private RowBinding _modeRow;
    private RowBinding _frameGenerationRow;
    private RowBinding _frameMultiplierRow;
    /// <summary>
    /// VR state last applied to navigation. UpdateControlAvailability compares it with
    /// VrState.Active and rebuilds navigation only when the two differ.
    /// </summary>
    private bool _vrLocked;
    /// <summary>
    /// The Graphics entry of _categoryOrder, found by native identity. ApplyCategoryLayout inserts
    /// the page tabs directly after its position in the sorted column.
    /// </summary>
    private CategorySnapshot _graphicsSnapshot;
    /// <summary>
    /// The smallest RectTransform that contains every stock tab; all measurements and shifts are
    /// expressed in its local space. Null means the column is not owned, and ApplyCategoryLayout
    /// then does nothing.
    /// </summary>
    private RectTransform _categoryParent;
    /// <summary>
    /// Snapshots of the column's tabs sorted from top to bottom, captured before anything is moved
    /// so every layout pass can start from the original geometry.
    /// </summary>
    private readonly List<CategorySnapshot> _categoryOrder = new();
    /// <summary>
    /// Layout groups found between the tabs and the shared column, with their original enabled
    /// state, so they can be switched off while the column is owned and put back on release.
    /// </summary>
    private readonly List<LayoutGroupSnapshot> _layoutGroups = new();
    private bool _categoryLayoutOwned;
    private bool _categoryLayoutFailureLogged;
    private string _categoryLayoutFailure = "";
    /// <summary>
    /// Diagnostic IDs that only appear in the build log line; ReleaseCategoryColumn resets them to
    /// zero.
    /// </summary>
    private int _columnId;
    private int _graphicsParentId;
    private bool _distinctTabParents;
    /// <summary>
    /// True while Refresh runs. It stops re-entry through the BeforeRefresh hook and makes the
    /// slider listener ignore value changes made during a refresh.
    /// </summary>
    private bool _refreshing;
    private bool _disposed;

    private ModSettings Settings => Plugin.Instance.Settings;
    private RenderCoordinator Coordinator => Plugin.Instance.Coordinator;

    private SettingsPanel(SettingsMenu menu)
    {
        _menu = menu;
    }

    internal static SettingsPanel ForMenu(SettingsMenu menu)
    {
        // A menu that was never built or whose entry went stale yields null; stale entries are
        // removed here so later calls see a clean map.
        if (menu == null) return null;
        var id = menu.GetInstanceID();
        if (!PanelsByMenu.TryGetValue(id, out var panel) || panel == null)
        {
            PanelsByMenu.Remove(id);
            return null;
        }

        if (panel._disposed || panel._menu != menu)
        {
            PanelsByMenu.Remove(id);
            return null;
        }

        return panel;
    }

    internal bool IsVisible
    {
        get
        {
            // The panel counts as visible when any one of its pages is active in the hierarchy,
            // not just the primary page.
            if (_disposed) return false;
            foreach (var page in _pages)
                if (page.Category != null && page.Category.gameObject.activeInHierarchy) return true;
            return false;
        }
    }

    internal static bool AnyVisible
    {
        get
        {
            // True when any registered, live panel has a visible page; null and disposed entries
            // are skipped.
            foreach (var panel in PanelsByMenu.Values)
                if (panel != null && !panel._disposed && panel.IsVisible) return true;
            return false;
        }
    }

    private static bool HasStarted(SettingsMenu menu)
    {
        // Requires both the ID and the stored object to match, so an ID recorded for another menu
        // object does not count as started.
        if (menu == null) return false;
        var id = menu.GetInstanceID();
        return StartedMenus.TryGetValue(id, out var started) && started == menu;
    }

    /// <summary>Builds the category once, on demand. Returns null if the menu has no usable category.</summary>
    internal static SettingsPanel Ensure(SettingsMenu menu)
    {
        if (menu == null) return null;
        // Only menus that have reached Start are built.
        if (!HasStarted(menu)) return null;

        // The order matters: an existing panel is returned before the failure cache is consulted,
        // and a cached failure stops a rebuild until Start or OnEnable clears it.
        var id = menu.GetInstanceID();
        var existing = ForMenu(menu);
        if (existing != null) return existing;

        if (BuildFailures.ContainsKey(id)) return null;

        SettingsPanel built = null;
        string failure;
        try
        {
            built = Build(menu, out failure);
        }
        catch (Exception e)
        {
            failure = "build threw " + e.GetType().Name + ": " + e.Message;
        }

        // A null result from either a thrown exception or a reported failure is cached, so the
        // error is logged once per attempt rather than on every call.
        if (built == null)
        {
            BuildFailures[id] = failure;
            Log.LogError("Could not build the Upscaling settings category: " + failure);
            return null;
        }

        // One host per menu, so OnDestroy can dispose the panel whatever happens to the menu.
        if (menu.GetComponent<PanelHost>() == null)
        {
            try
            {
                // The host is added to the menu's own GameObject, so its OnDestroy runs when the
                // menu is destroyed.
                var host = menu.gameObject.AddComponent<PanelHost>();
                PanelsByHost[host.GetInstanceID()] = built;
            }
            catch (Exception e)
            {
                // The category still works without the host; only destruction cleanup is lost.
                Log.LogWarning("Could not attach the BigScale settings panel host: " + e.Message);
            }
        }

        // The panel is registered even when the host could not be attached.
        PanelsByMenu[id] = built;
        return built;
    }

    /// <summary>
    /// Turns BuildCore's tuple into a panel and an out failure text; a null failure is replaced
    /// with a generic message so callers always have something to log.
    /// </summary>
    private static SettingsPanel Build(SettingsMenu menu, out string failure)
    {
        var built = BuildCore(menu);
        if (built.Panel != null)
        {
            failure = "";
            return built.Panel;
        }

        failure = built.Failure ?? "the category could not be built";
        return null;
    }

    private static (SettingsPanel Panel, string Failure) BuildCore(SettingsMenu menu)
    {
        // Each precondition is checked before anything is cloned, so a rejected menu leaves no
        // objects behind. A Graphics page with fewer than four rows is refused outright.
        var source = menu.catagoryGraphics;
        if (source == null)
            return (null, "the graphics settings category is missing");

        var sourceRows = source.rows;
        if (sourceRows == null || sourceRows.Length < 4)
            return (null, $"the graphics category has {sourceRows?.Length ?? 0} rows; at least 4 are needed");

        if (source.catagoryButton == null)
            return (null, "the graphics category button is missing");

        if (source.transform.parent == null)
            return (null, "the graphics category has no parent container");

        // Templates are chosen from the graphics page's own shape: an options row has arrows and a
        // "Variable" label but no slider; a slider row has a slider and a value label.
        SettingsRow optionsTemplate = null;
        // The first matching row wins for each template, and one row may serve as neither. The
        // slider template is optional: only neural slider rows need it.
        SettingsRow sliderTemplate = null;
        foreach (var row in sourceRows)
        {
            if (row == null) continue;
            // An options template needs both arrows, no slider, and a "Variable" child whose text
            // resolves to exactly one TMP_Text.
            if (optionsTemplate == null && row.slider == null && row.leftButton != null && row.rightButton != null
                && HasResolvableTmp(row.transform, "Variable"))
                optionsTemplate = row;
            if (sliderTemplate == null && row.slider != null
                && (HasResolvableTmp(row.transform, "VariableDisplay") || row.sliderLabel != null))
                sliderTemplate = row;
        }

        if (optionsTemplate == null)
            return (null, "the graphics category has no options row with a Variable label");

        // A detached, inactive sibling so the clone finishes building before it can appear or Start.
        GameObject staging = null;
        // Both are captured by Cleanup, so every failure path below can dispose the half-built
        // panel and destroy the staging object with whatever clones still sit under it.
        SettingsPanel panel = null;

        void Cleanup()
        {
            try { panel?.Dispose(); }
            catch (Exception e) { Log.LogWarning("Could not clean up a failed BigScale settings panel build: " + e.Message); }
            if (staging != null) Object.Destroy(staging);
        }

        try
        {
            staging = new GameObject("BigScale.Staging");
            staging.SetActive(false);
            // Placed beside the Graphics page with local values kept, so clones built under it
            // live in the same hierarchy branch they are later moved into.
            staging.transform.SetParent(source.transform.parent, false);

            panel = new SettingsPanel(menu);
            // A null neural page selects the primary Upscaling schema; a failed primary page fails
            // the whole build.
            var primary = BuildPage(panel, source, staging.transform, optionsTemplate,
                sliderTemplate, null);
            if (primary.Page == null)
            {
                Cleanup();
                return (null, primary.Failure);
            }

            panel._pages.Add(primary.Page);

            // Neural Rendering adds one page per schema page; a page that fails is skipped and
            // leaves the primary page untouched.
            if (panel.Settings.DLSS5Enabled.Value)
                foreach (var neuralPage in NeuralRenderingSchema.Pages)
                {
                    // A neural page that fails is logged and left out, so the panel can end up
                    // with fewer pages than the schema lists.
                    var built = BuildPage(panel, source, staging.transform, optionsTemplate,
                        sliderTemplate, neuralPage);
                    if (built.Page != null) panel._pages.Add(built.Page);
                    else
                        Log.LogWarning($"Could not build the {neuralPage.Label} settings category: {built.Failure}");
                }

            // All five keys must exist in the primary page; a missing key throws
            // KeyNotFoundException, which the catch below turns into a failed build.
            var primaryPage = panel._pages[0];
            panel._enabledRow = primaryPage.BindingsByKey[SettingsPanelSchema.EnabledKey];
            panel._upscalerRow = primaryPage.BindingsByKey[SettingsPanelSchema.UpscalerKey];
            panel._modeRow = primaryPage.BindingsByKey[SettingsPanelSchema.ModeKey];
            panel._frameGenerationRow = primaryPage.BindingsByKey[SettingsPanelSchema.FrameGenerationKey];
            panel._frameMultiplierRow = primaryPage.BindingsByKey[SettingsPanelSchema.FrameMultiplierKey];
            // Taking over the column may drop extra pages that do not fit or whose tab cannot be
            // created, so _pages can shrink here.
            if (!panel.TryOwnCategoryColumn(source, staging.transform, out var ownershipFailure))
            {
                Cleanup();
                return (null, ownershipFailure);
            }

            // Rows are reparented only after the category column has been validated.
            foreach (var page in panel._pages)
                foreach (var row in page.Bindings)
                {
                    // Rows were created directly under the staging object, not the page; here they
                    // move into each page's row list and are switched on.
                    row.Row.transform.SetParent(page.RowParent, false);
                    row.Row.gameObject.SetActive(true);
                }
            // Clone roots leave staging for the Graphics page's parent but stay inactive from
            // BuildPage, so a page appears only when Show activates it.
            foreach (var page in panel._pages)
                if (page.CloneRoot != null) page.CloneRoot.transform.SetParent(source.transform.parent, false);
            // Setting staging to null stops the catch's Cleanup from destroying it a second time
            // if logging throws.
            Object.Destroy(staging);
            staging = null;
            Log.LogInfo($"{primaryPage.Label} settings category built from {primaryPage.All.Length} bound rows " +
                $"(menu id={menu.GetInstanceID()}, column id={panel._columnId}, " +
                $"graphics tab parent id={panel._graphicsParentId}, " +
                $"distinct tab parents={(panel._distinctTabParents ? "yes" : "no")}).");
            // Extra pages are logged separately, since only the primary page's line carries the
            // tab-parent diagnostics.
            for (var extra = 1; extra < panel._pages.Count; extra++)
                Log.LogInfo($"{panel._pages[extra].Label} settings category built from {panel._pages[extra].All.Length} bound rows " +
                    $"(menu id={menu.GetInstanceID()}, column id={panel._columnId}).");

            return (panel, null);
        }
        catch (Exception e)
        {
            Cleanup();
            return (null, "build threw " + e.GetType().Name + ": " + e.Message);
        }
    }

    private static (Page Page, string Failure) BuildPage(SettingsPanel panel,
        SettingsCatagory source, Transform staging, SettingsRow optionsTemplate,
        SettingsRow sliderTemplate, NeuralRenderingPage? neural)
    {
        GameObject cloneRoot = null;
        Page page = null;

        // Unregisters the rows this panel has already bound on the rejected page.
        void ReleaseRows()
        {
            // Nothing is released before the Page object exists, because no row has been
            // registered yet at that point.
            if (page == null) return;
            foreach (var bound in page.Bindings)
            {
                var boundRow = bound.Row;
                if (boundRow == null) continue;
                try
                {
                    var id = boundRow.GetInstanceID();
                    // Only this panel's own registrations are removed; a row ID owned by another
                    // panel is left alone.
                    if (PanelsByRow.TryGetValue(id, out var owner) && ReferenceEquals(owner, panel))
                        PanelsByRow.Remove(id);
                    UnregisterSlider(bound);
                    ClearListeners(boundRow.leftButton);
                    ClearListeners(boundRow.rightButton);
                    ClearListeners(boundRow.slider);
                }
                catch { }
            }
        }

        (Page Page, string Failure) Reject(string reason)
        {
            // Rows are released first and then the cloned page is destroyed, which also destroys
            // any rows already created under it.
            ReleaseRows();
            if (cloneRoot != null)
                try { Object.Destroy(cloneRoot); }
                catch { }
            return (null, reason);
        }

        try
        {
            // Cloned under the inactive staging object and then deactivated itself, so it stays
            // inactive even after it is moved out of staging.
            cloneRoot = Object.Instantiate(source.gameObject, staging);
            cloneRoot.name = neural?.SettingsObjectName ?? SettingsObjectName;
            cloneRoot.SetActive(false);

            var category = cloneRoot.GetComponent<SettingsCatagory>();
            if (category == null)
                return Reject("the cloned category lost its SettingsCatagory component");

            // Remove the source rows so the new category can own an empty, identically drawn list.
            var sourceRows = category.rows;
            // The clone must reproduce at least one row with a parent, because that parent becomes
            // the container for the new rows.
            if (sourceRows == null || sourceRows.Length == 0 || sourceRows[0] == null)
                return Reject("the cloned category did not reproduce its rows");

            var rowParent = sourceRows[0].transform.parent;
            // The row container must lie inside the clone, otherwise deleting and adding rows
            // would touch the live Graphics page.
            if (rowParent == null || !rowParent.IsChildOf(cloneRoot.transform))
                return Reject("the cloned category's rows are not its own children");

            foreach (var row in sourceRows)
                if (row != null)
                {
                    // Every cloned row must share that one container; a single row elsewhere
                    // rejects the page before anything more is destroyed.
                    if (!row.transform.IsChildOf(cloneRoot.transform) || row.transform.parent != rowParent)
                        return Reject("a cloned category row points outside the cloned page");
                    // Destroy takes effect only at the end of the frame, so each row is also
                    // deactivated to vanish at once.
                    row.gameObject.SetActive(false);
                    Object.Destroy(row.gameObject);
                }

            page = new Page
            {
                Label = neural?.Label ?? CategoryLabel,
                ObjectName = neural?.CategoryObjectName ?? CategoryObjectName,
                Category = category,
                RowParent = rowParent,
                CloneRoot = cloneRoot,
            };

            if (neural == null)
            {
                // The primary page uses the options template for every row, whatever the row's
                // purpose.
                foreach (var schema in SettingsPanelSchema.Rows)
                {
                    var binding = CreateBinding(optionsTemplate, staging, schema.Key,
                        schema.Caption, true, out var failure);
                    if (binding == null) return Reject(failure);
                    page.Bindings.Add(binding);
                    page.BindingsByKey[schema.Key] = binding;
                }
            }
            else
            {
                var missingSliderScaffolding = false;
                foreach (var schema in neural.Value.Rows)
                {
                    // Without a slider template, slider rows are skipped and the warning is logged
                    // once per page rather than once per row.
                    if (schema.Kind == NeuralRenderingRowKind.Slider && sliderTemplate == null)
                    {
                        if (!missingSliderScaffolding)
                        {
                            missingSliderScaffolding = true;
                            Log.LogWarning("the graphics category has no slider row; " + neural.Value.Label + " sliders are unavailable");
                        }
                        continue;
                    }

                    // Slider rows bind their value to "VariableDisplay" or sliderLabel; every
                    // other kind uses the options shape and "Variable" or arrayLabel.
                    var template = schema.Kind == NeuralRenderingRowKind.Slider
                        ? sliderTemplate : optionsTemplate;
                    var optionsShape = schema.Kind != NeuralRenderingRowKind.Slider;
                    var binding = CreateBinding(template, staging, schema.Key, schema.Caption,
                        optionsShape, out var failure);
                    if (binding == null) return Reject(failure);
                    page.Bindings.Add(binding);
                    page.BindingsByKey[schema.Key] = binding;
                    // Maps the row's instance ID to its schema row; configuration, navigation,
                    // refresh and input dispatch all look neural rows up here.
                    page.NeuralByRow[binding.Row.GetInstanceID()] = schema;
                }
            }

            var allRows = new List<SettingsRow>(page.Bindings.Count);
            var navigationRows = new List<SettingsRow>(page.Bindings.Count);
            foreach (var binding in page.Bindings)
            {
                allRows.Add(binding.Row);
                // Status rows are in All, so they are shown, but not in Navigation, so they cannot
                // be reached. With Enabled, Preset, Strength and Status rows, All holds four and
                // Navigation three.
                if (neural == null || !page.NeuralByRow.TryGetValue(binding.Row.GetInstanceID(), out var schema)
                    || schema.Kind != NeuralRenderingRowKind.Status)
                    navigationRows.Add(binding.Row);
            }
            page.All = allRows.ToArray();
            page.Navigation = navigationRows.ToArray();
            // Configure runs first for every row; the slider and status setup then override parts
            // of it, hiding arrows and rebuilding allSelectables.
            foreach (var binding in page.Bindings)
            {
                panel.Configure(binding);
                if (neural != null && page.NeuralByRow.TryGetValue(binding.Row.GetInstanceID(), out var schema))
                {
                    if (schema.Kind == NeuralRenderingRowKind.Slider)
                        panel.ConfigureNeuralSlider(binding, schema);
                    else if (schema.Kind == NeuralRenderingRowKind.Status)
                        panel.ConfigureNeuralStatus(binding);
                }
            }

            // The clone's row list is replaced so the game's page code sees only the bound rows,
            // in schema order.
            category.rows = new Il2CppReferenceArray<SettingsRow>(page.All);
            return (page, "");
        }
        catch (Exception e)
        {
            return Reject("build threw " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Transform.Find with a plain name searches direct children only. The text counts when it sits
    /// on the node itself or when exactly one TMP_Text exists below it; zero or several is
    /// ambiguous and fails.
    /// </summary>
    private static bool HasResolvableTmp(Transform row, string name)
    {
        var node = row != null ? row.Find(name) : null;
        if (node == null) return false;
        if (node.GetComponent<TMPro.TMP_Text>() != null) return true;
        return node.GetComponentsInChildren<TMPro.TMP_Text>(true).Length == 1;
    }

    // ---- bindings ------------------------------------------------------------------------------

    private static RowBinding CreateBinding(SettingsRow template, Transform parent, string name,
        string caption, bool optionsShape, out string failure)
    {
        // The row is cloned inactive under the given parent; if binding fails, the clone is
        // destroyed and the failure text explains why.
        failure = "";
        var row = CreateRow(template, parent, name);
        if (row == null)
        {
            failure = name + ": the row template could not be cloned";
            return null;
        }

        if (!TryBindRow(row, caption, optionsShape ? "Variable" : "VariableDisplay", optionsShape,
                out var binding, out failure))
        {
            Object.Destroy(row.gameObject);
            return null;
        }

        return binding;
    }

    /// <summary>
    /// The clone is named after the schema key and starts inactive; it returns null when the parent
    /// or template is null or the clone has no SettingsRow.
    /// </summary>
    private static SettingsRow CreateRow(SettingsRow template, Transform parent, string name)
    {
        if (template == null || parent == null) return null;
        var clone = Object.Instantiate(template.gameObject, parent);
        clone.name = name;
        clone.SetActive(false);
        return clone.GetComponent<SettingsRow>();
    }

    /// <summary>
    /// Resolves the caption and value texts on the cloned row, preferring named child nodes and
    /// falling back to the row's own label references. Both must lie inside the row and must be
    /// different objects, otherwise writes would go to another object or overwrite each other.
    /// </summary>
    private static bool TryBindRow(SettingsRow row, string caption, string valueNodeName, bool optionsShape,
        out RowBinding binding, out string failure)
    {
        binding = null;
        failure = "";
        var rowTransform = row.transform;

        TMPro.TMP_Text title = null;
        var titleNode = rowTransform.Find("Title");
        if (titleNode != null) title = titleNode.GetComponent<TMPro.TMP_Text>();
        // The fallback is used only when row.title lies inside this row, because a clone can still
        // reference objects outside itself.
        if (title == null && row.title != null && BelongsTo(row, row.title.transform))
            title = row.title.textElement;
        if (title == null)
        {
            failure = row.name + ": no Title TMP_Text was found on the cloned row";
            return false;
        }
        if (!BelongsTo(row, title.transform))
        {
            failure = row.name + ": the Title TMP_Text belongs to another object";
            return false;
        }

        TMPro.TMP_Text value = null;
        var valueNode = rowTransform.Find(valueNodeName);
        if (valueNode != null)
        {
            value = valueNode.GetComponent<TMPro.TMP_Text>();
            // Only options rows may take a single TMP_Text child of the node; slider rows need the
            // text on the node itself or on sliderLabel.
            if (value == null && optionsShape)
            {
                var children = valueNode.GetComponentsInChildren<TMPro.TMP_Text>(true);
                if (children.Length > 1)
                {
                    failure = $"{row.name}: {valueNodeName} has {children.Length} TMP_Text children";
                    return false;
                }
                if (children.Length == 1) value = children[0];
            }
        }
        if (value == null)
        {
            // Options rows fall back to arrayLabel and slider rows to sliderLabel, under the same
            // inside-the-row rule.
            var label = optionsShape ? row.arrayLabel : row.sliderLabel;
            if (label != null && BelongsTo(row, label.transform))
                value = label.textElement;
        }
        if (value == null)
        {
            failure = row.name + ": no " + valueNodeName + " TMP_Text was found on the cloned row";
            return false;
        }
        if (!BelongsTo(row, value.transform))
        {
            failure = row.name + ": the " + valueNodeName + " TMP_Text belongs to another object";
            return false;
        }
        // A caption and value on the same TMP_Text would make Refresh overwrite one with the
        // other.
        if (title == value)
        {
            failure = row.name + ": the caption and value resolve to the same TMP_Text";
            return false;
        }

        binding = new RowBinding { Row = row, Caption = title, Value = value, CaptionText = caption };
        return true;
    }

    /// <summary>
    /// True for the row's own transform or any descendant of it.
    /// </summary>
    private static bool BelongsTo(SettingsRow row, Transform candidate)
        => candidate == row.transform || candidate.IsChildOf(row.transform);

    private sealed class RowBinding
    {
        public SettingsRow Row;
        public TMPro.TMP_Text Caption;
        public TMPro.TMP_Text Value;
        public string CaptionText = "";
        public SettingsPanel Owner;
        /// <summary>
        /// Slider state: the config entry to commit to, the last previewed value, and whether that
        /// preview still waits to be written.
        /// </summary>
        public ConfigEntry<float> SliderEntry;
        public float SliderPreview;
        public bool SliderPending;
    }

    /// <summary>One cloned settings page with its own category tab and bound rows.</summary>
    private sealed class Page
    {
        /// <summary>
        /// Label appears in logs and tab naming; ObjectName is the tab's object name.
        /// </summary>
        public string Label = "";
        public string ObjectName = "";
        public SettingsCatagory Category;
        public Transform RowParent;
        public GameObject CloneRoot;
        public GameObject CategoryButton;
        public UnityEngine.UI.Selectable ButtonSelectable;
        /// <summary>
        /// Native pointer of this page's tab entry in the menu's buttonList, or zero when none;
        /// RemoveButtonEntry matches entries by it and zeroes it.
        /// </summary>
        public IntPtr ButtonPointer;
        public CategorySnapshot ButtonSnapshot;
        public List<RowBinding> Bindings = new();
        public Dictionary<string, RowBinding> BindingsByKey = new();
        /// <summary>
        /// Navigation is the reachable subset of All; status rows appear only in All.
        /// </summary>
        public SettingsRow[] Navigation = Array.Empty<SettingsRow>();
        public SettingsRow[] All = Array.Empty<SettingsRow>();
        /// <summary>
        /// Set on the page's first Show, when localisation is stripped and unused template text is
        /// cleared; this is done once per page.
        /// </summary>
        public bool LocalisationStripped;
        public Dictionary<int, NeuralRenderingRow> NeuralByRow = new();
    }

    /// <summary>
    /// Geometry and navigation of a tab as captured before any change; Restore writes these values
    /// back.
    /// </summary>
    private sealed class CategorySnapshot
    {
        public RectTransform Rect;
        public UnityEngine.UI.Selectable Selectable;
        public Vector2 AnchoredPosition;
        public Vector2 SizeDelta;
        public float LocalZ;
        public UnityEngine.UI.Navigation Navigation;
        public string Label = "";
    }

    /// <summary>
    /// A layout group with its RectTransform and original enabled state, used to switch it off and
    /// later restore and rebuild it.
    /// </summary>
    private sealed class LayoutGroupSnapshot
    {
        public LayoutGroup Group;
        public RectTransform Rect;
        public bool Enabled;
    }

    // ---- configuration -------------------------------------------------------------------------

    // Detaches a cloned row from the game's settings handling and routes its arrows to this panel.
    private void Configure(RowBinding binding)
    {
        // The closures capture the row, and HandleDirection decides what to change by comparing it
        // against the known bindings.
        var row = binding.Row;
        binding.Owner = this;
        // Switching off saving, clearing the settings type and hanger, and pointing at this menu
        // cut the clone's ties to the Graphics setting it was cloned from.
        row.saveSelf = false;
        row.settingsType = default;
        row.settingsMenu = _menu;
        row.hanger = null;
        ClearListeners(row.leftButton);
        ClearListeners(row.rightButton);
        ClearListeners(row.slider);
        // The row is registered before its listeners are added, so the row action prefixes route
        // it to this panel.
        PanelsByRow[row.GetInstanceID()] = this;
        // Old listeners were replaced first, so a click runs only this panel's handler and nothing
        // copied from the template.
        if (row.leftButton != null)
            row.leftButton.onClick.AddListener((UnityAction)new Action(() => HandleDirection(row, -1)));
        if (row.rightButton != null)
            row.rightButton.onClick.AddListener((UnityAction)new Action(() => HandleDirection(row, 1)));
        // Rebuilt after the listener changes so controller selection lists exactly the row's
        // active controls.
        row.allSelectables = BuildSelectables(row);
    }

    // Slider values are previewed while dragging and written to the config entry on commit.
    private void ConfigureNeuralSlider(RowBinding binding, NeuralRenderingRow schema)
    {
        // A row without a slider, or whose key matches none of the three entries, keeps the
        // options setup that Configure gave it.
        var row = binding.Row;
        var slider = row.slider;
        if (slider == null) return;

        ConfigEntry<float> entry = schema.Key switch
        {
            NeuralRenderingSchema.StrengthKey => Settings.DLSS5Strength,
            NeuralRenderingSchema.DetailKey => Settings.DLSS5Detail,
            NeuralRenderingSchema.ToneKey => Settings.DLSS5Tone,
            _ => null,
        };
        if (entry == null) return;

        // Hiding the arrows leaves the slider as the row's only selectable control once
        // allSelectables is rebuilt.
        if (row.leftButton != null) row.leftButton.gameObject.SetActive(false);
        if (row.rightButton != null) row.rightButton.gameObject.SetActive(false);
        slider.minValue = schema.Min;
        slider.maxValue = schema.Max;
        slider.wholeNumbers = false;
        ClearListeners(slider);
        // The stored value is passed through ClampUnit and shown with two decimals in invariant
        // culture, so the text does not depend on the system locale.
        var initial = NeuralRenderingModes.ClampUnit(entry.Value, 1f);
        slider.value = initial;
        SetText(binding.Value, initial.ToString("F2", CultureInfo.InvariantCulture));
        binding.SliderEntry = entry;
        binding.SliderPreview = initial;
        binding.SliderPending = false;
        // Il2Cpp events need a native UnityAction, so the managed lambda is converted with
        // DelegateSupport. The listener only records the preview and marks it pending; the config
        // entry is written later by CommitNeuralSlider.
        var listener = DelegateSupport.ConvertDelegate<UnityAction<float>>(new Action<float>(changed =>
        {
            // Changes made while refreshing or after disposal are ignored, so a refresh cannot
            // mark a value as pending.
            if (_disposed || _refreshing) return;
            var clamped = NeuralRenderingModes.ClampUnit(changed, 1f);
            binding.SliderPreview = clamped;
            binding.SliderPending = true;
            SetText(binding.Value, clamped.ToString("F2", CultureInfo.InvariantCulture));
        }));
        slider.onValueChanged.AddListener(listener);
        // Registered by slider ID so the pointer-up, deselect and move hooks can find this
        // binding.
        SliderBindings[slider.GetInstanceID()] = binding;
        row.allSelectables = BuildSelectables(row);
    }

    // A status row is display-only: no arrows and nothing selectable.
    private void ConfigureNeuralStatus(RowBinding binding)
    {
        // Both arrows are hidden and the selectables list is emptied, so controller navigation
        // cannot land on the row.
        var row = binding.Row;
        if (row.leftButton != null) row.leftButton.gameObject.SetActive(false);
        if (row.rightButton != null) row.rightButton.gameObject.SetActive(false);
        SetText(binding.Value, Coordinator?.NeuralRenderingStatusText ?? "Waiting");
        // The value starts as the coordinator's status text, or "Waiting" when there is no
        // coordinator; RefreshNeuralPage keeps it current.
        row.allSelectables = new Il2CppReferenceArray<UnityEngine.UI.Selectable>(Array.Empty<UnityEngine.UI.Selectable>());
    }

    /// <summary>
    /// Uses activeSelf rather than activeInHierarchy, because rows are still inactive while being
    /// built. The order is left arrow, right arrow, then slider.
    /// </summary>
    private static Il2CppReferenceArray<UnityEngine.UI.Selectable> BuildSelectables(SettingsRow row)
    {
        var selectables = new List<UnityEngine.UI.Selectable>();
        if (row.leftButton != null && row.leftButton.gameObject.activeSelf) selectables.Add(row.leftButton);
        if (row.rightButton != null && row.rightButton.gameObject.activeSelf) selectables.Add(row.rightButton);
        if (row.slider != null && row.slider.gameObject.activeSelf) selectables.Add(row.slider);
        return new Il2CppReferenceArray<UnityEngine.UI.Selectable>(selectables.ToArray());
    }

    /// <summary>
    /// Replacing the event object drops every listener, including ones set up on the template in
    /// the editor, which RemoveAllListeners would leave in place.
    /// </summary>
    private static void ClearListeners(Button button)
    {
        if (button == null) return;
        button.onClick = new Button.ButtonClickedEvent();
    }

    private static void ClearListeners(Slider slider)
    {
        if (slider == null) return;
        slider.onValueChanged = new Slider.SliderEvent();
    }

    private static void SetText(TMPro.TMP_Text text, string value)
    {
        if (text != null) text.text = value;
    }

    // The cloned rows arrive carrying Localisation components that would overwrite them with the
    // template's text, so they are removed outright rather than disabled.
    private static void StripLocalisation(GameObject root)
    {
        // Each component is disabled before Destroy because Destroy only takes effect at the end
        // of the frame.
        if (root == null) return;
        try
        {
            var labels = root.GetComponentsInChildren<LocalizedText>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                var label = labels[i];
                if (label == null) continue;
                label.enabled = false;
                Object.Destroy(label);
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("Could not remove localisation from a cloned BigScale settings row: " + e.Message);
        }
    }

    // Clears every template text that is neither the bound caption, the bound value, nor part of
    // the row's arrows or slider.
    private static void HideUnusedTemplateText(RowBinding binding)
    {
        // Runs once per page on its first Show. Texts are emptied rather than deactivated, and
        // texts inside the arrows or slider are left untouched.
        try
        {
            var texts = binding.Row.GetComponentsInChildren<TMPro.TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                var text = texts[i];
                if (text == null || text == binding.Caption || text == binding.Value) continue;
                if (IsUnder(binding.Row.leftButton, text.transform)
                    || IsUnder(binding.Row.rightButton, text.transform)
                    || IsUnder(binding.Row.slider, text.transform))
                    continue;
                text.text = string.Empty;
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("Could not hide template text on a BigScale settings row: " + e.Message);
        }
    }

    private static bool IsUnder(UnityEngine.UI.Selectable selectable, Transform candidate)
        => selectable != null && (candidate == selectable.transform
            || candidate.IsChildOf(selectable.transform));

    /// <summary>
    /// Recomputed for every row of every page, since Show and refresh can change which controls are
    /// active.
    /// </summary>
    private void RebuildSelectables()
    {
        foreach (var page in _pages)
            foreach (var binding in page.Bindings)
                binding.Row.allSelectables = BuildSelectables(binding.Row);
    }

    // Each page's navigable rows form a closed cycle. While VR is active the frame multiplier row
    // of the primary page is left out of the cycle and points at itself.
    private void RebuildNavigation()
    {
        for (var index = 0; index < _pages.Count; index++)
        {
            var page = _pages[index];
            // Only the primary page is VR-locked, because the frame multiplier row exists only
            // there.
            var vrLocked = index == 0 && _vrLocked;
            var live = new List<SettingsRow>(page.Navigation.Length);
            foreach (var row in page.Navigation)
            {
                if (vrLocked && row == _frameMultiplierRow.Row) continue;
                live.Add(row);
            }
            // A page whose navigation rows are all excluded is skipped, as there is no cycle to
            // build.
            if (live.Count == 0) continue;

            for (var rowIndex = 0; rowIndex < live.Count; rowIndex++)
            {
                // Wraps at both ends: with three rows, row 0 gets up = row 2 and down = row 1, and
                // row 2 gets down = row 0.
                var up = live[(rowIndex - 1 + live.Count) % live.Count];
                var down = live[(rowIndex + 1) % live.Count];
                try { live[rowIndex].SetNavigation(up, down); }
                catch (Exception e) { Log.LogWarning("Could not rebuild BigScale settings row navigation: " + e.Message); }
            }

            if (!vrLocked) continue;
            // The excluded row points at itself in both directions, so controller input cannot
            // leave it or reach it through the cycle.
            try { _frameMultiplierRow.Row.SetNavigation(_frameMultiplierRow.Row, _frameMultiplierRow.Row); }
            catch (Exception e) { Log.LogWarning("Could not lock the BigScale frame-generation navigation: " + e.Message); }
        }
    }

    // ---- category column ----------------------------------------------------------------------

    private bool TryOwnCategoryColumn(SettingsCatagory source, Transform staging, out string failure)
    {
        // Takes over the stock tab column: checks the eight stock tabs, finds their shared
        // ancestor, includes other buttons in the same column, measures and sorts the tabs, drops
        // extra pages until every tab fits, captures the original geometry, disables the layout
        // groups, creates the page tabs and applies the first layout. A failure after capturing
        // releases the column again.
        failure = "";
        var sourceButton = source.catagoryButton;
        if (sourceButton == null)
        {
            failure = "the graphics category button is missing";
            return false;
        }

        // The Graphics tab's parent is both the start of the ancestor search and the container
        // handed to each new tab.
        var graphicsParent = sourceButton.transform.parent;
        if (graphicsParent == null)
        {
            failure = "the graphics category tab has no parent container";
            return false;
        }

        var graphicsParentRect = RectOf(graphicsParent);
        if (graphicsParentRect == null)
        {
            failure = "the graphics category tab has no RectTransform parent (" + Describe(graphicsParent) + ")";
            return false;
        }

        // Gather the eight stock category tabs, then find the smallest ancestor that contains
        // every one of them.
        var stockCategories = new (string Label, SettingsCatagory Category)[]
        {
            ("General", _menu.catagoryGeneral), ("Interface", _menu.catagoryInterface),
            ("Audio", _menu.catagoryAudio), ("Microphone", _menu.catagoryMicrophone),
            ("Graphics", _menu.catagoryGraphics), ("Display", _menu.catagoryDisplay),
            ("Controls", _menu.catagoryControls), ("Rebind", _menu.catagoryRebind),
        };
        // The same category under two labels is counted once, but a tab shared by two different
        // categories fails, because the column would then hold fewer tabs than categories.
        var seenCategories = new HashSet<int>();
        var seenTabs = new HashSet<int>();
        var stockTabs = new List<(string Label, UnityEngine.UI.Selectable Selectable, RectTransform Rect)>();
        foreach (var (label, category) in stockCategories)
        {
            if (category == null)
            {
                failure = "the " + label + " category page is missing";
                return false;
            }
            var categoryId = category.GetInstanceID();
            if (!seenCategories.Add(categoryId)) continue;

            var candidate = category.catagoryButton;
            if (candidate == null)
            {
                failure = "the " + label + " category tab is missing (category id=" + categoryId + ")";
                return false;
            }
            if (!seenTabs.Add(candidate.GetInstanceID()))
            {
                failure = "the " + label + " category tab is shared with another category (" + DescribeTab(candidate) + ")";
                return false;
            }

            var rect = RectOf(candidate.transform);
            if (rect == null)
            {
                failure = "the " + label + " category tab has no native RectTransform (" + DescribeTab(candidate) + ")";
                return false;
            }
            if (candidate.GetComponent<Button>() == null)
            {
                failure = "the " + label + " category tab has no Button (" + DescribeTab(candidate) + ")";
                return false;
            }
            stockTabs.Add((label, candidate, rect));
        }

        // The walk starts at the Graphics tab's parent and climbs; the first ancestor with a
        // RectTransform that contains all stock tabs becomes the column, and commonFailure keeps
        // the reason from the last ancestor rejected.
        RectTransform common = null;
        var commonFailure = "";
        for (var ancestorTransform = graphicsParent;
             ancestorTransform != null;
             ancestorTransform = ancestorTransform.parent)
        {
            var ancestorRect = RectOf(ancestorTransform);
            if (ancestorRect == null) continue;

            (string Label, UnityEngine.UI.Selectable Selectable)? outside = null;
            foreach (var stockTab in stockTabs)
                if (!Contains(ancestorTransform, stockTab.Rect.transform))
                {
                    outside = (stockTab.Label, stockTab.Selectable);
                    break;
                }

            if (outside == null)
            {
                common = ancestorRect;
                break;
            }
            commonFailure = "the nearest shared ancestor " + Describe(ancestorTransform)
                + " does not contain the " + outside.Value.Label + " category tab ("
                + DescribeTab(outside.Value.Selectable) + ")";
        }

        if (common == null)
        {
            failure = "no native RectTransform contains all eight stock category tabs: "
                + (commonFailure.Length > 0 ? commonFailure + "; " : "")
                + "graphics tab parent " + Describe(graphicsParent);
            return false;
        }

        // List.Find returns a default tuple when nothing matches, so a null Rect means the
        // Graphics tab was not found among the stock tabs.
        var graphicsTab = stockTabs.Find(entry => SameNative(entry.Selectable, sourceButton));
        if (graphicsTab.Rect == null)
        {
            failure = "the Graphics category tab could not be identified in the column ("
                + DescribeTab(sourceButton) + ")";
            return false;
        }

        if (!TryMeasureTab(graphicsTab.Rect, common, out var graphicsMeasurement, out var graphicsReason))
        {
            failure = "the Graphics category tab cannot be measured: " + graphicsReason + " ("
                + DescribeTab(sourceButton) + ")";
            return false;
        }

        // Other buttons of the menu that sit in the same column as the Graphics tab are laid out
        // together with the stock tabs.
        var includedCategoryTabs = new List<(string Label, UnityEngine.UI.Selectable Selectable, RectTransform Rect)>();
        var columnGeometryIds = new HashSet<int>();
        // Stock tab IDs are added first so a stock tab that also appears in buttonList is not
        // included twice.
        foreach (var stockTab in stockTabs) columnGeometryIds.Add(stockTab.Selectable.GetInstanceID());
        var buttonList = _menu.buttonList;
        if (buttonList != null)
            foreach (var extraButton in buttonList)
            {
                if (extraButton == null || !columnGeometryIds.Add(extraButton.GetInstanceID())) continue;
                var extraRect = RectOf(extraButton.transform);
                // Tabs whose names start with "BigScale." are this mod's own and are skipped, so
                // an earlier panel's tabs are not counted as stock tabs.
                if (extraRect == null || extraRect.gameObject.name.StartsWith("BigScale.", StringComparison.Ordinal))
                    continue;
                if (!Contains(common, extraRect.transform)) continue;
                if (!TryMeasureTab(extraRect, common, out var measurement, out _))
                    continue;
                // Only buttons whose horizontal span overlaps the Graphics tab's join the column;
                // touching edges such as 0–100 and 100–200 do not overlap.
                if (!Overlaps(measurement.MinX, measurement.MaxX,
                        graphicsMeasurement.MinX, graphicsMeasurement.MaxX))
                    continue;
                includedCategoryTabs.Add((extraRect.gameObject.name, extraButton, extraRect));
            }

        var columnEntries = new List<(string Label, UnityEngine.UI.Selectable Selectable, RectTransform Rect)>(
            stockTabs.Count + includedCategoryTabs.Count);
        columnEntries.AddRange(stockTabs);
        columnEntries.AddRange(includedCategoryTabs);
        // Only used in the build log line.
        _distinctTabParents = HasDistinctParents(columnEntries);

        _columnId = common.GetInstanceID();
        _graphicsParentId = graphicsParent.GetInstanceID();
        _layoutGroups.Clear();
        // Layout groups are captured before anything is moved, and enabled ones are rebuilt so the
        // measurements below reflect a settled layout.
        _layoutGroups.AddRange(CaptureLayoutGroups(columnEntries, common));
        RebuildCapturedLayouts(_layoutGroups, common);

        // Every column entry is measured again after the rebuild; a single unmeasurable entry
        // fails the takeover.
        var measured = new TabMeasurement[columnEntries.Count];
        for (var entry = 0; entry < columnEntries.Count; entry++)
            if (!TryMeasureTab(columnEntries[entry].Rect, common, out measured[entry], out var reason))
            {
                failure = "the " + columnEntries[entry].Label + " category tab cannot be measured: " + reason + " "
                    + "(" + DescribeTab(columnEntries[entry].Selectable) + ")";
                return false;
            }

        var order = new List<int>(columnEntries.Count);
        for (var index = 0; index < columnEntries.Count; index++) order.Add(index);
        // Sorted by Top from highest to lowest, with ties kept in collection order: tops 100, 60,
        // 60 at indices 0, 1, 2 give order 0, 1, 2.
        order.Sort((left, right) =>
        {
            var byHeight = measured[right].Top.CompareTo(measured[left].Top);
            return byHeight != 0 ? byHeight : left.CompareTo(right);
        });

        // graphicsIndex is the Graphics tab's position in the sorted column; the page tabs are
        // placed in the slots after it.
        var graphicsIndex = -1;
        for (var slot = 0; slot < order.Count; slot++)
            if (SameNative(columnEntries[order[slot]].Selectable, sourceButton))
            {
                graphicsIndex = slot;
                break;
            }
        if (graphicsIndex < 0)
        {
            failure = "the Graphics category tab could not be identified in the column";
            return false;
        }

        // The column's extent is the highest top and lowest bottom among its tabs; an empty or
        // inverted range cannot be divided into slots.
        var boundsTop = float.NegativeInfinity;
        var boundsBottom = float.PositiveInfinity;
        foreach (var index in order)
        {
            boundsTop = Mathf.Max(boundsTop, measured[index].Top);
            boundsBottom = Mathf.Min(boundsBottom, measured[index].Bottom);
        }
        if (!IsFinite(boundsTop) || !IsFinite(boundsBottom) || boundsTop <= boundsBottom)
        {
            failure = "the stock category column has no usable vertical bounds";
            return false;
        }

        // If the column cannot hold every page tab, drop the newest extra pages one by one; the
        // primary page is never dropped here.
        var finalCount = _pages.Count;
        var fits = ValidateCategorySlots(finalCount, graphicsIndex, order, measured,
            graphicsMeasurement, boundsTop, boundsBottom, columnEntries, out var slotFailure);
        // Each pass removes the last page, discards its rows and objects, and checks again; it
        // stops once everything fits or only the primary page remains.
        while (!fits && finalCount > 1)
        {
            var omitted = _pages[_pages.Count - 1];
            _pages.RemoveAt(_pages.Count - 1);
            DiscardPage(omitted);
            finalCount = _pages.Count;
            Log.LogWarning("the category column cannot hold the " + omitted.Label + " page");
            fits = ValidateCategorySlots(finalCount, graphicsIndex, order, measured,
                graphicsMeasurement, boundsTop, boundsBottom, columnEntries, out slotFailure);
        }

        if (!fits)
        {
            failure = slotFailure;
            return false;
        }

        // From here the column counts as owned; each snapshot records a tab's untouched geometry
        // and navigation in sorted order.
        _categoryParent = common;
        _categoryOrder.Clear();
        foreach (var index in order)
            _categoryOrder.Add(Capture(columnEntries[index].Label, columnEntries[index].Rect,
                columnEntries[index].Selectable));
        _graphicsSnapshot = _categoryOrder.Find(snapshot => SameNative(snapshot.Selectable, sourceButton));
        if (_graphicsSnapshot == null)
        {
            failure = "the Graphics category tab could not be identified in the column";
            return false;
        }

        // An enabled LayoutGroup would immediately revert the custom placement, so the captured
        // groups stay disabled while the column is owned and are restored on release.
        _categoryLayoutOwned = true;
        // Disabled after capture, since the snapshots above must hold the geometry the groups
        // produced.
        DisableOwnedLayoutGroups();

        for (var index = 0; index < _pages.Count; index++)
        {
            var page = _pages[index];
            // Each page's tab is handed the tab before it: the Graphics tab for the primary page,
            // otherwise the previous page's tab.
            var previous = index == 0
                ? sourceButton
                : _pages[index - 1].ButtonSelectable;
            if (previous == null)
            {
                failure = "the previous category tab is missing";
                ReleaseCategoryColumn(false);
                return false;
            }
            if (!CreateCategoryButton(page, previous, graphicsParentRect, staging, out var buttonFailure))
            {
                failure = buttonFailure;
                // Failing to create the primary tab fails the takeover without destroying buttons;
                // the later Dispose from Cleanup destroys them.
                if (index == 0)
                {
                    ReleaseCategoryColumn(false);
                    return false;
                }
                // A failed extra page tab drops only that page; the earlier pages stay usable.
                _pages.RemoveAt(index);
                DiscardPage(page);
                Log.LogWarning("Could not create the " + page.Label + " category tab: " + failure);
                // index is stepped back because RemoveAt moved the next page into this slot.
                index--;
            }
        }
        // A layout failure restores the column, destroys the created tabs and removes their
        // button-list entries.
        if (!ApplyCategoryLayout())
        {
            failure = "the BigScale category tab could not be placed in the stock column: " + _categoryLayoutFailure;
            ReleaseCategoryColumn(true);
            return false;
        }
        // Tabs are switched on only after a successful layout, so they never appear in an unplaced
        // position.
        foreach (var page in _pages)
            if (page.CategoryButton != null) page.CategoryButton.SetActive(true);
        return true;
    }

    /// <summary>
    /// Checks that the column can hold its tabs plus the injected page tabs. Slots up to
    /// graphicsIndex take stock tabs in sorted order, the next injected slots take page tabs
    /// measured like the Graphics tab, and the remaining slots take the rest shifted by injected.
    /// With 8 tabs, graphicsIndex 4 and 2 pages: count 10, slots 0–4 take order[0..4], slots 5–6
    /// take the pages, and slots 7–9 take order[5..7].
    /// </summary>
    private bool ValidateCategorySlots(int injected, int graphicsIndex,
        List<int> order, TabMeasurement[] measured,
        TabMeasurement graphicsMeasurement, float boundsTop, float boundsBottom,
        List<(string Label, UnityEngine.UI.Selectable Selectable, RectTransform Rect)> collected,
        out string failure)
    {
        failure = "";
        var count = collected.Count + injected;
        for (var slot = 0; slot < count; slot++)
        {
            int source;
            string label;
            TabMeasurement candidateMeasurement;
            if (slot <= graphicsIndex)
            {
                source = order[slot];
                label = collected[source].Label;
                candidateMeasurement = measured[source];
            }
            else if (slot <= graphicsIndex + injected)
            {
                var injectedSlot = slot - graphicsIndex - 1;
                // For page slots, source points at the Graphics entry only so the failure message
                // can describe a real tab.
                source = order[graphicsIndex];
                label = _pages[injectedSlot].Label;
                candidateMeasurement = graphicsMeasurement;
            }
            else
            {
                source = order[slot - injected];
                label = collected[source].Label;
                candidateMeasurement = measured[source];
            }

            // A false result from TryGetSlot means the column has no room for this slot at this
            // tab count, which makes the caller drop a page.
            if (!CategoryColumnLayout.TryGetSlot(boundsTop, boundsBottom,
                    candidateMeasurement.Top - candidateMeasurement.Bottom, count, slot,
                    out var targetHeight, out var targetCenterY))
            {
                failure = "the stock category column cannot hold " + count + " tabs ("
                    + label + " slot " + slot + ", " + DescribeTab(collected[source].Selectable) + ")";
                return false;
            }
            // Only whether the mapping succeeds matters here; the target height and shift are
            // recomputed when the layout is actually applied.
            if (!CategoryColumnLayout.TryMapSlot(candidateMeasurement.CenterY,
                    candidateMeasurement.LocalHeight, candidateMeasurement.PivotY,
                    candidateMeasurement.VerticalAxisY, candidateMeasurement.HorizontalSpanY,
                    targetHeight, targetCenterY, out _, out _))
            {
                failure = "the " + label + " category tab cannot be mapped into slot " + slot + " "
                    + "(height=" + candidateMeasurement.LocalHeight.ToString("F3")
                    + ", pivotY=" + candidateMeasurement.PivotY.ToString("F3")
                    + ", axisY=" + candidateMeasurement.VerticalAxisY.ToString("F3")
                    + ", horizontalSpanY=" + candidateMeasurement.HorizontalSpanY.ToString("F3")
                    + ", " + DescribeTab(collected[source].Selectable) + ")";
                return false;
            }
        }
        return true;
    }

    private static bool Contains(Transform ancestor, Transform child)
    {
        if (ancestor == null || child == null) return false;
        // A transform counts as containing itself; exceptions from reading a destroyed object are
        // treated as not contained.
        if (SameNative(ancestor, child)) return true;
        try { return child.IsChildOf(ancestor); }
        catch { return false; }
    }

    private static bool SameNative(UnityEngine.Object left, UnityEngine.Object right)
    {
        if (left == null || right == null) return false;
        // Requires both the instance ID and the native pointer to match, so two wrappers of the
        // same native object compare equal and stale wrappers do not.
        try { return left.GetInstanceID() == right.GetInstanceID() && left.Pointer == right.Pointer; }
        catch { return false; }
    }

    /// <summary>
    /// Strict comparison, so ranges that only touch at an edge do not overlap.
    /// </summary>
    private static bool Overlaps(float leftMin, float leftMax, float rightMin, float rightMax)
        => leftMin < rightMax && rightMin < leftMax;

    /// <summary>
    /// True when the column's tabs sit under more than one direct parent.
    /// </summary>
    private static bool HasDistinctParents(
        List<(string Label, UnityEngine.UI.Selectable Selectable, RectTransform Rect)> tabs)
    {
        var parents = new HashSet<int>();
        foreach (var tab in tabs)
        {
            var parent = tab.Rect.transform.parent;
            if (parent != null) parents.Add(parent.GetInstanceID());
        }
        return parents.Count > 1;
    }

    private static List<LayoutGroupSnapshot> CaptureLayoutGroups(
        List<(string Label, UnityEngine.UI.Selectable Selectable, RectTransform Rect)> tabs, RectTransform common)
    {
        var snapshots = new List<LayoutGroupSnapshot>();
        var seen = new HashSet<int>();
        foreach (var tab in tabs)
        {
            // The walk runs from each tab's parent up to and including the shared column,
            // collecting each layout group once by instance ID.
            var parent = tab.Rect.transform.parent;
            // Walk every ancestor between the tab and the shared column, inclusive.
            for (var ancestorTransform = parent; ancestorTransform != null;
                 ancestorTransform = ancestorTransform.parent)
            {
                LayoutGroup[] groups;
                try { groups = ancestorTransform.GetComponents<LayoutGroup>(); }
                catch { groups = Array.Empty<LayoutGroup>(); }
                foreach (var group in groups)
                    if (group != null && seen.Add(group.GetInstanceID()))
                        snapshots.Add(new LayoutGroupSnapshot
                        {
                            Group = group,
                            Rect = RectOf(ancestorTransform),
                            Enabled = group.enabled,
                        });

                // Stops at the shared column; a tab outside it would let the walk continue to the
                // root.
                if (SameNative(ancestorTransform, common.transform)) break;
            }
        }
        return snapshots;
    }

    /// <summary>
    /// Rebuilds each originally enabled group's rect, then the column itself unless it was already
    /// among them, so measurements taken next see the final layout.
    /// </summary>
    private static void RebuildCapturedLayouts(List<LayoutGroupSnapshot> snapshots, RectTransform common)
    {
        var rebuiltCommon = false;
        foreach (var snapshot in snapshots)
        {
            if (!snapshot.Enabled || snapshot.Rect == null) continue;
            try { LayoutRebuilder.ForceRebuildLayoutImmediate(snapshot.Rect); }
            catch { }
            if (SameNative(snapshot.Rect, common)) rebuiltCommon = true;
        }
        if (rebuiltCommon) return;
        try { LayoutRebuilder.ForceRebuildLayoutImmediate(common); }
        catch { }
    }

    /// <summary>
    /// Measures a tab in the column's local space: its axis-aligned top, bottom and horizontal
    /// extent, its centre, and the local values TryMapSlot and the layout need. Any non-finite
    /// value, a zero or negative height, or an exception makes the tab unmeasurable.
    /// </summary>
    private static bool TryMeasureTab(RectTransform rect, RectTransform common,
        out TabMeasurement measurement, out string reason)
    {
        measurement = default;
        reason = "";
        if (rect == null || common == null)
        {
            reason = "its RectTransform or the shared column is missing";
            return false;
        }

        try
        {
            var local = rect.rect;
            // All four corners are transformed, so the bounds stay correct when the tab is rotated
            // or scaled relative to the column.
            var corners = new[]
            {
                common.InverseTransformPoint(rect.TransformPoint(new Vector3(local.xMin, local.yMin, 0))),
                common.InverseTransformPoint(rect.TransformPoint(new Vector3(local.xMin, local.yMax, 0))),
                common.InverseTransformPoint(rect.TransformPoint(new Vector3(local.xMax, local.yMin, 0))),
                common.InverseTransformPoint(rect.TransformPoint(new Vector3(local.xMax, local.yMax, 0))),
            };
            var top = Mathf.Max(Mathf.Max(corners[0].y, corners[1].y), Mathf.Max(corners[2].y, corners[3].y));
            var bottom = Mathf.Min(Mathf.Min(corners[0].y, corners[1].y), Mathf.Min(corners[2].y, corners[3].y));
            var minX = Mathf.Min(Mathf.Min(corners[0].x, corners[1].x), Mathf.Min(corners[2].x, corners[3].x));
            var maxX = Mathf.Max(Mathf.Max(corners[0].x, corners[1].x), Mathf.Max(corners[2].x, corners[3].x));
            if (!IsFinite(top) || !IsFinite(bottom) || !IsFinite(minX) || !IsFinite(maxX))
            {
                reason = "its transformed corners are not finite";
                return false;
            }
            if (top <= bottom)
            {
                reason = "it has no measurable height";
                return false;
            }

            // The rect's centre and its local up/right axes, expressed in the shared column's space.
            var externalCenter = common.InverseTransformPoint(rect.TransformPoint((Vector3)rect.rect.center));
            var localUp = common.InverseTransformVector(rect.TransformVector(Vector3.up));
            var localRight = common.InverseTransformVector(rect.TransformVector(Vector3.right));
            var localHeight = local.height;
            var localPivotY = rect.pivot.y;
            // The vertical extent contributed by the tab's width in column space; for a tab not
            // rotated against the column, localRight.y is 0, so this is 0.
            var localHorizontalSpanY = localRight.y * local.width;
            if (!IsFinite(externalCenter.x) || !IsFinite(externalCenter.y) || !IsFinite(externalCenter.z)
                || !IsFinite(localUp.x) || !IsFinite(localUp.y) || !IsFinite(localUp.z)
                || !IsFinite(localHorizontalSpanY) || !IsFinite(localHeight)
                || localHeight <= 0 || !IsFinite(localPivotY))
            {
                reason = "its local geometry is not finite or has no height";
                return false;
            }
            // The span is stored as a magnitude, so a tab flipped horizontally is treated the same
            // as an unflipped one.
            measurement = new TabMeasurement
            {
                Top = top, Bottom = bottom,
                CenterY = externalCenter.y, MinX = minX, MaxX = maxX,
                VerticalAxisY = localUp.y, HorizontalSpanY = Mathf.Abs(localHorizontalSpanY),
                LocalHeight = localHeight, PivotY = localPivotY,
                UnitUpInCommon = localUp,
            };
            return true;
        }
        catch
        {
            reason = "its transform could not be read";
            return false;
        }
    }

    /// <summary>
    /// Builds a slash path from the root to the transform for log messages. At most 12 names are
    /// collected; when more ancestors exist, the path is prefixed with an ellipsis.
    /// </summary>
    private static string Describe(Transform transform)
    {
        if (transform == null) return "<no transform>";
        try
        {
            var pathNames = new List<string>(8);
            Transform current = transform;
            var ellipsis = false;
            for (var depth = 0; depth < 12 && current != null; depth++)
            {
                pathNames.Add(string.IsNullOrEmpty(current.name) ? "<unnamed>" : current.name);
                current = current.parent;
                if (current != null && depth == 11) ellipsis = true;
            }
            pathNames.Reverse();
            var path = string.Join("/", pathNames);
            return $"{(ellipsis ? "…/" : "")}{path} (id={transform.GetInstanceID()})";
        }
        catch { return "<unreadable transform>"; }
    }

    /// <summary>
    /// Adds the Button's instance ID when the tab has one, otherwise the Selectable's own ID.
    /// </summary>
    private static string DescribeTab(UnityEngine.UI.Selectable tab)
    {
        if (tab == null) return "<no tab>";
        try
        {
            var button = tab.GetComponent<Button>();
            var source = button != null ? (UnityEngine.Object)button : tab;
            var id = source.GetInstanceID();
            return Describe(tab.transform) + " button id=" + id;
        }
        catch { return Describe(tab.transform); }
    }

    /// <summary>
    /// Captures the values Restore writes back: anchored position, size, local Z and navigation.
    /// </summary>
    private static CategorySnapshot Capture(string label, RectTransform rect, UnityEngine.UI.Selectable selectable)
        => new()
        {
            Rect = rect,
            Selectable = selectable,
            Label = label,
            AnchoredPosition = rect.anchoredPosition,
            SizeDelta = rect.sizeDelta,
            LocalZ = rect.localPosition.z,
            Navigation = selectable != null ? selectable.navigation : null,
        };

    private static void Restore(CategorySnapshot snapshot)
    {
        if (snapshot?.Rect == null) return;
        // Size is restored before position, and Z is written only when it differs, so an unchanged
        // tab keeps its exact localPosition.
        snapshot.Rect.sizeDelta = snapshot.SizeDelta;
        snapshot.Rect.anchoredPosition = snapshot.AnchoredPosition;
        var local = snapshot.Rect.localPosition;
        if (!Mathf.Approximately(local.z, snapshot.LocalZ))
        {
            local.z = snapshot.LocalZ;
            snapshot.Rect.localPosition = local;
        }
        if (snapshot.Selectable != null && snapshot.Navigation != null)
            snapshot.Selectable.navigation = snapshot.Navigation;
    }

    /// <summary>
    /// Places every column tab and page tab in evenly assigned slots within the column's current
    /// extent, resizing each tab and shifting it so its centre lands on the slot. Every attempt
    /// starts from the captured layout, and any failure puts back the layout that was visible
    /// before the call.
    /// </summary>
    internal bool ApplyCategoryLayout()
    {
        _categoryLayoutFailure = "";
        // Returns false while the panel is disposed or the column is not owned; callers such as
        // Show and OnScreenEnabled ignore the result.
        if (_disposed || !_categoryLayoutOwned || _categoryParent == null) return false;
        // Every page must have a tab snapshot by now; a single missing one fails the whole layout.
        foreach (var page in _pages)
            if (page.ButtonSnapshot == null || page.ButtonSnapshot.Rect == null)
                return FailLayout(new List<CategorySnapshot>(), "the " + page.Label + " category tab is missing");

        // The checkpoint is the layout as currently shown, taken before the restore below, so a
        // failure returns to what the player was seeing.
        var checkpoint = new List<CategorySnapshot>(_categoryOrder.Count + _pages.Count);
        try
        {
            foreach (var snapshot in _categoryOrder)
                if (snapshot.Rect != null) checkpoint.Add(Capture(snapshot.Label, snapshot.Rect, snapshot.Selectable));
            foreach (var page in _pages)
                if (page.ButtonSnapshot != null)
                    checkpoint.Add(Capture(page.Label, page.ButtonSnapshot.Rect, page.ButtonSnapshot.Selectable));

            // Start every attempt from the originally captured layout so adjustments never accumulate.
            foreach (var snapshot in _categoryOrder) Restore(snapshot);
            foreach (var page in _pages) Restore(page.ButtonSnapshot);
            // Disabled again because something else may have re-enabled a group since the last
            // pass.
            DisableOwnedLayoutGroups();

            // Snapshots whose tab was destroyed drop out, so the slot count follows the tabs that
            // still exist.
            var entries = new List<CategorySnapshot>(_categoryOrder.Count);
            foreach (var snapshot in _categoryOrder)
                if (snapshot.Rect != null) entries.Add(snapshot);
            if (entries.Count == 0) return FailLayout(checkpoint, "no stock category tab survives");
            var graphicsIndex = entries.IndexOf(_graphicsSnapshot);
            if (graphicsIndex < 0) return FailLayout(checkpoint, "the Graphics category tab disappeared");

            // The page tabs follow the Graphics tab: General, Interface, Audio, Microphone,
            // Graphics, page 1, page 2, Display and so on, in sorted order.
            var ordered = new List<CategorySnapshot>(entries.Count + _pages.Count);
            for (var index = 0; index < entries.Count; index++)
            {
                ordered.Add(entries[index]);
                if (index != graphicsIndex) continue;

                // The page tabs follow the Graphics tab in page order.
                foreach (var page in _pages)
                    if (page.ButtonSnapshot != null) ordered.Add(page.ButtonSnapshot);
            }

            var count = ordered.Count;
            var measured = new TabMeasurement[count];
            var top = float.NegativeInfinity;
            var bottom = float.PositiveInfinity;
            for (var index = 0; index < count; index++)
            {
                var rect = ordered[index].Rect;
                if (rect == null) return FailLayout(checkpoint, "the " + ordered[index].Label + " category tab has no RectTransform");
                // Measured after the restore, so top and bottom span the original column, not a
                // previously adjusted one.
                if (!TryMeasureTab(rect, _categoryParent, out measured[index], out var measurementReason))
                    return FailLayout(checkpoint, "the " + ordered[index].Label + " category tab cannot be measured: "
                        + measurementReason + " (" + Describe(rect.transform) + ")");
                top = Mathf.Max(top, measured[index].Top);
                bottom = Mathf.Min(bottom, measured[index].Bottom);
            }
            if (!IsFinite(top) || !IsFinite(bottom) || top <= bottom)
                return FailLayout(checkpoint, "the stock category column has no usable vertical bounds");

            // Choose every target before mutating sizes.
            var targetHeights = new float[count];
            var outwardShifts = new Vector3[count];
            for (var index = 0; index < count; index++)
            {
                var label = ordered[index].Label;
                var fit = measured[index];
                // Each tab keeps its own measured height as input, and TryMapSlot returns the
                // local height and the vertical shift needed to centre it in slot index.
                if (!CategoryColumnLayout.TryGetSlot(top, bottom, fit.Top - fit.Bottom, count, index,
                        out var targetHeight, out var targetCenterY))
                    return FailLayout(checkpoint, "the " + label + " category tab has no slot " + index +
                        " in the stock column");
                if (!CategoryColumnLayout.TryMapSlot(fit.CenterY, fit.LocalHeight, fit.PivotY,
                        fit.VerticalAxisY, fit.HorizontalSpanY, targetHeight, targetCenterY,
                        out targetHeights[index], out var axisDelta))
                    return FailLayout(checkpoint, "the " + label + " category tab cannot be mapped into slot " + index + " " +
                        "(height=" + fit.LocalHeight.ToString("F3") + ", pivotY=" + fit.PivotY.ToString("F3") +
                        ", axisY=" + fit.VerticalAxisY.ToString("F3") + ", horizontalSpanY=" + fit.HorizontalSpanY.ToString("F3") + ", " +
                        Describe(ordered[index].Rect.transform) + ")");

                // Resizing with the pivot held moves the centre along the tab's up axis by the
                // height change times (0.5 − pivotY); with pivotY 0 and height going from 40 to
                // 30, the centre moves by −5 along that axis.
                var outward = fit.UnitUpInCommon * ((targetHeights[index] - fit.LocalHeight)
                    * (0.5f - fit.PivotY));
                // The x and z parts cancel that drift sideways, while the vertical part comes from
                // TryMapSlot's axisDelta.
                outwardShifts[index] = new Vector3(-outward.x, axisDelta, -outward.z);
                // Checked for every tab before any is changed, so a bad value fails the pass
                // without leaving some tabs moved.
                if (!IsFinite(targetHeights[index]) || targetHeights[index] <= 0
                    || !IsFinite(outwardShifts[index].x) || !IsFinite(outwardShifts[index].y)
                    || !IsFinite(outwardShifts[index].z))
                    return FailLayout(checkpoint, "the " + label + " category tab has no finite placement");
            }

            for (var index = 0; index < count; index++)
            {
                var rect = ordered[index].Rect;
                // Sizes are set before positions move, and the shift is converted from column
                // space to world space before being added.
                rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, targetHeights[index]);
                rect.position += _categoryParent.TransformVector(outwardShifts[index]);
            }

            // Explicit up/down navigation along the column; the ends lead nowhere.
            for (var index = 0; index < count; index++)
            {
                var selectable = ordered[index].Selectable;
                if (selectable == null) continue;

                var navigation = selectable.navigation;
                // The navigation value is created when absent, so every tab ends up with explicit
                // navigation.
                navigation ??= new UnityEngine.UI.Navigation();
                navigation.mode = UnityEngine.UI.Navigation.Mode.Explicit;
                navigation.selectOnUp = index > 0 ? ordered[index - 1].Selectable : null;
                navigation.selectOnDown = index < count - 1 ? ordered[index + 1].Selectable : null;
                selectable.navigation = navigation;
            }

            // A success re-arms the failure warning, so the next failure is logged again.
            _categoryLayoutFailureLogged = false;
            return true;
        }
        catch (Exception e)
        {
            return FailLayout(checkpoint, "layout threw " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Restores the checkpoint and records the reason; the warning is logged once until a later
    /// success resets the flag.
    /// </summary>
    private bool FailLayout(List<CategorySnapshot> checkpoint, string reason)
    {
        _categoryLayoutFailure = reason;
        // Keep the previous, coherent category layout.
        try { foreach (var snapshot in checkpoint) Restore(snapshot); }
        catch (Exception e) { Log.LogWarning("Could not restore the previous BigScale settings panel category layout: " + e.Message); }
        if (!_categoryLayoutFailureLogged)
        {
            _categoryLayoutFailureLogged = true;
            Log.LogWarning("Could not place the BigScale category tab: " + reason + "; the previous category layout is kept.");
        }
        return false;
    }

    private void ReleaseCategoryColumn(bool destroyButton)
    {
        // Geometry and layout groups are restored only while the column is owned.
        if (_categoryParent != null)
        {
            foreach (var snapshot in _categoryOrder) Restore(snapshot);
            foreach (var page in _pages) Restore(page.ButtonSnapshot);
            RestoreOwnedLayoutGroups();
        }
        _categoryOrder.Clear();
        _layoutGroups.Clear();
        _categoryParent = null;
        _graphicsSnapshot = null;
        foreach (var page in _pages) page.ButtonSnapshot = null;
        _categoryLayoutOwned = false;
        _categoryLayoutFailureLogged = false;
        _categoryLayoutFailure = "";
        _columnId = 0;
        _graphicsParentId = 0;
        _distinctTabParents = false;
        // With destroyButton false the page tabs are kept; Dispose later passes true to destroy
        // them.
        if (!destroyButton) return;

        // Button-list entries are removed before the tab objects are destroyed.
        RemoveOwnedCategoryButtonEntry();
        foreach (var page in _pages)
        {
            if (page.CategoryButton == null) continue;
            try { Object.Destroy(page.CategoryButton); }
            catch (Exception e) { Log.LogWarning("Could not destroy the " + page.Label + " category tab: " + e.Message); }
            page.CategoryButton = null;
            page.ButtonSelectable = null;
        }
    }

    private void RemoveOwnedCategoryButtonEntry()
    {
        foreach (var page in _pages)
            RemoveButtonEntry(page);
    }

    private void RemoveButtonEntry(Page page)
    {
        var wanted = page.ButtonPointer;
        // The pointer is cleared before the search, so calling this twice for the same page is
        // harmless.
        page.ButtonPointer = IntPtr.Zero;
        if (wanted == IntPtr.Zero) return;
        try
        {
            var buttons = _menu.buttonList;
            if (buttons == null) return;
            // Iterates backwards so RemoveAt does not skip the next entry, and every matching
            // entry is removed.
            for (var index = buttons.Count - 1; index >= 0; index--)
            {
                var entry = buttons[index];
                if (entry == null) continue;
                IntPtr pointer;
                try { pointer = entry.Pointer; }
                catch { continue; }
                if (pointer == wanted) buttons.RemoveAt(index);
            }
        }
        catch (Exception e) { Log.LogWarning("Could not remove a BigScale category tab from the button list: " + e.Message); }
    }

    /// <summary>
    /// Unregisters the page's rows and destroys its tab and cloned page. It does not remove the
    /// page from _pages; each caller does that.
    /// </summary>
    private void DiscardPage(Page page)
    {
        RemoveButtonEntry(page);
        foreach (var binding in page.Bindings)
        {
            var row = binding.Row;
            if (row == null) continue;
            var id = row.GetInstanceID();
            if (PanelsByRow.TryGetValue(id, out var panel) && ReferenceEquals(panel, this))
                PanelsByRow.Remove(id);
            UnregisterSlider(binding);
            ClearListeners(row.leftButton);
            ClearListeners(row.rightButton);
            ClearListeners(row.slider);
        }
        if (page.CategoryButton != null)
            try { Object.Destroy(page.CategoryButton); } catch { }
        page.CategoryButton = null;
        page.ButtonSelectable = null;
        page.ButtonSnapshot = null;
        if (page.CloneRoot != null)
            try { Object.Destroy(page.CloneRoot); } catch { }
        page.CloneRoot = null;
        page.Category = null;
    }

    private void DisableOwnedLayoutGroups()
    {
        foreach (var snapshot in _layoutGroups)
        {
            if (snapshot.Group == null) continue;
            try { snapshot.Group.enabled = false; }
            catch { }
        }
    }

    /// <summary>
    /// Groups get their original enabled state back, and the column is rebuilt once if any of them
    /// was enabled, so the stock tabs return to their native layout.
    /// </summary>
    private void RestoreOwnedLayoutGroups()
    {
        var rebuild = false;
        foreach (var snapshot in _layoutGroups)
        {
            if (snapshot.Group == null) continue;
            try
            {
                snapshot.Group.enabled = snapshot.Enabled;
                if (snapshot.Enabled) rebuild = true;
            }
            catch { }
        }
        if (!rebuild || _categoryParent == null) return;
        try { LayoutRebuilder.ForceRebuildLayoutImmediate(_categoryParent); }
        catch { }
    }

    /// <summary>
    /// Returns null for a missing transform, a missing RectTransform, or a transform whose
    /// GameObject can no longer be read.
    /// </summary>
    private static RectTransform RectOf(Transform transform)
    {
        if (transform == null) return null;
        try
        {
            var gameObject = transform.gameObject;
            return gameObject == null ? null : gameObject.GetComponent<RectTransform>();
        }
        catch { return null; }
    }

    private static bool IsFinite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);

    // ---- visibility and navigation -------------------------------------------------------------

    internal void Show()
    {
        // The primary page is the default page to open.
        Show(_pages[0]);
    }

    /// <summary>
    /// Opens one page: commits pending sliders, lays out the tabs, swaps the menu to the page,
    /// deactivates the other pages, re-applies the layout, rebinds rows and tab, strips
    /// localisation on first show, rebuilds selectables and navigation, restores the tab selection
    /// and refreshes the texts.
    /// </summary>
    private void Show(Page page)
    {
        if (_disposed || page == null) return;
        // Pending slider previews are written first so switching pages cannot lose an uncommitted
        // drag.
        FlushPendingSliders();

        // Remember whether this page's own tab held the selection, so it can be restored after
        // the category swap.
        var eventSystem = EventSystem.current;
        var originalSelection = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
        // Only a selection on this page's own tab is remembered; other selections are left to the
        // menu.
        var pageTabWasSelected = originalSelection != null && originalSelection == page.CategoryButton;
        // Laid out before the swap so the menu works with placed tabs.
        ApplyCategoryLayout();

        try { _menu.SwapToCatagory(page.Category); }
        catch (Exception e)
        {
            // A failing swap falls back to NavigateToCatagory; if that also fails, the page stays
            // closed and nothing else runs.
            Log.LogWarning("SwapToCatagory failed, falling back to NavigateToCatagory: " + e.Message);
            try { _menu.NavigateToCatagory(page.Category); }
            catch (Exception e2)
            {
                Log.LogError("Could not open the " + page.Label + " category: " + e2.Message);
                return;
            }
        }

        // Only one of this panel's pages is shown at a time.
        foreach (var candidate in _pages)
            if (!ReferenceEquals(candidate, page))
                try
                {
                    if (candidate.Category != null) candidate.Category.gameObject.SetActive(false);
                }
                catch (Exception e)
                {
                    Log.LogWarning("Could not hide an inactive " + candidate.Label + " page: " + e.Message);
                }

        // The page is activated explicitly, since the swap alone is not relied on to activate it.
        try { page.Category.gameObject.SetActive(true); }
        catch (Exception e)
        {
            Log.LogWarning("Could not activate the " + page.Label + " category page: " + e.Message);
            return;
        }

        // The swap may have run a layout pass; place the tabs again afterwards.
        ApplyCategoryLayout();

        // Reassigned on every show so the page always lists exactly its bound rows.
        page.Category.rows = new Il2CppReferenceArray<SettingsRow>(page.All);
        // The page's category points at its own tab rather than the Graphics tab copied from the
        // clone.
        if (page.ButtonSelectable != null)
        {
            page.Category.catagoryButton = page.ButtonSelectable;
            EnsureCategoryButtonListed();
        }
        // Localisation is stripped on the first show rather than at build time, and only once per
        // page.
        if (!page.LocalisationStripped)
        {
            page.LocalisationStripped = true;
            foreach (var binding in page.Bindings)
            {
                StripLocalisation(binding.Row.gameObject);
                HideUnusedTemplateText(binding);
            }
        }

        RebuildSelectables();
        RebuildNavigation();
        // The selection is restored only when it was on this page's tab, is still active, and the
        // swap moved it elsewhere.
        if (pageTabWasSelected && eventSystem != null && originalSelection != null
            && originalSelection.activeInHierarchy
            && eventSystem.currentSelectedGameObject != originalSelection)
            eventSystem.SetSelectedGameObject(originalSelection);
        Coordinator?.RefreshFrameGenerationStatus(true);
        Refresh();
    }

    internal void Hide()
    {
        if (_disposed) return;
        // Pending sliders are committed before every page is deactivated, so leaving the menu
        // keeps the dragged value.
        FlushPendingSliders();
        foreach (var page in _pages)
        {
            try
            {
                if (page.Category != null) page.Category.gameObject.SetActive(false);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not hide the " + page.Label + " category: " + e.Message);
            }
        }
        Coordinator?.RefreshFrameGenerationStatus(false);
        Refresh();
    }

    /// <summary>
    /// Does nothing while every page is hidden, so background setting changes cost no UI work.
    /// </summary>
    internal void RefreshIfVisible()
    {
        if (_disposed || !IsVisible) return;
        Refresh();
    }

    internal void Refresh()
    {
        // Returns early without a Settings object or during an ongoing refresh; the flag is reset
        // in finally, so an exception cannot leave refresh blocked.
        if (_disposed || _refreshing || Settings == null) return;
        _refreshing = true;
        try
        {
            var vr = VrState.Active;
            UpdateControlAvailability(vr);
            foreach (var page in _pages)
            {
                // Captions are rewritten on every refresh, which overrides any text the game may
                // have put there.
                foreach (var binding in page.Bindings) SetText(binding.Caption, binding.CaptionText);
                // Non-primary pages are neural pages and are refreshed by schema key; the rest of
                // the loop applies only to the primary page.
                if (!ReferenceEquals(page, Primary))
                {
                    RefreshNeuralPage(page);
                    continue;
                }
                // The fixed primary rows show names from UpscalingModes; Mode is named with the
                // current upscaler as context.
                SetText(_enabledRow.Value, Settings.Enabled.Value ? "On" : "Off");
                var upscaler = UpscalingModes.Name(Settings.Upscaler.Value);
                SetText(_upscalerRow.Value, upscaler);
                SetText(_modeRow.Value, UpscalingModes.Name(Settings.Preset.Value, Settings.Upscaler.Value));
                // In VR the row shows the separate VR frame generation setting instead of the
                // normal one.
                SetText(_frameGenerationRow.Value, vr
                    ? UpscalingModes.Name(Settings.VrFrameGeneration.Value)
                    : UpscalingModes.Name(Settings.FrameGeneration.Value));
                SetText(_frameMultiplierRow.Value, FrameMultiplierLabel(vr));
                SetText(_frameGenerationRow.Caption, FrameGenerationCaption(vr));
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("Could not refresh the BigScale settings panel: " + e.Message);
        }
        finally
        {
            _refreshing = false;
        }
    }

    private void RefreshNeuralPage(Page page)
    {
        foreach (var binding in page.Bindings)
        {
            // Rows without a schema entry are skipped; the slider keys refresh both the slider and
            // its text.
            if (!page.NeuralByRow.TryGetValue(binding.Row.GetInstanceID(), out var schema)) continue;
            switch (schema.Key)
            {
                case NeuralRenderingSchema.EnabledKey:
                    SetText(binding.Value, Settings.DLSS5MasterEnabled.Value ? "On" : "Off");
                    break;
                case NeuralRenderingSchema.PresetKey:
                    SetText(binding.Value, NeuralRenderingModes.Name(Settings.DLSS5Preset.Value));
                    break;
                case NeuralRenderingSchema.StrengthKey:
                    RefreshNeuralSlider(binding, Settings.DLSS5Strength.Value);
                    break;
                case NeuralRenderingSchema.DetailKey:
                    RefreshNeuralSlider(binding, Settings.DLSS5Detail.Value);
                    break;
                case NeuralRenderingSchema.ToneKey:
                    RefreshNeuralSlider(binding, Settings.DLSS5Tone.Value);
                    break;
                case NeuralRenderingSchema.TimingKey:
                    SetText(binding.Value, NeuralRenderingModes.Name(Settings.DLSS5Timing.Value));
                    break;
                case NeuralRenderingSchema.PassesKey:
                    SetText(binding.Value, Settings.DLSS5Passes.Value.ToString());
                    break;
                case NeuralRenderingSchema.CharacterMaskKey:
                    SetText(binding.Value, Settings.DLSS5CharacterMask.Value ? "On" : "Off");
                    break;
                case NeuralRenderingSchema.StatusKey:
                    SetText(binding.Value, Coordinator?.NeuralRenderingStatusText ?? "Waiting");
                    break;
            }
        }
    }

    /// <summary>
    /// A pending preview wins over the stored value, so a refresh during a drag does not snap the
    /// slider back. Otherwise the slider is set with SetValueWithoutNotify, so the preview listener
    /// does not mark the value pending again.
    /// </summary>
    private static void RefreshNeuralSlider(RowBinding binding, float value)
    {
        if (binding.SliderPending)
        {
            SetText(binding.Value,
                binding.SliderPreview.ToString("F2", CultureInfo.InvariantCulture));
            return;
        }

        var clamped = NeuralRenderingModes.ClampUnit(value, 1f);
        binding.SliderPreview = clamped;
        if (binding.Row.slider != null) binding.Row.slider.SetValueWithoutNotify(clamped);
        SetText(binding.Value, clamped.ToString("F2", CultureInfo.InvariantCulture));
    }

    private void CommitNeuralSlider(RowBinding binding)
    {
        // Does nothing unless a preview waits; the pending flag is cleared before the write, so a
        // second commit of the same value has no effect.
        if (binding == null || !binding.SliderPending) return;
        binding.SliderPending = false;
        var entry = binding.SliderEntry;
        if (entry == null) return;

        var clamped = NeuralRenderingModes.ClampUnit(binding.SliderPreview, 1f);
        binding.SliderPreview = clamped;
        // An unchanged value is neither written nor logged.
        if (entry.Value == clamped) return;
        entry.Value = clamped;
        Log.LogInfo("panel: " + binding.CaptionText + "=" +
            clamped.ToString("F2", CultureInfo.InvariantCulture) + ".");
    }

    /// <summary>
    /// Every binding is tried; one failing commit is logged and does not stop the others.
    /// </summary>
    private void FlushPendingSliders()
    {
        foreach (var page in _pages)
            foreach (var binding in page.Bindings)
                try { CommitNeuralSlider(binding); }
                catch (Exception e) { Log.LogWarning("Could not commit a Neural Rendering slider: " + e.Message); }
    }

    private static void UnregisterSlider(RowBinding binding)
    {
        var slider = binding.Row?.slider;
        if (slider == null) return;
        var id = slider.GetInstanceID();
        // Removed only when the registered binding is this exact one.
        if (SliderBindings.TryGetValue(id, out var registered) && ReferenceEquals(registered, binding))
            SliderBindings.Remove(id);
    }

    private string FrameGenerationCaption(bool vr)
    {
        var generation = Coordinator?.FrameGeneration;
        // The restart notice applies only outside VR and only when the frame-generation component
        // reports that a restart is needed for the requested kind.
        return !vr && generation != null && generation.RestartRequiredFor(RequestedFrameGeneration)
            ? "Frame Generation (Experimental) [RESTART REQUIRED!]"
            : "Frame Generation (Experimental)";
    }

    /// <summary>
    /// Off whenever upscaling is disabled; otherwise the stored kind passed through
    /// UpscalingModes.Selectable.
    /// </summary>
    private FrameGenerationKind RequestedFrameGeneration => Settings.Enabled.Value
        ? UpscalingModes.Selectable(Settings.FrameGeneration.Value) : FrameGenerationKind.Off;

    /// <summary>
    /// A missing coordinator counts as a reported maximum of 0.
    /// </summary>
    private int FrameMultiplierCeiling(FrameGenerationKind provider)
        => UpscalingModes.FrameMultiplierCeiling(provider,
            Coordinator?.FrameGeneration.ReportedMaximumMultiplier(provider) ?? 0);

    private string FrameMultiplierLabel(bool vr)
    {
        // In VR the label is only "2x" for the Fsr kind or "Off", matching the two VR choices.
        if (vr)
            return Settings.VrFrameGeneration.Value == FrameGenerationKind.Fsr ? "2x" : "Off";

        var requested = RequestedFrameGeneration;
        if (requested == FrameGenerationKind.Off) return "Off";
        var ceiling = FrameMultiplierCeiling(requested);
        if (ceiling < 2) return "Off";
        // The stored multiplier is clamped into 2..ceiling: with ceiling 4, a stored 6 shows "4x"
        // and a stored 1 shows "2x".
        return Math.Clamp(Settings.FrameMultiplier.Value, 2, Math.Max(2, ceiling)) + "x";
    }

    private void UpdateControlAvailability(bool vr)
    {
        // Frame generation stays adjustable in VR too, while the multiplier only when not in VR, a
        // provider is requested, and the ceiling allows more than the single choice 2x.
        SetArrowsInteractable(_frameGenerationRow, true);
        SetArrowsInteractable(_frameMultiplierRow, !vr
            && RequestedFrameGeneration != FrameGenerationKind.Off
            && FrameMultiplierCeiling(RequestedFrameGeneration) > 2);
        // Navigation is rebuilt only when the VR state changes, not on every refresh.
        if (vr == _vrLocked) return;
        _vrLocked = vr;
        RebuildNavigation();
    }

    private static void SetArrowsInteractable(RowBinding binding, bool interactable)
    {
        if (binding.Row.leftButton != null) binding.Row.leftButton.interactable = interactable;
        if (binding.Row.rightButton != null) binding.Row.rightButton.interactable = interactable;
    }

    /// <summary>
    /// Routes an arrow press on one of this panel's rows. The fixed primary rows are matched first;
    /// any other row is looked up in each page's neural map. Toggle rows flip regardless of
    /// direction.
    /// </summary>
    private void HandleDirection(SettingsRow row, int direction)
    {
        if (row == null || _disposed) return;
        if (row == _enabledRow.Row)
        {
            Toggle(Settings.Enabled, "Enabled");
        }
        else if (row == _upscalerRow.Row)
        {
            StepUpscaler(direction);
        }
        else if (row == _modeRow.Row)
        {
            StepMode(direction);
        }
        else if (row == _frameGenerationRow.Row)
        {
            StepFrameGeneration(direction);
        }
        else if (row == _frameMultiplierRow.Row)
        {
            StepFrameMultiplier(direction);
        }
        else
        {
            foreach (var page in _pages)
                if (page.NeuralByRow.TryGetValue(row.GetInstanceID(), out var schema))
                {
                    HandleNeuralDirection(schema, direction);
                    return;
                }
        }
    }

    private void HandleNeuralDirection(NeuralRenderingRow schema, int direction)
    {
        // Slider and status keys have no case here, so arrow input on them does nothing.
        switch (schema.Key)
        {
            case NeuralRenderingSchema.EnabledKey:
                Toggle(Settings.DLSS5MasterEnabled, "Enabled");
                break;
            case NeuralRenderingSchema.PresetKey:
                StepNeuralPreset(direction);
                break;
            case NeuralRenderingSchema.TimingKey:
                StepNeuralTiming(direction);
                break;
            case NeuralRenderingSchema.PassesKey:
                StepNeuralPasses(direction);
                break;
            case NeuralRenderingSchema.CharacterMaskKey:
                Toggle(Settings.DLSS5CharacterMask, "CharacterMask");
                break;
        }
    }

    /// <summary>
    /// Steps the neural preset through NeuralRenderingModes.StyleOrder, writes it, logs it and
    /// refreshes the panel.
    /// </summary>
    private void StepNeuralPreset(int direction)
    {
        var order = NeuralRenderingModes.StyleOrder;
        var index = Array.IndexOf(order, Settings.DLSS5Preset.Value);
        if (index < 0) index = 0;
        // Wraps in both directions. With 3 styles at index 0 and direction -1: (0 - 1 + 3) % 3 =
        // 2. An unknown stored value starts at index 0.
        index = (index + direction + order.Length) % order.Length;
        Settings.DLSS5Preset.Value = order[index];
        Log.LogInfo("panel: Preset=" + NeuralRenderingModes.Name(order[index]) + ".");
        Refresh();
    }

    /// <summary>
    /// Same wrap-around stepping as the preset, over NeuralRenderingModes.TimingOrder.
    /// </summary>
    private void StepNeuralTiming(int direction)
    {
        var order = NeuralRenderingModes.TimingOrder;
        var index = Array.IndexOf(order, Settings.DLSS5Timing.Value);
        if (index < 0) index = 0;
        index = (index + direction + order.Length) % order.Length;
        Settings.DLSS5Timing.Value = order[index];
        Log.LogInfo("panel: Timing=" + NeuralRenderingModes.Name(order[index]) + ".");
        Refresh();
    }

    private void StepNeuralPasses(int direction)
    {
        // The stored count is clamped first and then stepped; going past MaxPasses wraps to
        // MinPasses and going below MinPasses wraps to MaxPasses.
        var passes = NeuralRenderingModes.ClampPasses(Settings.DLSS5Passes.Value) + direction;
        passes = passes > NeuralRenderingModes.MaxPasses ? NeuralRenderingModes.MinPasses
            : passes < NeuralRenderingModes.MinPasses ? NeuralRenderingModes.MaxPasses : passes;
        Settings.DLSS5Passes.Value = passes;
        Log.LogInfo("panel: Passes=" + passes + ".");
        Refresh();
    }

    /// <summary>
    /// Each change is written to the config entry, logged, and followed by a refresh so the row
    /// shows the new value at once.
    /// </summary>
    private void Toggle(ConfigEntry<bool> entry, string name)
    {
        entry.Value = !entry.Value;
        Log.LogInfo("panel: " + name + "=" + entry.Value + ".");
        Refresh();
    }

    private void StepUpscaler(int direction)
    {
        var order = UpscalingModes.UpscalerOrder;
        // An unknown stored value counts as index 0, so stepping right from it lands on index 1.
        var index = Array.IndexOf(order, Settings.Upscaler.Value);
        if (index < 0) index = 0;
        index = (index + direction + order.Length) % order.Length;
        Settings.Upscaler.Value = order[index];
        Log.LogInfo("panel: Upscaler=" + UpscalingModes.Name(order[index]) + ".");
        Refresh();
    }

    /// <summary>
    /// Same wrap-around stepping over UpscalingModes.PresetOrder; the log names the mode in the
    /// context of the current upscaler.
    /// </summary>
    private void StepMode(int direction)
    {
        var order = UpscalingModes.PresetOrder;
        var index = Array.IndexOf(order, Settings.Preset.Value);
        if (index < 0) index = 0;
        index = (index + direction + order.Length) % order.Length;
        Settings.Preset.Value = order[index];
        Log.LogInfo("panel: Mode=" + UpscalingModes.Name(order[index], Settings.Upscaler.Value) + ".");
        Refresh();
    }

    private void StepFrameGeneration(int direction)
    {
        // In VR, either direction toggles the VR setting, and the normal frame generation setting
        // stays untouched.
        if (VrState.Active)
        {
            // In VR the row only switches between Off and FSR.
            Settings.VrFrameGeneration.Value = Settings.VrFrameGeneration.Value ==
                FrameGenerationKind.Fsr ? FrameGenerationKind.Off : FrameGenerationKind.Fsr;
            Log.LogInfo("panel: VrFrameGeneration=" +
                UpscalingModes.Name(Settings.VrFrameGeneration.Value) + ".");
            Refresh();
            return;
        }

        var order = UpscalingModes.FrameGenerationOrder;
        var index = Array.IndexOf(order, Settings.FrameGeneration.Value);
        if (index < 0) index = 0;
        index = (index + direction + order.Length) % order.Length;
        Settings.FrameGeneration.Value = order[index];
        Log.LogInfo("panel: FrameGeneration=" +
            UpscalingModes.Name(order[index]) + ".");
        Refresh();
    }

    /// <summary>
    /// Cycles the multiplier through 2..ceiling in either direction. Nothing happens in VR or when
    /// the ceiling is 2 or less, since 2x is then the only choice.
    /// </summary>
    private void StepFrameMultiplier(int direction)
    {
        if (VrState.Active) return;
        var provider = RequestedFrameGeneration;
        var ceiling = FrameMultiplierCeiling(provider);
        if (ceiling <= 2) return;

        var span = ceiling - 1;
        // With ceiling 4, span is 3: from 4 going right, (2 + 1 + 3) % 3 = 0 gives 2x; from 2
        // going left, (0 − 1 + 3) % 3 = 2 gives 4x.
        var offset = (Math.Clamp(Settings.FrameMultiplier.Value, 2, ceiling) - 2 + direction + span) % span;
        var requested = 2 + offset;
        Settings.FrameMultiplier.Value = requested;
        Log.LogInfo("panel: FrameMultiplier=" + requested + "x (requested " +
            UpscalingModes.Name(provider) + ", ceiling " + ceiling + "x).");
        Refresh();
    }

    /// <summary>
    /// A linear scan over every page's rows, including status rows.
    /// </summary>
    private bool Owns(SettingsRow row)
    {
        foreach (var page in _pages)
            foreach (var owned in page.All)
                if (owned == row) return true;

        return false;
    }

    internal static bool TryHandle(SettingsRow row, out SettingsPanel panel)
    {
        panel = null;
        if (row == null) return false;
        if (!PanelsByRow.TryGetValue(row.GetInstanceID(), out var found) || found == null) return false;
        // Both checks must pass: the ID must map to a live panel, and that panel must still list
        // the row as one of its own.
        if (found._disposed || !found.Owns(row)) return false;
        panel = found;
        return true;
    }

    // ---- lifetime ------------------------------------------------------------------------------

    internal void Dispose()
    {
        // Pending sliders are committed before the flag is set, so the last dragged value is still
        // written.
        if (_disposed) return;
        FlushPendingSliders();
        _disposed = true;

        try
        {
            // Restores the column and destroys the tabs first, then unregisters and destroys each
            // page's rows and cloned objects.
            ReleaseCategoryColumn(true);
            foreach (var page in _pages)
            {
                foreach (var binding in page.Bindings)
                {
                    var row = binding.Row;
                    if (row == null) continue;
                    var id = row.GetInstanceID();
                    if (PanelsByRow.TryGetValue(id, out var panel) && ReferenceEquals(panel, this))
                        PanelsByRow.Remove(id);
                    UnregisterSlider(binding);
                    ClearListeners(row.leftButton);
                    ClearListeners(row.rightButton);
                    ClearListeners(row.slider);
                }
                if (page.Category != null) Object.Destroy(page.Category.gameObject);
                if (page.CloneRoot != null) Object.Destroy(page.CloneRoot);
            }
        }
        catch (Exception e)
        {
            Log.LogWarning("Could not fully dispose the BigScale settings panel: " + e.Message);
        }

        if (_menu != null)
        {
            var menuId = _menu.GetInstanceID();
            // The menu's entries are removed only when this panel is the registered owner.
            // Clearing StartedMenus means AfterEnable will not rebuild for this menu until its
            // Start runs again.
            if (PanelsByMenu.TryGetValue(menuId, out var owner) && ReferenceEquals(owner, this))
            {
                PanelsByMenu.Remove(menuId);
                if (StartedMenus.TryGetValue(menuId, out var started) && started == _menu)
                    StartedMenus.Remove(menuId);
                BuildFailures.Remove(menuId);
            }
        }
        // Iterates over a copy, because entries are removed from the dictionary during the loop.
        foreach (var entry in new List<KeyValuePair<int, SettingsPanel>>(PanelsByHost))
            if (ReferenceEquals(entry.Value, this)) PanelsByHost.Remove(entry.Key);
    }

    internal static void HideAll()
    {
        // A copy is iterated, since Hide can lead to code that changes the registry.
        foreach (var panel in new List<SettingsPanel>(PanelsByMenu.Values))
            if (panel != null && !panel._disposed) panel.Hide();
    }

    internal static void DisposeAll()
    {
        var owned = new List<SettingsPanel>(PanelsByMenu.Values);
        // The registry is cleared before disposing, so each Dispose's owner check finds nothing to
        // remove; the other maps are then cleared wholesale.
        PanelsByMenu.Clear();
        foreach (var panel in owned) panel?.Dispose();
        PanelsByHost.Clear();
        PanelsByRow.Clear();
        SliderBindings.Clear();
        StartedMenus.Clear();
        BuildFailures.Clear();
    }

    /// <summary>
    /// Removing the entry first ensures a second OnDestroy for the same host disposes nothing.
    /// </summary>
    private static void DisposeHost(int hostId)
    {
        if (!PanelsByHost.Remove(hostId, out var panel) || panel == null) return;
        panel.Dispose();
    }

    internal static void RefreshVisible()
    {
        // Returns early when no panel exists; one failing panel is logged and does not stop the
        // others.
        if (PanelsByMenu.Count == 0) return;
        foreach (var panel in new List<SettingsPanel>(PanelsByMenu.Values))
            if (panel != null)
                try { panel.RefreshIfVisible(); }
                catch (Exception e) { Log.LogWarning("Could not refresh a BigScale settings panel: " + e.Message); }
    }

    /// <summary>
    /// Runs when an already built menu is enabled again: re-lists the tab, re-applies the layout,
    /// and refreshes once if any page has been shown before.
    /// </summary>
    private void OnScreenEnabled()
    {
        if (_disposed) return;
        EnsureCategoryButtonListed();
        ApplyCategoryLayout();
        foreach (var page in _pages)
            if (page.LocalisationStripped)
            {
                Refresh();
                return;
            }
    }

    /// <summary>
    /// Tab geometry in the shared column's space, plus the tab's local height and pivot and its up
    /// axis expressed in column space.
    /// </summary>
    private struct TabMeasurement
    {
        public float Top;
        public float Bottom;
        public float CenterY;
        public float MinX;
        public float MaxX;
        public float VerticalAxisY;
        public float HorizontalSpanY;
        public float LocalHeight;
        public float PivotY;
        public Vector3 UnitUpInCommon;
    }

    /// <summary>
    /// Added to the menu's GameObject so the panel is disposed when that object is destroyed.
    /// </summary>
    internal sealed class PanelHost : MonoBehaviour
    {
        private void OnDestroy()
        {
            try { DisposeHost(GetInstanceID()); }
            catch { }
        }
    }

    // ---- Harmony hooks --------------------------------------------------------------------------

    internal static class Patches
    {
        /// <summary>
        /// Equals the number of Patch calls in Install, so a smaller result from Install means some
        /// hooks are missing.
        /// </summary>
        internal const int HookCount = 13;

        /// <summary>
        /// Records the menu as started, clears any cached failure and builds right away.
        /// </summary>
        internal static void AfterStart(SettingsMenu __instance)
        {
            if (__instance == null) return;
            var id = __instance.GetInstanceID();
            StartedMenus[id] = __instance;
            BuildFailures.Remove(id);
            Ensure(__instance);
        }

        internal static void AfterEnable(SettingsMenu __instance)
        {
            if (__instance == null) return;

            // An existing panel only needs its tabs and texts refreshed; otherwise a menu that
            // reached Start gets a fresh build attempt.
            var owned = ForMenu(__instance);
            if (owned != null)
            {
                owned.OnScreenEnabled();
                return;
            }

            var id = __instance.GetInstanceID();
            // A menu that has not reached Start is left alone; Start will build it.
            if (!StartedMenus.TryGetValue(id, out var started) || started != __instance) return;

            // A started menu without a panel gets another build attempt each time it is enabled.
            BuildFailures.Remove(id);
            Ensure(__instance);
        }

        internal static void AfterDisable(SettingsMenu __instance)
        {
            // A menu without a panel of its own hides every panel instead.
            var panel = ForMenu(__instance);
            if (panel != null) panel.Hide();
            else HideAll();
        }

        internal static void AfterSwap(SettingsMenu __instance)
        {
            // The panel hides once the menu switches to a category that is not one of its pages.
            var owned = ForMenu(__instance);
            if (owned == null) return;

            // Stay visible only while the menu remains on one of this panel's pages.
            foreach (var page in owned._pages)
                if (__instance.activeCatagory == page.Category) return;
            owned.Hide();
        }

        /// <summary>
        /// For owned rows the prefix handles the press and returns false, which makes Harmony skip
        /// the game's method; other rows run natively.
        /// </summary>
        internal static bool BeforeLeft(SettingsRow __instance)
        {
            if (!TryHandle(__instance, out var panel)) return true;
            panel.HandleDirection(__instance, -1);
            return false;
        }

        internal static bool BeforeRight(SettingsRow __instance)
        {
            if (!TryHandle(__instance, out var panel)) return true;
            panel.HandleDirection(__instance, 1);
            return false;
        }

        /// <summary>
        /// Owned rows skip the game's select entirely, with no action of their own.
        /// </summary>
        internal static bool BeforeSelect0(SettingsRow __instance)
        {
            // Rows owned by a panel skip the native select handling.
            return !TryHandle(__instance, out _);
        }

        /// <summary>
        /// Only argument 0 steps forward; any other value is swallowed for owned rows without a
        /// change.
        /// </summary>
        internal static bool BeforeSelect(SettingsRow __instance, int __0)
        {
            if (!TryHandle(__instance, out var panel)) return true;
            if (__0 == 0) panel.HandleDirection(__instance, 1);
            return false;
        }

        /// <summary>
        /// The sign of the argument picks the direction; zero counts as forward.
        /// </summary>
        internal static bool BeforeCycle(SettingsRow __instance, int __0)
        {
            if (!TryHandle(__instance, out var panel)) return true;
            panel.HandleDirection(__instance, __0 < 0 ? -1 : 1);
            return false;
        }

        /// <summary>
        /// Owned rows refresh the whole panel instead of running the game's refresh, which would
        /// write the game's settings into them.
        /// </summary>
        internal static bool BeforeRefresh(SettingsRow __instance)
        {
            if (!TryHandle(__instance, out var panel)) return true;
            panel.Refresh();
            return false;
        }

        /// <summary>
        /// These postfixes run for every Selectable, so CommitSliderFromUi first checks that the
        /// instance is a registered slider.
        /// </summary>
        internal static void AfterSliderPointerUp(UnityEngine.UI.Selectable __instance)
            => CommitSliderFromUi(__instance);

        internal static void AfterSliderDeselect(UnityEngine.UI.Selectable __instance)
            => CommitSliderFromUi(__instance);

        // Keyboard arrow changes while the slider still holds the EventSystem selection.
        internal static void AfterSliderMove(UnityEngine.UI.Slider __instance)
            => CommitSliderFromUi(__instance);

        /// <summary>
        /// Commits a registered slider's pending preview; unknown Selectables, missing or disposed
        /// owners are ignored, and exceptions are logged instead of reaching the UI event.
        /// </summary>
        private static void CommitSliderFromUi(UnityEngine.UI.Selectable instance)
        {
            if (instance == null) return;
            try
            {
                if (!SliderBindings.TryGetValue(instance.GetInstanceID(), out var binding)) return;
                var owner = binding.Owner;
                if (owner == null || owner._disposed) return;
                owner.CommitNeuralSlider(binding);
            }
            catch (Exception e)
            {
                Log.LogWarning("Could not commit a Neural Rendering slider from the UI: " + e.Message);
            }
        }

        /// <summary>
        /// Installs each hook independently and returns how many succeeded. The SettingsMenu hooks
        /// and the slider move hook are postfixes; the SettingsRow and Selectable hooks are
        /// prefixes.
        /// </summary>
        internal static int Install(HarmonyLib.Harmony harmony, Action<string> log)
        {
            var installed = 0;
            installed += Patch(harmony, typeof(SettingsMenu), "Start", "AfterStart", null, log, true);
            installed += Patch(harmony, typeof(SettingsMenu), "OnEnable", "AfterEnable", null, log, true);
            installed += Patch(harmony, typeof(SettingsMenu), "OnDisable", "AfterDisable", null, log, true);
            installed += Patch(harmony, typeof(SettingsMenu), "SwapToCatagory", "AfterSwap", new[] { typeof(SettingsCatagory) }, log, true);
            installed += Patch(harmony, typeof(SettingsRow), "ActionLeft", "BeforeLeft", null, log);
            installed += Patch(harmony, typeof(SettingsRow), "ActionRight", "BeforeRight", null, log);
            installed += Patch(harmony, typeof(SettingsRow), "ActionSelect0", "BeforeSelect0", null, log);
            installed += Patch(harmony, typeof(SettingsRow), "ActionSelect", "BeforeSelect", new[] { typeof(int) }, log);
            installed += Patch(harmony, typeof(SettingsRow), "ActionCycle", "BeforeCycle", new[] { typeof(int) }, log);
            installed += Patch(harmony, typeof(SettingsRow), "Refresh", "BeforeRefresh", null, log);
            installed += Patch(harmony, typeof(UnityEngine.UI.Selectable), "OnPointerUp", "AfterSliderPointerUp",
                new[] { typeof(PointerEventData) }, log);
            installed += Patch(harmony, typeof(UnityEngine.UI.Selectable), "OnDeselect", "AfterSliderDeselect",
                new[] { typeof(BaseEventData) }, log);
            installed += Patch(harmony, typeof(UnityEngine.UI.Slider), "OnMove", "AfterSliderMove",
                new[] { typeof(AxisEventData) }, log, true);
            return installed;
        }

        private static int Patch(HarmonyLib.Harmony harmony, Type type, string method,
            string patchName, Type[] signature, Action<string> log, bool postfix = false)
        {
            try
            {
                // A null signature looks the method up by name only; an explicit signature selects
                // the overload.
                var target = signature == null
                    ? AccessTools.Method(type, method)
                    : AccessTools.Method(type, method, signature);
                if (target == null)
                {
                    log($"settings hook {type.Name}.{method}: method not found, that interaction stays native.");
                    return 0;
                }

                var hook = new HarmonyMethod(typeof(Patches), patchName);
                // The hook is passed as either prefix or postfix, never both; a missing method or
                // a throwing patch counts as 0 and leaves that interaction native.
                harmony.Patch(target, postfix ? null : hook, postfix ? hook : null);
                return 1;
            }
            catch (Exception e)
            {
                log($"settings hook {type.Name}.{method} unavailable ({e.GetType().Name}): {e.Message}");
                return 0;
            }
        }
    }
}
