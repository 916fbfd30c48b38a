// 替身：TextMeshPro（TMPro）。真实的文字渲染不在此处，这里只保存插件与示例读写的值。
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset { }

    public static class TMP_Settings
    {
        // TMP 自带的默认字体
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset();
    }

    public enum TextAlignmentOptions { Left, Center }
    public enum TextWrappingModes { NoWrap }
    public enum FontStyles { Normal, Italic }

    public class TMP_Text : Graphic
    {
        public TMP_FontAsset font;
        public float fontSize;
        public string text = "";
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public FontStyles fontStyle;
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public enum ContentType { DecimalNumber }
        public enum LineType { SingleLine }

        /// <summary>
        /// A plain field here. Setting TMP's text property also refreshes the display and raises
        /// onValueChanged.
        /// </summary>
        public string text = "";
        // 玩家正在输入时为真（示例的 type 命令设置）
        public bool isFocused { get; set; }
        public UnityEvent<string> onEndEdit { get; } = new UnityEvent<string>();
        public TMP_Text textComponent;
        public Graphic placeholder;
        public ContentType contentType;
        public LineType lineType;
    }
}
