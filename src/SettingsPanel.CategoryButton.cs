using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BigScale;

internal sealed partial class SettingsPanel
{
    // Each page's tab is a clone of the tab before it (Graphics for the first page), labelled with
    // the page's name and opening that page. It stays inactive until the column is laid out.
    private bool CreateCategoryButton(Page page, UnityEngine.UI.Selectable previous, RectTransform graphicsParentRect,
        Transform staging, out string failure)
    {
        failure = "";
        GameObject tab = null;
        try
        {
            // Cloned under the inactive staging object, so the copy cannot Awake or Start under the
            // live menu before it is configured.
            tab = Object.Instantiate(previous.gameObject, staging);
            // The BigScale. prefix keeps a later rebuild from taking this tab for stock geometry.
            tab.name = page.ObjectName;
            var button = tab.GetComponent<Button>();
            var rect = RectOf(tab.transform);
            if (button == null || rect == null)
            {
                failure = "the cloned " + page.Label + " category tab has no Button or RectTransform";
                Object.Destroy(tab);
                return false;
            }

            // The template's localisation would write the Graphics caption back over the label.
            StripLocalisation(tab);
            var label = tab.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (label == null)
            {
                failure = "the cloned " + page.Label + " category tab has no label";
                Object.Destroy(tab);
                return false;
            }
            label.text = page.Label;

            // The cloned listeners would open the Graphics page; the tab opens its own page instead.
            ClearListeners(button);
            button.onClick.AddListener((UnityAction)new Action(() => Show(page)));

            tab.SetActive(false);
            tab.transform.SetParent(graphicsParentRect, false);
            page.CategoryButton = tab;
            page.ButtonSelectable = button;
            page.ButtonSnapshot = Capture(page.Label, rect, button);
            EnsureCategoryButtonListed();
            return true;
        }
        catch (Exception e)
        {
            failure = "the " + page.Label + " category tab could not be cloned: " + e.GetType().Name + ": " + e.Message;
            if (tab != null)
                try { Object.Destroy(tab); } catch { }
            page.CategoryButton = null;
            page.ButtonSelectable = null;
            page.ButtonSnapshot = null;
            return false;
        }
    }

    // The menu's button list drives its own navigation; every page tab is kept in it, and its
    // pointer is recorded so exactly that entry can be removed later.
    private void EnsureCategoryButtonListed()
    {
        var buttons = _menu.buttonList;
        if (buttons == null) return;
        foreach (var page in _pages)
        {
            var selectable = page.ButtonSelectable;
            if (selectable == null) continue;
            var pointer = selectable.Pointer;
            var listed = false;
            foreach (var entry in buttons)
                if (entry != null && entry.Pointer == pointer)
                {
                    listed = true;
                    break;
                }
            if (!listed) buttons.Add(selectable);
            page.ButtonPointer = pointer;
        }
    }
}
