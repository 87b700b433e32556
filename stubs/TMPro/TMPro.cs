// Stands in for TextMeshPro (TMPro): TMP_Text, TextMeshProUGUI, TMP_InputField and the font asset types; text and colours are stored, nothing is rendered.
// The enums and structs in the game's src/TMPro/TMP_Types.cs are the game's own copies and are not declared here.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject { }

    public class TMP_FontAsset : TMP_Asset { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string m_Text = string.Empty;
        private Color32 m_FaceColor = new Color32(255, 255, 255, 255);

        public virtual string text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }

        /// <summary>The face colour of the font material, kept apart from the vertex colour (color).</summary>
        public Color32 faceColor
        {
            get { return m_FaceColor; }
            set { m_FaceColor = value; }
        }

        /// <summary>The alpha of color.</summary>
        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [Serializable]
        public class SubmitEvent : UnityEvent<string> { }

        private string m_Text = string.Empty;
        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        private SubmitEvent m_OnEndEdit = new SubmitEvent();

        /// <summary>Never null; a change fires onValueChanged with the new text.</summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                string newText = value ?? string.Empty;
                if (m_Text == newText)
                {
                    return;
                }
                m_Text = newText;
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>Fired by the input module when editing ends; here whoever drives the field invokes it (onEndEdit.Invoke(text)).</summary>
        public SubmitEvent onEndEdit
        {
            get { return m_OnEndEdit; }
            set { m_OnEndEdit = value; }
        }
    }
}
