// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMesh Pro (TMPro): graphics,
// images, buttons with their click events, and text, as plain state. Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    // Listeners added in code; like Unity's, they are not copied when the object is instantiated.
    [Serializable]
    public class UnityEvent
    {
        [NonSerialized] private List<UnityAction> listeners = new();

        public void AddListener(UnityAction call) => (listeners ??= new()).Add(call);

        /// <summary>
        /// Calls only listeners added with AddListener; Unity's UnityEvent also calls those set in
        /// the Inspector.
        /// </summary>
        public void Invoke()
        {
            foreach (UnityAction call in (listeners ??= new()).ToArray()) call();
        }
    }

    public delegate void UnityAction();
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] private Color m_Color = Color.white;

        public virtual Color color
        {
            get => m_Color;
            set => m_Color = value;
        }
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        [SerializeField] private Sprite? m_Sprite;

        public Sprite? sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }
    }

    public class Selectable : MonoBehaviour
    {
    }

    /// <summary>
    /// Nothing here handles clicks or submit, so onClick fires only through Invoke, unlike Unity's
    /// Button.
    /// </summary>
    public class Button : Selectable
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent
        {
        }

        [SerializeField] private ButtonClickedEvent m_OnClick = new();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }
    }
}

namespace TMPro
{
    /// <summary>
    /// Numbered 0 to 11 here; TMP composes these values from alignment flags and has more members.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        Right,
        BottomLeft,
        Bottom,
        BottomRight,
        MidlineLeft,
        Midline,
        MidlineRight
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate,
        ScrollRect,
        Page,
        Linked
    }

    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] private string m_text = "";
        [SerializeField] private float m_fontSize = 36f;
        [SerializeField] private TextAlignmentOptions m_textAlignment = TextAlignmentOptions.TopLeft;
        [SerializeField] private TextOverflowModes m_overflowMode = TextOverflowModes.Overflow;
        [SerializeField] private bool m_enableWordWrapping = true;

        public virtual string text
        {
            get => m_text;
            set => m_text = value ?? "";
        }

        public float fontSize
        {
            get => m_fontSize;
            set => m_fontSize = value;
        }

        public TextAlignmentOptions alignment
        {
            get => m_textAlignment;
            set => m_textAlignment = value;
        }

        public TextOverflowModes overflowMode
        {
            get => m_overflowMode;
            set => m_overflowMode = value;
        }

        public bool enableWordWrapping
        {
            get => m_enableWordWrapping;
            set => m_enableWordWrapping = value;
        }

        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
