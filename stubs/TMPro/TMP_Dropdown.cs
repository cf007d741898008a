// Stand-in for TextMeshPro's TMP_Dropdown: a list of options and the selected value shown in
// captionText. Show clones the inactive template into a visible "Dropdown List" child holding one
// item per option (its itemText set to the option, its Toggle on for the selected one); turning an
// item's toggle selects that option and closes the list. Hide removes the list. No fading.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        [Serializable]
        public class DropdownEvent : UnityEvent<int>
        {
        }

        private List<OptionData> _options = new List<OptionData>();
        private int _value;
        private GameObject _list;

        public List<OptionData> options
        {
            get => _options;
            set
            {
                _options = value ?? new List<OptionData>();
                RefreshShownValue();
            }
        }

        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();

        public TMP_Text captionText { get; set; }

        public TMP_Text itemText { get; set; }

        public RectTransform template { get; set; }

        /// <summary>
        /// Never read: the list appears and goes at once, where TextMeshPro fades it in and out
        /// over this many seconds.
        /// </summary>
        public float alphaFadeSpeed { get; set; } = 0.15f;

        public bool IsExpanded => _list != null;

        public int value
        {
            get => _value;
            set => SetValue(value, true);
        }

        public void SetValueWithoutNotify(int input) => SetValue(input, false);

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
            {
                _options.Add(new OptionData(option));
            }

            RefreshShownValue();
        }

        public void RefreshShownValue()
        {
            if (captionText != null)
            {
                captionText.text = _value >= 0 && _value < _options.Count ? _options[_value].text ?? "" : "";
            }
        }

        public void Show()
        {
            // A null template just returns here; TextMeshPro instead tries to set the template up
            // and logs an error when it is unusable.
            if (IsExpanded || !IsActive() || !IsInteractable() || template == null)
            {
                return;
            }

            int textIndex = Array.IndexOf(template.GetComponentsInChildren<TMP_Text>(true), itemText);
            // Unlike TextMeshPro, no full-screen blocker is made under the list, so a click
            // outside it does not close it; the list also gets no Canvas or sort order of its own
            // and is not moved to stay on screen.
            GameObject list = Instantiate(template.gameObject, transform, false);
            list.name = "Dropdown List";
            list.SetActive(true);
            Toggle itemTemplate = list.GetComponentInChildren<Toggle>(true);
            if (itemTemplate == null)
            {
                Debug.LogError("The dropdown template has no item with a Toggle.");
                DestroyImmediate(list);
                return;
            }

            TMP_Text[] listTexts = list.GetComponentsInChildren<TMP_Text>(true);
            int labelIndex = textIndex >= 0
                ? Array.IndexOf(itemTemplate.GetComponentsInChildren<TMP_Text>(true), listTexts[textIndex])
                : -1;
            var itemRect = (RectTransform)itemTemplate.transform;
            float itemHeight = itemRect.rect.height;
            GameObject selectedItem = null;
            for (int i = 0; i < _options.Count; i++)
            {
                GameObject item = Instantiate(itemTemplate.gameObject, itemRect.parent, false);
                item.name = $"Item {i}: {_options[i].text}";
                item.SetActive(true);
                ((RectTransform)item.transform).anchoredPosition = itemRect.anchoredPosition + new Vector2(0f, -i * itemHeight);
                if (labelIndex >= 0)
                {
                    item.GetComponentsInChildren<TMP_Text>(true)[labelIndex].text = _options[i].text ?? "";
                }

                var toggle = item.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == _value);
                int index = i;
                toggle.onValueChanged.AddListener(_ => OnSelectItem(index));
                if (i == _value)
                {
                    selectedItem = item;
                }
            }

            if (itemRect.parent is RectTransform content)
            {
                LayoutRebuilder.SetSize(content, 1, _options.Count * itemHeight);
            }

            DestroyImmediate(itemTemplate.gameObject);
            _list = list;
            if (selectedItem != null && EventSystem.current != null && !EventSystem.current.alreadySelecting)
            {
                EventSystem.current.SetSelectedGameObject(selectedItem);
            }
        }

        /// <summary>
        /// Closes the list, if open, and gives the selection back to the dropdown.
        /// </summary>
        public void Hide()
        {
            if (!CloseList())
            {
                return;
            }

            if (IsActive())
            {
                Select();
            }
        }

        private bool CloseList()
        {
            if (_list == null)
            {
                _list = null;
                return false;
            }

            GameObject list = _list;
            _list = null;
            list.SetActive(false);
            // The list goes without waiting for a fade, though Destroy still waits for the end of
            // the frame; IsExpanded is false already.
            Destroy(list);
            return true;
        }

        private void OnSelectItem(int index)
        {
            value = index;
            Hide();
        }

        private void SetValue(int input, bool notify)
        {
            // With no options the value becomes 0, and a change from another value is reported,
            // where TextMeshPro ignores a new value while there are no options; TextMeshPro also
            // lets the value be -1 when a placeholder is set, which this stub cannot do.
            int clamped = _options.Count == 0 ? 0 : Mathf.Clamp(input, 0, _options.Count - 1);
            bool changed = clamped != _value;
            _value = clamped;
            RefreshShownValue();
            if (changed && notify)
            {
                onValueChanged.Invoke(_value);
            }
        }

        private void OnDisable()
        {
            CloseList();
        }
    }
}
