// Stand-in for TextMeshPro: texts and an input field that keep their text.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        [SerializeField] protected string m_text = "";
        /// <summary>
        /// Only stores the text, while TextMeshPro's setter also marks the mesh and layout for a
        /// rebuild.
        /// </summary>
        public virtual string text { get => m_text; set => m_text = value; }
        public override string ToString() => $"\"{text}\"";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] private string m_Text = "";
        public SubmitEvent onSubmit = new();
        public OnChangeEvent onValueChanged = new();

        /// <summary>Setting a different text raises onValueChanged, as typing does.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                if (m_Text == (value ?? "")) return;
                m_Text = value ?? "";
                onValueChanged.Invoke(m_Text);
            }
        }
        public override string ToString() => $"input \"{text}\"";
    }
}
