using TMPro;

namespace Rentetor.Tools.GUI
{
    public static class TextExtensions
    {
        public static void SafeSetText(this TextMeshProUGUI text, string value)
        {
            if (text == null) return;
            text.text = value;
        }
    }
}
