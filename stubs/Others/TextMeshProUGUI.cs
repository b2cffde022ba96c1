// Stand-in for TMPro.TextMeshProUGUI (TextMesh Pro is not available here): a UI text component holding its text.
using UnityEngine;

namespace TMPro
{
    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
