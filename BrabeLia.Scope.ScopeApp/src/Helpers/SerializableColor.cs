/*
 * Wraps a WPF Color so it can be saved two ways. XmlSerializer writes it as element text through
 * Text, using Color.ToString and ColorConverter, while ISerializable formatters store it as one
 * packed ARGB int under the key "color". Implicit conversions in both directions let it be used
 * wherever a Color is expected.
 */
namespace BrabeLia.Scope.ScopeApp.Helpers
{
    using System.Runtime.Serialization;
    using System.Windows.Media;
    using System.Xml.Serialization;

    /// <summary>
    /// Color構造体のシリアライズ対応クラス
    /// </summary>
    [System.Serializable]
    public struct SerializableColor : ISerializable
    {
        private Color color;

        [XmlText]
        public string Text
        {
            get
            {
                return ConvertToString(this.color);
            }
            set
            {
                this.color = ConvertFromString(value);
            }
        }

        public SerializableColor(Color c)
        {
            this.color = c;
        }

        /// <summary>
        /// Called by ISerializable formatters on deserialization; it reads the key written by
        /// GetObjectData.
        /// </summary>
        private SerializableColor(SerializationInfo info, StreamingContext context)
        {
            this.color = ConvertFromInt32(info.GetInt32("color"));
        }

        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("color", ConvertToInt32(this.color));
        }

        public Color ToColor()
        {
            return color;
        }

        public void FromColor(Color c)
        {
            color = c;
        }

        public override string ToString()
        {
            return ConvertToString(this.color);
        }

        public static implicit operator Color(SerializableColor x)
        {
            return x.ToColor();
        }

        public static implicit operator SerializableColor(Color c)
        {
            return new SerializableColor(c);
        }

        public static string ConvertToString(Color color)
        {
            return color.ToString();
        }

        public static Color ConvertFromString(string s)
        {
            return (Color)ColorConverter.ConvertFromString(s);
        }

        /// <summary>
        /// Packs A, R, G and B into the bytes from top to bottom: A 255, R 16, G 32, B 48 gives
        /// 0xFF102030, which is a negative int whenever A is 128 or more.
        /// </summary>
        public static int ConvertToInt32(Color color)
        {
            return (color.A << 24) |
                (color.R << 16) |
                (color.G << 8) |
                color.B;
        }

        /// <summary>
        /// Each byte cast keeps only the low 8 bits of its shift, so the sign bits an arithmetic
        /// shift brings in for negative values do not matter, and 0xFF102030 unpacks back to 255,
        /// 16, 32, 48.
        /// </summary>
        public static Color ConvertFromInt32(int value)
        {
            return Color.FromArgb(
                (byte)(value >> 24),
                (byte)(value >> 16),
                (byte)(value >> 8),
                (byte)value);
        }
    }
}
