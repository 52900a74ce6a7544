// Stand-in for TextMesh Pro's UI text (TMPro): the text and styling src sets, a quad per visible character, and a plain measure of the laid-out text.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    // Horizontal flags in the low byte (1 left, 2 centre, 4 right), vertical in the high (256 top, 512 middle, 1024 bottom).
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }
    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public abstract class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>");
        // No font is loaded: every character advances half the font size, and a line is 1.2 sizes high.
        private const float Advance = 0.5f, LineHeight = 1.2f;

        private string _text = "";
        private float _fontSize = 36f, _lineSpacing, _outlineWidth;
        private bool _autoSize, _richText = true;
        private TextAlignmentOptions _alignment = TextAlignmentOptions.TopLeft;
        private TextWrappingModes _wrapping = TextWrappingModes.Normal;
        private TextOverflowModes _overflow = TextOverflowModes.Overflow;
        private Vector4 _margin;
        private Color32 _outlineColor = new Color32(0, 0, 0, 255);

        public string text { get => _text; set => Set(ref _text, value); }
        public float fontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        public bool enableAutoSizing { get => _autoSize; set => Set(ref _autoSize, value); }
        public TextAlignmentOptions alignment { get => _alignment; set => Set(ref _alignment, value); }
        public bool richText { get => _richText; set => Set(ref _richText, value); }
        public TextWrappingModes textWrappingMode { get => _wrapping; set => Set(ref _wrapping, value); }
        public TextOverflowModes overflowMode { get => _overflow; set => Set(ref _overflow, value); }
        /// Left, top, right, bottom.
        public Vector4 margin { get => _margin; set => Set(ref _margin, value); }
        public float lineSpacing { get => _lineSpacing; set => Set(ref _lineSpacing, value); }
        public Color32 outlineColor { get => _outlineColor; set => Set(ref _outlineColor, value); }
        public float outlineWidth { get => _outlineWidth; set => Set(ref _outlineWidth, value); }

        public float alpha
        {
            get => color.a;
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        private void Set<T>(ref T field, T value)
        {
            if (Equals(field, value)) return;
            field = value;
            SetVerticesDirty();
        }

        /// The text without its rich-text tags.
        public string GetParsedText()
        {
            string raw = _text ?? "";
            return _richText ? Tags.Replace(raw.Replace("<br>", "\n"), "") : raw;
        }

        /// Lays the text out now instead of at the next canvas update.
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
        {
            if (ignoreActiveState || isActiveAndEnabled) Rebuild();
        }

        /// The laid-out text in the rect's own space, placed by the alignment inside the margins; lines break only at '\n'.
        public Bounds textBounds
        {
            get
            {
                string parsed = GetParsedText();
                if (parsed.Length == 0) return default;
                string[] lines = parsed.Split('\n');
                float width = 0f;
                foreach (string line in lines) width = Mathf.Max(width, line.Length * Advance * _fontSize);
                float height = lines.Length * LineHeight * _fontSize + (lines.Length - 1) * _lineSpacing * 0.01f * _fontSize;

                Rect r = rectTransform.rect;
                float left = r.xMin + _margin.x, right = r.xMax - _margin.z, top = r.yMax - _margin.y, bottom = r.yMin + _margin.w;
                int across = (int)_alignment & 0xFF, down = (int)_alignment & 0xFF00;
                float x = across == 1 ? left + width / 2f : across == 4 ? right - width / 2f : (left + right) / 2f;
                float y = down == 256 ? top - height / 2f : down == 1024 ? bottom + height / 2f : (top + bottom) / 2f;
                return new Bounds(new Vector3(x, y, 0f), new Vector3(width, height, 0f));
            }
        }

        /// One quad per visible character; spaces and tags make none.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Color32 c = color;
            foreach (char ch in GetParsedText())
            {
                if (char.IsWhiteSpace(ch)) continue;
                int i = vh.currentVertCount;
                for (int k = 0; k < 4; k++) vh.AddVert(Vector3.zero, c, Vector2.zero);
                vh.AddTriangle(i, i + 1, i + 2);
                vh.AddTriangle(i + 2, i + 3, i);
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
