// Stand-in for the game's settings menu: the menu with its eight category pages and their tabs,
// the rows (arrows that step a stored option, sliders with a value label), the saved values the
// rows write, and the localisation component that writes a label's text when it is enabled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum SettingsType
{
    None = 0,
    Quality,
    Shadows,
    AntiAliasing,
    VSync,
    TextureQuality,
    FieldOfView,
    Brightness,
}

/// <summary>The game's saved settings, by type.</summary>
public static class GameSettings
{
    private static readonly Dictionary<SettingsType, float> s_Values = new();

    public static float Get(SettingsType type, float fallback) => s_Values.TryGetValue(type, out float value) ? value : fallback;

    public static void Set(SettingsType type, float value) => s_Values[type] = value;
}

public class LocalizedText : MonoBehaviour
{
    // The game ships in English, where the key is the text.
    public string key;
    public TMP_Text textElement;

    private void OnEnable()
    {
        if (textElement != null && !string.IsNullOrEmpty(key)) textElement.text = key;
    }
}

public class SettingsCatagory : MonoBehaviour
{
    public Il2CppReferenceArray<SettingsRow> rows;
    public Selectable catagoryButton;
}

public class SettingsRow : MonoBehaviour
{
    public SettingsType settingsType;
    public bool saveSelf = true;
    public SettingsMenu settingsMenu;
    public GameObject hanger;
    public LocalizedText title;
    public LocalizedText arrayLabel;
    public LocalizedText sliderLabel;
    public Button leftButton;
    public Button rightButton;
    public Slider slider;
    public Il2CppReferenceArray<Selectable> allSelectables;
    public string[] options;
    public int selectedIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionLeft() => ActionCycle(-1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionRight() => ActionCycle(1);

    /// <summary>The select button advances an options row.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionSelect0() => ActionCycle(1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionSelect(int index)
    {
        if (options == null || options.Length == 0) return;
        selectedIndex = Math.Clamp(index, 0, options.Length - 1);
        Store(selectedIndex);
        Refresh();
    }

    /// <summary>Steps the option (wrapping) or the slider (by whole steps or tenths of its range).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ActionCycle(int step)
    {
        if (slider != null)
        {
            slider.value += step * (slider.wholeNumbers ? 1f : (slider.maxValue - slider.minValue) * 0.1f);
            return;
        }
        if (options == null || options.Length == 0) return;
        selectedIndex = ((selectedIndex + step) % options.Length + options.Length) % options.Length;
        Store(selectedIndex);
        Refresh();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Refresh()
    {
        if (slider != null)
        {
            if (sliderLabel != null && sliderLabel.textElement != null)
                sliderLabel.textElement.text = slider.value.ToString(slider.wholeNumbers ? "F0" : "F2", CultureInfo.InvariantCulture);
        }
        else if (arrayLabel != null && arrayLabel.textElement != null && options != null && options.Length > 0)
        {
            arrayLabel.textElement.text = options[Math.Clamp(selectedIndex, 0, options.Length - 1)];
        }
    }

    /// <summary>The slider's change listener: saves and shows the new value.</summary>
    public void OnSliderChanged(float value)
    {
        Store(value);
        Refresh();
    }

    /// <summary>Every selectable of the row leads up and down to the first selectable of the neighbours.</summary>
    public void SetNavigation(SettingsRow up, SettingsRow down)
    {
        if (allSelectables == null) return;
        foreach (Selectable selectable in allSelectables)
        {
            if (selectable == null) continue;
            selectable.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = up != null ? up.FirstSelectable : null,
                selectOnDown = down != null ? down.FirstSelectable : null,
            };
        }
    }

    /// <summary>Loads the saved value of the row's setting, if any.</summary>
    public void Load()
    {
        if (settingsType == SettingsType.None) return;
        if (slider != null) slider.SetValueWithoutNotify(GameSettings.Get(settingsType, slider.value));
        else selectedIndex = (int)GameSettings.Get(settingsType, selectedIndex);
    }

    public Selectable FirstSelectable => allSelectables != null && allSelectables.Length > 0 ? allSelectables[0] : null;

    private void Store(float value)
    {
        if (saveSelf && settingsType != SettingsType.None) GameSettings.Set(settingsType, value);
    }
}

public class SettingsMenu : MonoBehaviour
{
    public SettingsCatagory catagoryGeneral;
    public SettingsCatagory catagoryInterface;
    public SettingsCatagory catagoryAudio;
    public SettingsCatagory catagoryMicrophone;
    public SettingsCatagory catagoryGraphics;
    public SettingsCatagory catagoryDisplay;
    public SettingsCatagory catagoryControls;
    public SettingsCatagory catagoryRebind;
    public SettingsCatagory activeCatagory;
    public Il2CppSystem.Collections.Generic.List<Selectable> buttonList = new();

    public SettingsCatagory[] Catagories => new[]
    {
        catagoryGeneral, catagoryInterface, catagoryAudio, catagoryMicrophone,
        catagoryGraphics, catagoryDisplay, catagoryControls, catagoryRebind,
    };

    /// <summary>Lists the tabs, links each page's rows into an up/down cycle and opens the first page.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        foreach (SettingsCatagory catagory in Catagories)
        {
            if (catagory == null) continue;
            if (catagory.catagoryButton != null && !Listed(catagory.catagoryButton)) buttonList.Add(catagory.catagoryButton);
            SettingsRow[] rows = catagory.rows ?? Array.Empty<SettingsRow>();
            for (int i = 0; i < rows.Length; i++)
            {
                rows[i].settingsMenu = this;
                rows[i].SetNavigation(rows[(i - 1 + rows.Length) % rows.Length], rows[(i + 1) % rows.Length]);
            }
        }
        SwapToCatagory(activeCatagory != null ? activeCatagory : catagoryGeneral);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        SwapToCatagory(activeCatagory != null ? activeCatagory : catagoryGeneral);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        EventSystem.current?.SetSelectedGameObject(null);
    }

    /// <summary>Hides the other pages, shows this one and refreshes its rows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapToCatagory(SettingsCatagory catagory)
    {
        if (catagory == null) return;
        foreach (SettingsCatagory other in Catagories)
            if (other != null && other != catagory) other.gameObject.SetActive(false);
        if (activeCatagory != null && activeCatagory != catagory) activeCatagory.gameObject.SetActive(false);
        activeCatagory = catagory;
        catagory.gameObject.SetActive(true);
        if (catagory.rows == null) return;
        foreach (SettingsRow row in catagory.rows)
            if (row != null) row.Refresh();
    }

    /// <summary>Opens the page and selects its first row.</summary>
    public void NavigateToCatagory(SettingsCatagory catagory)
    {
        SwapToCatagory(catagory);
        Selectable first = catagory?.rows != null && catagory.rows.Length > 0 ? catagory.rows[0].FirstSelectable : null;
        if (first != null) EventSystem.current?.SetSelectedGameObject(first.gameObject);
    }

    private bool Listed(Selectable button)
    {
        foreach (Selectable entry in buttonList)
            if (entry == button) return true;
        return false;
    }
}
