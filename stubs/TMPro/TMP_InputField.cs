// Stand-in for TextMeshPro's TMP_InputField: the field's text (shown through textComponent, with
// the placeholder enabled only while it is empty), onValueChanged when the text changes, editing
// that starts with ActivateInputField (or on select when shouldActivateOnSelect) and ends with
// DeactivateInputField or deselection, firing onEndEdit and onDeselect. No keyboard: text arrives
// through the text property, as GameInput.Type does.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        public enum LineType
        {
            SingleLine,
            MultiLineSubmit,
            MultiLineNewline
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class SelectionEvent : UnityEvent<string>
        {
        }

        private string _text = "";
        private TMP_Text _textComponent;
        private Graphic _placeholder;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();

        public RectTransform textViewport { get; set; }

        public LineType lineType { get; set; }

        public bool shouldActivateOnSelect { get; set; } = true;

        /// <summary>
        /// Never read: with no keyboard there is no Escape to restore the text.
        /// </summary>
        public bool restoreOriginalTextOnEscape { get; set; } = true;

        public bool isFocused { get; private set; }

        public TMP_Text textComponent
        {
            get => _textComponent;
            set
            {
                _textComponent = value;
                UpdateLabel();
            }
        }

        public Graphic placeholder
        {
            get => _placeholder;
            set
            {
                _placeholder = value;
                UpdateLabel();
            }
        }

        public string text
        {
            get => _text;
            set
            {
                string old = _text;
                SetTextWithoutNotify(value);
                if (_text != old)
                {
                    onValueChanged.Invoke(_text);
                }
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            string value = input ?? "";
            _text = lineType == LineType.SingleLine ? value.Replace("\r", "").Replace("\n", "") : value;
            UpdateLabel();
        }

        public void ActivateInputField()
        {
            if (isFocused || !IsActive() || !IsInteractable())
            {
                return;
            }

            // Focus comes at once; TextMeshPro only marks the field and activates it on its next
            // update, so isFocused there stays false until then.
            isFocused = true;
        }

        /// <summary>
        /// clearSelection is ignored, as the stub keeps no caret or selection.
        /// </summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused)
            {
                return;
            }

            isFocused = false;
            onEndEdit.Invoke(_text);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            if (shouldActivateOnSelect)
            {
                ActivateInputField();
            }
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            onDeselect.Invoke(_text);
            base.OnDeselect(eventData);
        }

        private void OnDisable()
        {
            DeactivateInputField();
        }

        private void UpdateLabel()
        {
            if (_textComponent != null)
            {
                _textComponent.text = _text;
            }

            if (_placeholder != null)
            {
                _placeholder.enabled = _text.Length == 0;
            }
        }
    }
}
