/*
 * Clones a template button under a parent and wraps the clone's components for direct use. Create
 * strips the clone's localization component and clears the click listeners it inherited, so
 * callers set the text and attach handlers themselves. SetColor fills the panel with the given
 * color and gives both border images a contrasting shade of the same hue.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ClimbInfoTracker;

internal sealed class ClimbHistoryButton
{
    private readonly Image? _panel;
    private readonly Image? _borderTop;
    private readonly Image? _borderBottom;

    private ClimbHistoryButton(GameObject gameObject)
    {
        GameObject = gameObject;
        RectTransform = gameObject.GetComponent<RectTransform>();
        Button = gameObject.GetComponent<Button>();
        Text = gameObject.GetComponentInChildren<TextMeshProUGUI>(true);
        _panel = gameObject.transform.Find("Panel")?.GetComponent<Image>();
        var border = gameObject.transform.Find("Border");
        _borderTop = border?.GetComponent<Image>();
        // The bottom border is taken to be the sibling directly after "Border"; it stays null when
        // "Border" is missing or is the last child.
        _borderBottom = border != null && border.GetSiblingIndex() + 1 < gameObject.transform.childCount
            ? gameObject.transform.GetChild(border.GetSiblingIndex() + 1).GetComponent<Image>()
            : null;
    }

    internal GameObject GameObject { get; }
    internal RectTransform RectTransform { get; }
    internal Button Button { get; }
    internal TextMeshProUGUI Text { get; }

    internal static ClimbHistoryButton Create(GameObject template, string objectName, Transform parent)
    {
        var gameObject = UnityEngine.Object.Instantiate(template, parent, false);
        gameObject.name = objectName;
        var localization = gameObject.GetComponentInChildren<LocalizedText>(true);
        if (localization != null)
        {
            // DestroyImmediate removes the component at once rather than at frame end, so it is
            // already gone when the wrapper is built on the next line.
            UnityEngine.Object.DestroyImmediate(localization);
        }

        var button = new ClimbHistoryButton(gameObject);
        // Listeners copied from the template are removed, so only handlers that callers add later
        // will fire.
        button.Button.onClick.RemoveAllListeners();
        return button;
    }

    internal void SetText(string value)
    {
        Text.text = value;
    }

    internal void SetColor(Color color)
    {
        if (_panel != null)
        {
            _panel.color = color;
        }

        Color.RGBToHSV(color, out var hue, out var saturation, out var value);
        // Brightness moves 0.2 away from the panel's own: value 0.9 gives 0.7 and value 0.3 gives
        // 0.5, and Clamp01 keeps the result in [0, 1].
        var borderValue = value > 0.5f ? Mathf.Clamp01(value - 0.2f) : Mathf.Clamp01(value + 0.2f);
        var borderColor = Color.HSVToRGB(hue, saturation, borderValue);
        if (_borderTop != null)
        {
            _borderTop.color = borderColor;
        }

        if (_borderBottom != null)
        {
            _borderBottom.color = borderColor;
        }
    }
}
