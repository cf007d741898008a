// Acts as the player on the UI that is on screen, for the example host and the tests: reads the
// visible texts and controls under a root in hierarchy order (what a mask clips away is not
// shown), presses buttons by label, types into the search field, picks dropdown options through
// their popup, selects controls and moves the selection up and down.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class GameInput
{
    /// <summary>
    /// The visible content under root, one entry a line: texts, [button] (disabled marked),
    /// &lt;field: text | placeholder&gt;, &lt;dropdown: label caption&gt;, (x)/( ) popup items, and a
    /// leading * on the selected control.
    /// </summary>
    public static IReadOnlyList<string> Screen(Transform root)
    {
        var lines = new List<string>();
        if (root != null && root.gameObject.activeInHierarchy)
        {
            Collect(root, false, null, lines);
        }

        return lines;
    }

    /// <summary>
    /// Clicks the first visible, interactable button whose label is the given one. Moving the
    /// focus onto it takes a frame, as it does for a player, before the click.
    /// </summary>
    public static bool Press(Transform root, string label)
    {
        Button button = Visible<Button>(root).FirstOrDefault(b => b.IsInteractable() && Label(b) == label.Trim());
        if (button == null)
        {
            return false;
        }

        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != button.gameObject)
        {
            SelectObject(button.gameObject);
            Engine.RunFrame();
        }

        button.onClick.Invoke();
        return true;
    }

    /// <summary>
    /// Types the text into the first visible input field, then ends the edit.
    /// </summary>
    public static bool Type(Transform root, string text)
    {
        TMP_InputField field = Visible<TMP_InputField>(root).FirstOrDefault(f => f.IsInteractable());
        if (field == null)
        {
            return false;
        }

        SelectObject(field.gameObject);
        field.ActivateInputField();
        field.text = text;
        field.DeactivateInputField();
        return true;
    }

    /// <summary>
    /// Opens the first visible dropdown whose label and caption start with the prefix and turns on
    /// the popup item whose text is the option. The list is closed again either way.
    /// </summary>
    public static bool Pick(Transform root, string dropdownCaptionPrefix, string option)
    {
        TMP_Dropdown dropdown = Visible<TMP_Dropdown>(root)
            .FirstOrDefault(d => d.IsInteractable() && DropdownText(d).StartsWith(dropdownCaptionPrefix.Trim(), StringComparison.Ordinal));
        if (dropdown == null)
        {
            return false;
        }

        SelectObject(dropdown.gameObject);
        dropdown.Show();
        Toggle item = dropdown.IsExpanded
            ? Visible<Toggle>(dropdown.transform).FirstOrDefault(t => Label(t) == option.Trim())
            : null;
        if (item != null)
        {
            item.isOn = !item.isOn;
        }

        dropdown.Hide();
        return item != null;
    }

    /// <summary>
    /// Selects the visible control with the label: a button's label, the start of a dropdown's
    /// label and caption, or an input field's text or placeholder.
    /// </summary>
    public static bool Select(Transform root, string label)
    {
        string wanted = label.Trim();
        Selectable control = Visible<Selectable>(root).FirstOrDefault(s => s switch
        {
            TMP_Dropdown d => DropdownText(d).StartsWith(wanted, StringComparison.Ordinal),
            TMP_InputField f => f.text.Trim() == wanted || Shown(f.placeholder as TMP_Text) == wanted,
            _ => Label(s) == wanted,
        });
        if (control == null || EventSystem.current == null)
        {
            return false;
        }

        EventSystem.current.SetSelectedGameObject(control.gameObject);
        return true;
    }

    /// <summary>
    /// Moves the selection one step up or down as the arrow keys and the d-pad do; with nothing
    /// selected, or nothing that way, the selection stays.
    /// </summary>
    public static bool Move(bool down)
    {
        Selectable current = EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
            ? EventSystem.current.currentSelectedGameObject.GetComponent<Selectable>()
            : null;
        Selectable next = current == null ? null : down ? current.FindSelectableOnDown() : current.FindSelectableOnUp();
        if (next == null || !next.isActiveAndEnabled)
        {
            return false;
        }

        EventSystem.current.SetSelectedGameObject(next.gameObject);
        return true;
    }

    /// <summary>
    /// Walks the visible objects; what a RectMask2D above clips away entirely is not on screen.
    /// </summary>
    private static void Collect(Transform node, bool insideControl, RectTransform clip, List<string> lines)
    {
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        string mark = selected != null && selected == node.gameObject ? "*" : "";
        string control = Describe(node);
        if (control != null)
        {
            lines.Add(mark + control);
            insideControl = true;
        }
        else if (!insideControl && node.gameObject.Components.OfType<TMP_Text>().FirstOrDefault(t => t && t.enabled) is TMP_Text text && Shown(text).Length > 0)
        {
            lines.Add(Shown(text));
        }

        if (node.GetComponent<RectMask2D>() != null && node is RectTransform mask)
        {
            clip = mask;
        }

        foreach (Transform child in node.Children)
        {
            if (child.gameObject.activeInHierarchy && !ClippedAway(child, clip))
            {
                Collect(child, insideControl, clip, lines);
            }
        }
    }

    private static bool ClippedAway(Transform child, RectTransform clip)
    {
        if (clip == null || child is not RectTransform)
        {
            return false;
        }

        Bounds bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(clip, child);
        Rect area = clip.rect;
        return bounds.max.y <= area.yMin || bounds.min.y >= area.yMax || bounds.max.x <= area.xMin || bounds.min.x >= area.xMax;
    }

    private static string Describe(Transform node)
    {
        Selectable control = node.gameObject.Components.OfType<Selectable>()
            .FirstOrDefault(c => c && c.enabled && c is Button or TMP_InputField or TMP_Dropdown or Toggle);
        string text = control switch
        {
            Button button => $"[{Label(button)}]",
            TMP_InputField field => $"<field: {field.text} | {Shown(field.placeholder as TMP_Text)}>",
            TMP_Dropdown dropdown => $"<dropdown: {DropdownText(dropdown)}>",
            Toggle toggle => (toggle.isOn ? "(x) " : "( ) ") + Label(toggle),
            _ => null,
        };
        return text == null || control.IsInteractable() ? text : text + " (disabled)";
    }

    /// <summary>
    /// A dropdown's own "Label" child (when that is not the caption) followed by its caption.
    /// </summary>
    private static string DropdownText(TMP_Dropdown dropdown)
    {
        TMP_Text label = dropdown.transform.Find("Label")?.GetComponent<TMP_Text>();
        string caption = Shown(dropdown.captionText);
        return label == null || label == dropdown.captionText || !label.gameObject.activeInHierarchy
            ? caption
            : (Shown(label) + " " + caption).Trim();
    }

    private static string Label(Component control) =>
        Shown(control.GetComponentsInChildren<TMP_Text>().FirstOrDefault(t => t.enabled));

    private static string Shown(TMP_Text text) => text == null ? "" : text.GetParsedText().Trim();

    private static void SelectObject(GameObject gameObject)
    {
        if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
        {
            EventSystem.current.SetSelectedGameObject(gameObject);
        }
    }

    private static IEnumerable<T> Visible<T>(Transform root) where T : Behaviour =>
        root == null ? Enumerable.Empty<T>() : root.GetComponentsInChildren<T>().Where(c => c.isActiveAndEnabled);
}
