// Stands in for TextMeshPro (Unity.TextMeshPro): a text component that holds its text; nothing renders.
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
