// Stand-in for the game itself: what its scenes and assets would hold, built in code when the
// game starts (the render pipeline asset and shaders, then the gameplay scene: world manager,
// cameras, players, the global volume, the hold-TAB HUD, the settings menu, an event system), the
// player's actions as plain calls on those objects, and read-outs of what the screen shows. Only
// the example and the tests call it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Game
{
    private const int PlayerLayer = 8;
    private const int UiLayer = 5;

    private static readonly string[] CatagoryNames =
        { "General", "Interface", "Audio", "Microphone", "Graphics", "Display", "Controls", "Rebind" };

    private static bool s_InWorld;
    private static Scene s_Scene;
    private static bool s_ShortGraphicsPage;
    private static bool s_WithFpsDisplay = true;
    private static readonly HashSet<string> s_WithoutShaders = new(StringComparer.OrdinalIgnoreCase);
    private static TMP_FontAsset s_Font;
    private static SettingsMenu s_Menu;
    private static RectTransform s_Column;
    private static Transform s_Pages;
    private static WorldMenuManager s_WorldMenu;
    private static Slider s_HeldSlider;
    private static GameObject s_LocalPlayer;

    /// <summary>
    /// Starts the game: graphics set up once, then the gameplay scene. The options build the
    /// broken variants: a Graphics page with three rows, a details overlay without its FPSDisplay,
    /// a build without some shaders (a name, or "shader/pass" as UsePass names one pass).
    /// </summary>
    public static void Start(bool shortGraphicsPage = false, bool withFpsDisplay = true, IEnumerable<string> withoutShaders = null)
    {
        s_ShortGraphicsPage = shortGraphicsPage;
        s_WithFpsDisplay = withFpsDisplay;
        if (withoutShaders != null) s_WithoutShaders.UnionWith(withoutShaders);
        SetUpGraphics();
        EnterWorld();
    }

    // ---- the player's actions -------------------------------------------------------------------

    /// <summary>Builds the gameplay scene (again after LeaveWorld).</summary>
    public static void EnterWorld()
    {
        if (s_InWorld) return;
        s_InWorld = true;
        s_Scene = SceneManager.GetActiveScene();
        s_Font ??= new TMP_FontAsset { name = "LiberationSans SDF" };
        new GameObject("EventSystem").AddComponent<EventSystem>();
        BuildWorld();
        BuildHud();
        BuildSettingsMenu();
    }

    /// <summary>Unloads the gameplay scene: sceneUnloaded now, its objects at the end of the frame.</summary>
    public static void LeaveWorld()
    {
        if (!s_InWorld) return;
        s_InWorld = false;
        s_Menu = null;
        s_Column = null;
        s_Pages = null;
        s_WorldMenu = null;
        SceneManager.UnloadScene(s_Scene);
    }

    /// <summary>
    /// The local player dies (false) or respawns (true): its character is deactivated meanwhile,
    /// so the world runs on without a ready local player.
    /// </summary>
    public static void SetLocalPlayerAlive(bool alive)
    {
        var player = WorldManager.localPlayerCharacter;
        if (player != null) s_LocalPlayer = player.gameObject;
        if (s_LocalPlayer != null) s_LocalPlayer.SetActive(alive);
    }

    public static void OpenSettings()
    {
        if (s_Menu != null) s_Menu.gameObject.SetActive(true);
    }

    public static void CloseSettings()
    {
        if (s_Menu != null) s_Menu.gameObject.SetActive(false);
    }

    /// <summary>Clicks the visible category tab with this label.</summary>
    public static bool PressTab(string label)
    {
        Button tab = FindTab(label);
        tab?.OnPointerClick(new PointerEventData(EventSystem.current));
        return tab != null;
    }

    /// <summary>Clicks the left or right arrow of the visible row with this caption.</summary>
    public static bool PressArrow(string caption, bool right)
    {
        Button arrow = right ? FindRow(caption)?.rightButton : FindRow(caption)?.leftButton;
        if (arrow == null || !arrow.gameObject.activeInHierarchy) return false;
        arrow.OnPointerClick(new PointerEventData(EventSystem.current));
        return true;
    }

    /// <summary>The row's own input handlers: ActionLeft, ActionRight, ActionSelect0, ActionSelect(n), ActionCycle(n).</summary>
    public static bool RowAction(string caption, string action, int argument = 0)
    {
        SettingsRow row = FindRow(caption);
        if (row == null) return false;
        switch (action)
        {
            case "ActionLeft": row.ActionLeft(); break;
            case "ActionRight": row.ActionRight(); break;
            case "ActionSelect0": row.ActionSelect0(); break;
            case "ActionSelect": row.ActionSelect(argument); break;
            case "ActionCycle": row.ActionCycle(argument); break;
            default: return false;
        }
        return true;
    }

    /// <summary>Presses on the row's slider, drags it to the value and releases it.</summary>
    public static bool DragSlider(string caption, float value)
    {
        if (!HoldSlider(caption, value)) return false;
        ReleaseSlider();
        return true;
    }

    /// <summary>Presses on the row's slider and drags it to the value, keeping the pointer down.</summary>
    public static bool HoldSlider(string caption, float value)
    {
        Slider slider = FindRow(caption)?.slider;
        if (slider == null || !slider.IsInteractable()) return false;
        slider.OnPointerDown(new PointerEventData(EventSystem.current));
        slider.value = value;
        s_HeldSlider = slider;
        return true;
    }

    /// <summary>Lets go of the slider held by HoldSlider.</summary>
    public static void ReleaseSlider()
    {
        if (s_HeldSlider != null) s_HeldSlider.OnPointerUp(new PointerEventData(EventSystem.current));
        s_HeldSlider = null;
    }

    /// <summary>Selects the row's slider, or its first selectable, or else the category tab with this label.</summary>
    public static bool Select(string caption)
    {
        SettingsRow row = FindRow(caption);
        Selectable target = row == null ? FindTab(caption) : row.slider != null ? row.slider : row.FirstSelectable;
        if (target == null || EventSystem.current == null) return false;
        EventSystem.current.SetSelectedGameObject(target.gameObject);
        return true;
    }

    public static void Deselect() => EventSystem.current?.SetSelectedGameObject(null);

    /// <summary>A move key (left, right, up, down) sent to the selected object.</summary>
    public static bool Move(string direction)
    {
        EventSystem events = EventSystem.current;
        GameObject selected = events != null ? events.currentSelectedGameObject : null;
        if (selected == null || !Enum.TryParse(direction, true, out MoveDirection dir)) return false;
        var data = new AxisEventData(events) { moveDir = dir };
        foreach (Selectable selectable in selected.GetComponents<Selectable>()) selectable.OnMove(data);
        return true;
    }

    public static void HoldTab()
    {
        if (s_WorldMenu != null) s_WorldMenu.detailsHeld = true;
    }

    public static void ReleaseTab()
    {
        if (s_WorldMenu != null) s_WorldMenu.detailsHeld = false;
    }

    // ---- read-outs -------------------------------------------------------------------------------

    /// <summary>The visible settings page: one line per row, caption = value, and whether it can be changed.</summary>
    public static string SettingsPage()
    {
        var text = new StringBuilder();
        if (s_Pages == null) return "";
        for (int i = 0; i < s_Pages.childCount; i++)
        {
            SettingsCatagory page = s_Pages.GetChild(i).GetComponent<SettingsCatagory>();
            if (page == null || !page.gameObject.activeInHierarchy || page.rows == null) continue;
            text.Append("page ").Append(page.name).Append('\n');
            foreach (SettingsRow row in page.rows)
                if (row != null)
                    text.Append("  ").Append(CaptionOf(row)).Append(" = ").Append(ValueOf(row))
                        .Append(Interactable(row) ? "" : " (locked)").Append('\n');
        }
        return text.ToString();
    }

    /// <summary>The category column, top to bottom by position: label, top and bottom edge, the selected tab marked.</summary>
    public static string TabColumn()
    {
        var tabs = new List<(string Label, float Top, float Bottom)>();
        foreach (RectTransform tab in Tabs())
        {
            Rect area = WorldArea(tab);
            bool selected = tab.gameObject == EventSystem.current?.currentSelectedGameObject;
            tabs.Add((LabelOf(tab) + (selected ? " [selected]" : ""), area.yMax, area.yMin));
        }
        tabs.Sort((a, b) => b.Top.CompareTo(a.Top));
        var text = new StringBuilder();
        foreach ((string label, float top, float bottom) in tabs)
            text.Append(label).Append(" (").Append(F(top)).Append("..").Append(F(bottom)).Append(")\n");
        return text.ToString();
    }

    /// <summary>The shown texts of the details overlay, in order, with their rectangles on screen.</summary>
    public static string DetailsOverlay()
    {
        Transform overlay = s_WorldMenu != null ? s_WorldMenu.detailsOverlay : null;
        if (overlay == null || !overlay.gameObject.activeInHierarchy) return "";
        var text = new StringBuilder();
        foreach (TMP_Text label in overlay.GetComponentsInChildren<TMP_Text>(false))
        {
            Rect area = WorldArea(label.rectTransform);
            text.Append('"').Append(label.text.Replace("\n", "\\n")).Append("\" at (").Append(F(area.xMin)).Append(", ")
                .Append(F(area.yMin)).Append(") size ").Append(F(area.width)).Append('x').Append(F(area.height)).Append('\n');
        }
        return text.ToString();
    }

    // ---- building --------------------------------------------------------------------------------

    private static void SetUpGraphics()
    {
        if (GraphicsSettings.defaultRenderPipeline == null)
            GraphicsSettings.defaultRenderPipeline = new UniversalRenderPipelineAsset
            {
                name = "GameURP", renderScale = 1f, msaaSampleCount = 4, upscalingFilter = UpscalingFilterSelection.Auto,
            };
        LoadShader("Hidden/Internal-Colored",
            new[] { "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull", "_ZBias" },
            ("", null));
        LoadShader("Universal Render Pipeline/Lit", new[] { "_BaseMap", "_BaseColor", "_Cull", "_ZWrite" },
            ("ForwardLit", "UniversalForward"), ("ShadowCaster", "ShadowCaster"), ("DepthOnly", "DepthOnly"),
            ("MotionVectors", "MotionVectors"));
        foreach (string name in new[] { "househouse/PlayerSkin", "househouse/PlayerClothes", "househouse/PlayerEyes", "househouse/PlayerNose" })
            LoadShader(name, new[] { "_BaseMap", "_BaseColor" },
                ("ForwardLit", "UniversalForward"), ("ShadowCaster", "ShadowCaster"), ("DepthOnly", "DepthOnly"));
    }

    // Loaded once, unless the build left the shader or some of its passes out.
    private static void LoadShader(string name, string[] properties, params (string Name, string LightMode)[] passes)
    {
        if (Shader.Find(name) != null || s_WithoutShaders.Contains(name)) return;
        new Shader(name, properties, Array.FindAll(passes, pass => !s_WithoutShaders.Contains(name + "/" + pass.Name)));
    }

    private static void BuildWorld()
    {
        var world = new GameObject("WorldManager").AddComponent<WorldManager>();

        var rig = new GameObject("CameraRig");
        var references = rig.AddComponent<PlayerCameraReferences>();
        var playerCamera = new GameObject("PlayerCamera").AddComponent<Camera>();
        playerCamera.transform.SetParent(rig.transform, false);
        playerCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        playerCamera.fieldOfView = 70f;
        playerCamera.depth = 0f;
        playerCamera.cullingMask = ~(1 << UiLayer);
        var playerData = playerCamera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        playerData.renderPostProcessing = true;
        playerData.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
        playerData.stopNaN = true;
        var uiCamera = new GameObject("UICamera").AddComponent<Camera>();
        uiCamera.transform.SetParent(rig.transform, false);
        uiCamera.depth = 1f;
        uiCamera.cullingMask = 1 << UiLayer;
        // An overlay camera outside any stack: the player camera is the frame's only base camera.
        uiCamera.gameObject.AddComponent<UniversalAdditionalCameraData>().renderType = CameraRenderType.Overlay;
        references.playerCamera = playerCamera;
        references.playerUICamera = uiCamera;
        world.playerCameraReferences = references;

        BuildPlayer("LocalPlayer", true, new Vector3(0f, 0f, 0f));
        BuildPlayer("RemotePlayer", false, new Vector3(2f, 0f, 4f));

        // The scene's global volume, as the volume stack resolves it for every camera.
        VolumeStack volume = VolumeManager.instance.stack;
        // No Volume component is built: these values go straight onto the shared stack, whereas in
        // URP the stack is reset and rebuilt from the scene's volumes each time a camera's volumes
        // are updated.
        volume.GetComponent<Bloom>().intensity.value = 0.5f;
        volume.GetComponent<DepthOfField>().mode.value = DepthOfFieldMode.Gaussian;
        volume.GetComponent<MotionBlur>().intensity.value = 0.3f;
        volume.GetComponent<Vignette>().intensity.value = 0.25f;
        volume.GetComponent<Tonemapping>().mode.value = TonemappingMode.ACES;
    }

    // A body (skinned, the game's skin shader), clothes (skinned, URP Lit), a head with two
    // submeshes (skin and eyes) and, for the local player, the nose shown only to its owner.
    private static void BuildPlayer(string name, bool local, Vector3 position)
    {
        var root = new GameObject(name) { layer = PlayerLayer };
        root.transform.position = position;
        var body = AddRenderer<SkinnedMeshRenderer>(root, "Body", 1, "househouse/PlayerSkin");
        body.sharedMesh = MakeMesh(name + "_Body", 1);
        var clothes = AddRenderer<SkinnedMeshRenderer>(root, "Clothes", 1, "Universal Render Pipeline/Lit");
        clothes.sharedMesh = MakeMesh(name + "_Clothes", 1);
        var head = AddRenderer<MeshRenderer>(root, "Head", 2, "househouse/PlayerSkin", "househouse/PlayerEyes");
        head.gameObject.AddComponent<MeshFilter>().sharedMesh = MakeMesh(name + "_Head", 2);
        if (local)
        {
            var nose = AddRenderer<MeshRenderer>(root, "Nose", 1, "househouse/PlayerNose");
            nose.gameObject.AddComponent<MeshFilter>().sharedMesh = MakeMesh(name + "_Nose", 1);
        }
        // Added last, as the spawner does once the model is assembled.
        root.AddComponent<PlayerCharacter>().isLocalPlayer = local;
    }

    private static T AddRenderer<T>(GameObject root, string name, int submeshes, params string[] shaders) where T : Renderer
    {
        var part = new GameObject(name) { layer = PlayerLayer };
        part.transform.SetParent(root.transform, false);
        var renderer = part.AddComponent<T>();
        var materials = new List<Material>();
        // A material whose shader the build left out is left out with it.
        for (int i = 0; i < shaders.Length; i++)
            if (Shader.Find(shaders[i]) != null)
                materials.Add(new Material(Shader.Find(shaders[i])) { name = root.name + "_" + name + "_" + i });
        renderer.sharedMaterials = new Il2CppReferenceArray<Material>(materials.ToArray());
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
        return renderer;
    }

    // A box, split into the given number of submeshes.
    private static Mesh MakeMesh(string name, int submeshes)
    {
        var mesh = new Mesh { name = name, subMeshCount = submeshes };
        mesh.vertices = new Il2CppStructArray<Vector3>(new[]
        {
            new Vector3(-0.3f, 0f, -0.2f), new Vector3(0.3f, 0f, -0.2f), new Vector3(0.3f, 1.8f, -0.2f), new Vector3(-0.3f, 1.8f, -0.2f),
            new Vector3(-0.3f, 0f, 0.2f), new Vector3(0.3f, 0f, 0.2f), new Vector3(0.3f, 1.8f, 0.2f), new Vector3(-0.3f, 1.8f, 0.2f),
        });
        mesh.triangles = new Il2CppStructArray<int>(new[]
        {
            0, 2, 1, 0, 3, 2, 4, 5, 6, 4, 6, 7, 0, 1, 5, 0, 5, 4, 3, 6, 2, 3, 7, 6, 0, 4, 7, 0, 7, 3, 1, 2, 6, 1, 6, 5,
        });
        mesh.bounds = new Bounds(new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.4f));
        return mesh;
    }

    // The hold-TAB HUD: a screen canvas whose details overlay (hidden until TAB is held) shows
    // the FPS read-out near its lower-left corner.
    private static void BuildHud()
    {
        RectTransform canvas = MakeCanvas("HUDCanvas");
        RectTransform overlay = MakeRect("DetailsOverlay", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        overlay.gameObject.SetActive(false);
        RectTransform counter = MakeRect("FPSCounter", overlay, Vector2.zero, Vector2.zero, new Vector2(24f, 96f), new Vector2(320f, 40f));
        counter.pivot = Vector2.zero;
        TextMeshProUGUI text = MakeText(counter.gameObject, "", 28f, TextAlignmentOptions.BottomLeft);
        if (s_WithFpsDisplay) counter.gameObject.AddComponent<FPSDisplay>().textField = text;

        s_WorldMenu = new GameObject("WorldMenuManager").AddComponent<WorldMenuManager>();
        s_WorldMenu.detailsOverlay = overlay;
    }

    private static void BuildSettingsMenu()
    {
        RectTransform canvas = MakeCanvas("MenuCanvas");
        RectTransform root = MakeRect("SettingsMenu", canvas, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        // Closed until the player opens it, so its Awake and Start wait for that.
        root.gameObject.SetActive(false);
        s_Menu = root.gameObject.AddComponent<SettingsMenu>();

        s_Column = MakeRect("Categories", root, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(80f, 0f), new Vector2(260f, 600f));
        s_Column.pivot = new Vector2(0f, 0.5f);
        var columnLayout = s_Column.gameObject.AddComponent<VerticalLayoutGroup>();
        columnLayout.spacing = 10f;
        RectTransform pages = MakeRect("Pages", root, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(160f, 0f), new Vector2(1200f, 800f));
        s_Pages = pages;

        var catagories = new SettingsCatagory[CatagoryNames.Length];
        for (int i = 0; i < CatagoryNames.Length; i++)
        {
            string label = CatagoryNames[i];
            RectTransform tab = MakeRect("Tab" + label, s_Column, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(260f, 50f));
            var button = tab.gameObject.AddComponent<Button>();
            RectTransform caption = MakeRect("Label", tab, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Localize(MakeText(caption.gameObject, label, 28f, TextAlignmentOptions.Center), label);

            RectTransform pageRect = MakeRect(label, pages, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            pageRect.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 8f;
            var page = pageRect.gameObject.AddComponent<SettingsCatagory>();
            page.catagoryButton = button;
            page.rows = new Il2CppReferenceArray<SettingsRow>(BuildRows(label, pageRect).ToArray());
            pageRect.gameObject.SetActive(false);
            catagories[i] = page;
            // The tab's click is wired like the inspector does: clones of the tab do not inherit it.
            button.onClick.AddListener(new Action(() => s_Menu.SwapToCatagory(page)));
        }
        columnLayout.SetLayoutVertical();
        // The tabs lead up and down the column to each other; its ends lead nowhere.
        for (int i = 0; i < catagories.Length; i++)
            catagories[i].catagoryButton.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = i > 0 ? catagories[i - 1].catagoryButton : null,
                selectOnDown = i < catagories.Length - 1 ? catagories[i + 1].catagoryButton : null,
            };
        s_Menu.catagoryGeneral = catagories[0];
        s_Menu.catagoryInterface = catagories[1];
        s_Menu.catagoryAudio = catagories[2];
        s_Menu.catagoryMicrophone = catagories[3];
        s_Menu.catagoryGraphics = catagories[4];
        s_Menu.catagoryDisplay = catagories[5];
        s_Menu.catagoryControls = catagories[6];
        s_Menu.catagoryRebind = catagories[7];
    }

    private static List<SettingsRow> BuildRows(string page, RectTransform parent)
    {
        var rows = new List<SettingsRow>();
        switch (page)
        {
            case "General":
                rows.Add(OptionsRow(parent, "Head Bob", SettingsType.None, 1, "Off", "On"));
                break;
            case "Interface":
                rows.Add(OptionsRow(parent, "Show Names", SettingsType.None, 1, "Off", "On"));
                break;
            case "Audio":
                rows.Add(SliderRow(parent, "Master Volume", SettingsType.None, 0f, 100f, true, 80f));
                break;
            case "Microphone":
                rows.Add(OptionsRow(parent, "Push To Talk", SettingsType.None, 0, "Off", "On"));
                break;
            case "Graphics":
                rows.Add(OptionsRow(parent, "Quality", SettingsType.Quality, 2, "Low", "Medium", "High", "Ultra"));
                rows.Add(OptionsRow(parent, "Shadows", SettingsType.Shadows, 2, "Off", "Low", "High"));
                if (!s_ShortGraphicsPage)
                {
                    rows.Add(OptionsRow(parent, "Texture Quality", SettingsType.TextureQuality, 2, "Low", "Medium", "High"));
                    rows.Add(OptionsRow(parent, "VSync", SettingsType.VSync, 1, "Off", "On"));
                }
                rows.Add(SliderRow(parent, "Field Of View", SettingsType.FieldOfView, 60f, 110f, true, 80f));
                break;
            case "Display":
                rows.Add(OptionsRow(parent, "Window Mode", SettingsType.None, 0, "Fullscreen", "Windowed", "Borderless"));
                break;
            case "Controls":
                rows.Add(SliderRow(parent, "Mouse Sensitivity", SettingsType.None, 0.1f, 5f, false, 1f));
                break;
        }
        return rows;
    }

    // Title, a Variable label holding the option text, and the two arrows.
    private static SettingsRow OptionsRow(RectTransform parent, string caption, SettingsType type, int index, params string[] options)
    {
        SettingsRow row = MakeRow(parent, caption, type);
        RectTransform variable = MakeRect("Variable", row.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(250f, 0f), new Vector2(280f, 60f));
        RectTransform value = MakeRect("Value", variable, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        row.arrayLabel = variable.gameObject.AddComponent<LocalizedText>();
        row.arrayLabel.textElement = MakeText(value.gameObject, "", 32f, TextAlignmentOptions.Center);
        row.leftButton = MakeArrow(row.transform, "LeftArrow", "<", 70f);
        row.rightButton = MakeArrow(row.transform, "RightArrow", ">", 430f);
        row.options = options;
        row.selectedIndex = index;
        row.allSelectables = new Il2CppReferenceArray<Selectable>(new Selectable[] { row.leftButton, row.rightButton });
        // Wired like the inspector does: clones of the row do not inherit these listeners.
        row.leftButton.onClick.AddListener(new Action(row.ActionLeft));
        row.rightButton.onClick.AddListener(new Action(row.ActionRight));
        row.Load();
        row.Refresh();
        return row;
    }

    // Title, the slider, and the VariableDisplay label showing its value.
    private static SettingsRow SliderRow(RectTransform parent, string caption, SettingsType type, float min, float max, bool whole, float value)
    {
        SettingsRow row = MakeRow(parent, caption, type);
        row.slider = MakeRect("Slider", row.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(250f, 0f), new Vector2(300f, 20f))
            .gameObject.AddComponent<Slider>();
        row.slider.minValue = min;
        row.slider.maxValue = max;
        row.slider.wholeNumbers = whole;
        row.slider.SetValueWithoutNotify(value);
        RectTransform display = MakeRect("VariableDisplay", row.transform, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(470f, 0f), new Vector2(100f, 60f));
        row.sliderLabel = display.gameObject.AddComponent<LocalizedText>();
        row.sliderLabel.textElement = MakeText(display.gameObject, "", 32f, TextAlignmentOptions.Center);
        row.allSelectables = new Il2CppReferenceArray<Selectable>(new Selectable[] { row.slider });
        row.slider.onValueChanged.AddListener(new Action<float>(row.OnSliderChanged));
        row.Load();
        row.Refresh();
        return row;
    }

    private static SettingsRow MakeRow(RectTransform parent, string caption, SettingsType type)
    {
        RectTransform rect = MakeRect("Row" + caption.Replace(" ", ""), parent, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), Vector2.zero, new Vector2(1100f, 60f));
        var row = rect.gameObject.AddComponent<SettingsRow>();
        row.settingsType = type;
        RectTransform title = MakeRect("Title", rect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-300f, 0f), new Vector2(500f, 60f));
        row.title = Localize(MakeText(title.gameObject, caption, 32f, TextAlignmentOptions.Left), caption);
        return row;
    }

    private static Button MakeArrow(Transform row, string name, string glyph, float x)
    {
        RectTransform arrow = MakeRect(name, row, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(x, 0f), new Vector2(60f, 60f));
        RectTransform label = MakeRect("Text", arrow, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        MakeText(label.gameObject, glyph, 32f, TextAlignmentOptions.Center);
        return arrow.gameObject.AddComponent<Button>();
    }

    // A screen-space canvas: its rect is the 1920x1080 screen, so world units are pixels.
    private static RectTransform MakeCanvas(string name)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.gameObject.layer = UiLayer;
        // The canvas rect is sized and placed by hand here, whereas in Unity a root screen-space
        // canvas drives its own RectTransform to match the screen.
        rect.sizeDelta = new Vector2(1920f, 1080f);
        rect.position = new Vector3(960f, 540f, 0f);
        rect.gameObject.AddComponent<Canvas>();
        return rect;
    }

    private static RectTransform MakeRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.gameObject.layer = UiLayer;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    private static TextMeshProUGUI MakeText(GameObject host, string text, float size, TextAlignmentOptions alignment)
    {
        var label = host.AddComponent<TextMeshProUGUI>();
        label.font = s_Font;
        label.fontSize = size;
        label.alignment = alignment;
        label.text = text;
        return label;
    }

    private static LocalizedText Localize(TMP_Text text, string key)
    {
        var localized = text.gameObject.AddComponent<LocalizedText>();
        localized.key = key;
        localized.textElement = text;
        return localized;
    }

    // ---- lookups ---------------------------------------------------------------------------------

    private static IEnumerable<RectTransform> Tabs()
    {
        if (s_Column == null) yield break;
        for (int i = 0; i < s_Column.childCount; i++)
            if (s_Column.GetChild(i) is RectTransform tab && tab.gameObject.activeSelf && tab.GetComponent<Button>() != null)
                yield return tab;
    }

    private static Button FindTab(string label)
    {
        foreach (RectTransform tab in Tabs())
            if (string.Equals(LabelOf(tab), label, StringComparison.OrdinalIgnoreCase)) return tab.GetComponent<Button>();
        return null;
    }

    private static string LabelOf(Component tab) => tab.GetComponentInChildren<TMP_Text>(true)?.text ?? "";

    private static SettingsRow FindRow(string caption)
    {
        if (s_Pages == null) return null;
        for (int i = 0; i < s_Pages.childCount; i++)
        {
            SettingsCatagory page = s_Pages.GetChild(i).GetComponent<SettingsCatagory>();
            if (page == null || !page.gameObject.activeInHierarchy || page.rows == null) continue;
            foreach (SettingsRow row in page.rows)
                if (row != null && string.Equals(CaptionOf(row), caption, StringComparison.OrdinalIgnoreCase)) return row;
        }
        return null;
    }

    private static string CaptionOf(SettingsRow row) => row.transform.Find("Title")?.GetComponent<TMP_Text>()?.text ?? "";

    private static string ValueOf(SettingsRow row)
    {
        Transform node = row.transform.Find("Variable") ?? row.transform.Find("VariableDisplay");
        return node?.GetComponentInChildren<TMP_Text>(true)?.text ?? "";
    }

    private static bool Interactable(SettingsRow row)
    {
        if (row.leftButton != null && row.leftButton.gameObject.activeSelf)
            return row.leftButton.interactable && (row.rightButton == null || row.rightButton.interactable);
        return row.slider != null && row.slider.gameObject.activeSelf && row.slider.interactable;
    }

    private static Rect WorldArea(RectTransform rect)
    {
        var corners = new Il2CppStructArray<Vector3>(4);
        rect.GetWorldCorners(corners);
        return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
    }

    private static string F(float value) => value.ToString("F1", CultureInfo.InvariantCulture);
}
