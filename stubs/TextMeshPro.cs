// Stand-in for TextMeshPro (TMPro): text components that hold their text and layout settings;
// no glyphs are generated.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514 }

    public class TMP_Text : MonoBehaviour
    {
        [field: SerializeField] public string text { get; set; } = "";
        [field: SerializeField] public float fontSize { get; set; } = 36;
        [field: SerializeField] public float fontSizeMin { get; set; } = 18;
        [field: SerializeField] public float fontSizeMax { get; set; } = 72;
        [field: SerializeField] public bool enableAutoSizing { get; set; }
        [field: SerializeField] public bool enableWordWrapping { get; set; } = true;
        [field: SerializeField] public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        [field: SerializeField] public bool richText { get; set; } = true;
        [field: SerializeField] public Color color { get; set; } = Color.white;
        public RectTransform rectTransform { get { var r = GetComponent<RectTransform>(); return r ? r : gameObject.AddComponent<RectTransform>(); } }
    }

    // 3D text draws through a MeshRenderer on its GameObject, as Unity's RequireComponent adds.
    [RequireComponent(typeof(MeshRenderer))]
    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}
