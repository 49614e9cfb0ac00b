/*
 * Formats doubles in engineering notation, scaling by a power of ten that is a multiple of three
 * and appending an SI symbol, and reads such text back into doubles. Every public ToString
 * overload calls the private ToString. That method takes the decimal exponent of the absolute
 * value, floors it to a multiple of three and divides that power out. It then looks the exponent
 * up in the shared prefixes table, writing "E" and the exponent when no entry matches. Parse uses
 * the same table in reverse: it finds the trailing symbol, strips it and multiplies by that
 * entry's factor, and TryParse turns any exception from Parse into false.
 */
using System;
using System.Linq;

namespace BrabeLia.Scope.Common
{
    /// <summary>
    /// SI接頭辞を用いた工学表記で、数値と文字列を相互変換するメソッド群。
    /// </summary>
    static public class EngineeringNotation
    {
        #region ToString
        /// <summary>
        /// Shared by ToString and Parse, this table holds only the prefixes whose exponent is a
        /// multiple of three, from -24 to 24, so "h", "da", "d" and "c" are neither written nor
        /// read. The exponent-0 entry has an empty symbol, so a value from 1 up to 1000 gets no
        /// suffix. The static initializer reads each MetricPrefixes property once, which creates
        /// the instances the table keeps.
        /// </summary>
        static MetricPrefix[] prefixes = 
            new MetricPrefix[]
            {
                MetricPrefixes.Yocto,
                MetricPrefixes.Zepto,
                MetricPrefixes.Atto,
                MetricPrefixes.Femto,
                MetricPrefixes.Pico,
                MetricPrefixes.Nano,
                MetricPrefixes.Micro,
                MetricPrefixes.Milli,
                MetricPrefixes.None,
                MetricPrefixes.Kilo,
                MetricPrefixes.Mega,
                MetricPrefixes.Giga,
                MetricPrefixes.Tera,
                MetricPrefixes.Peta,
                MetricPrefixes.Exa,
                MetricPrefixes.Zetta,
                MetricPrefixes.Yotta
            };

        /// <summary>
        /// ドライブドライブに表示される、E-10表記等が理解できる形で double→string変換を行います。 
        /// 書式は"F"、カルチャーはInvariantInfo です。
        /// </summary>
        /// <param name="value">変換する数字</param>
        /// <returns>ドライブドライブに表示される、E-10表記等が理解できる string </returns>
        static public string ToString(double value)
        {
            // A non-null format overrides significance, so the 3 passed here has no effect. "F"
            // with the invariant culture uses its default of two decimals, and 0.000123 gives
            // "123.00u".
            return ToString(value, "F", 3, System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// ドライブドライブに表示される、E-10表記等が理解できる形で double→string変換を行います。 
        /// 表示形式はformatで指定します。カルチャーはInvariantInfo です。
        /// </summary>
        /// <param name="value">変換する数字</param>
        /// <param name="format">組み込みの標準的書式指定文字列の文字列</param>
        /// <returns>ドライブドライブに表示される、E-10表記等が理解できる string</returns>
        static public string ToString(double value, string format)
        {
            // The format is applied to the scaled mantissa only, and the symbol is appended after
            // it; significance has no effect while format is not null.
            return ToString(value, format, 3, System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// ドライブドライブに表示される、E-10表記等が理解できる形で double→string変換を行います。 
        /// 有効数字はsignificanceで指定します。カルチャーはInvariantInfo です。
        /// </summary>
        /// <param name="value">変換する数字</param>
        /// <param name="significance">有効数字</param>
        /// <returns>ドライブドライブに表示される、E-10表記等が理解できる string</returns>
        static public string ToString(double value, int significance)
        {
            // Passing null as the format makes the private method derive the decimals from
            // significance, so the digits shown stay near that count whatever the magnitude: with
            // 3, 1.5 gives "1.50" and 15000 gives "15.0k".
            return ToString(value, null, significance, System.Globalization.NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// ドライブドライブに表示される、E-10表記等が理解できる形で double→string変換を行います。 
        /// </summary>
        /// <param name="value">変換する数字</param>
        /// <param name="format">組み込みの標準的書式指定文字列の文字列。nullの場合は有効数字から小数点以下の桁数が決まります。</param>
        /// <param name="significance">有効数字</param>
        /// <param name="provider">書式プロバイダ</param>
        /// <returns>ドライブドライブに表示される、E-10表記等が理解できる string</returns>
        static private string ToString(double value, string format, int significance, IFormatProvider provider)
        {
            // Infinity and NaN are written as the provider's symbols with no suffix, since Log10
            // could not give them a finite exponent.
            if (double.IsInfinity(value) || double.IsNaN(value)) return value.ToString(provider);

            //数値が0の場合は、そのまま変換する（Log(0)はNaNとなってしまう）
            double valueAbs = System.Math.Abs(value);
            if (valueAbs == 0)
            {
                // With no format, zero keeps significance - 1 decimals, so a significance of 3
                // writes "0.00"; a significance of 0 or below is clamped to "F0".
                var fm = format ?? "F" + System.Math.Max(significance - 1, 0).ToString();
                return value.ToString(fm, provider);
            }

            //0.000123 (0.123ms)
            //exponent10 → 10を底とする指数
            int exponent10 = (int)System.Math.Floor(System.Math.Log10(valueAbs));

            //exponent3 → E-6          
            int exponent3 = (int)System.Math.Floor(exponent10 / 3.0) * 3;

            //mantissa → 123
            var mantissa = value * System.Math.Pow(10, -exponent3);

            //suffix = m or milli 等
            MetricPrefix prefix = prefixes.FirstOrDefault(p => p.Exponent == exponent3);
            // Trace for 0.000123 with significance 3: Log10 gives -3.91, so exponent10 is -4; -4 /
            // 3.0 floors to -2, so exponent3 is -6; the mantissa is 0.000123 * 10^6 = 123; the -6
            // entry gives "u"; the decimals are max(3 - 1 - (-4 - -6), 0) = 0, so the result is
            // "123u". Values below 1e-24 or from 1e27 up find no entry and get "E" and the
            // exponent, such as "1.00E27". The sign stays in the mantissa, since only the exponent
            // uses the absolute value.
            var suffix = (prefix != null) ? prefix.Symbol : "E" + exponent3.ToString(provider);

            //小数点以下の細かさを決める
            var decimalOrder = (format ?? "F" + System.Math.Max(significance - 1 - (exponent10 - exponent3), 0).ToString());

            //文字列を作る
            return mantissa.ToString(decimalOrder, provider) + suffix;
        }
        #endregion

        #region Parse
        /// <summary>
        /// 単位付きの文字列を数値にパースします
        /// </summary>
        /// <param name="s">単位付きの文字列</param>
        /// <returns>パースした結果</returns>
        static public double Parse(string s)
        {
            //最後の文字判定用にトリム
            String processedString = s.TrimEnd();

            //指数を抽出
            MetricPrefix prefix = prefixes.FirstOrDefault(p => !String.IsNullOrEmpty(p.Symbol) && processedString.EndsWith(p.Symbol));

            //そのまま変換
            double factor = 1;
            // Only non-empty symbols are matched, since every string ends with the empty symbol of
            // the exponent-0 entry. Text whose end matches no symbol, such as "1.00E27" from
            // ToString, is parsed whole with a factor of 1, and Double.Parse reads the exponent
            // itself. Matching is case-sensitive, so "M" is mega and "m" is milli. A null s throws
            // from TrimEnd.
            if (prefix != null)
            {
                //値の最後に指数文字列があれば、文字列を戻しつつ、ファクターに値を格納
                processedString = processedString.Substring(0, processedString.Length - prefix.Symbol.Length);
                // Factor is 10 raised to the exponent, so "2.2u" becomes 2.2 * 1e-6.
                factor = prefix.Factor;
            }
            // For example, "1.5k" leaves "1.5", which gives 1500. The number is read with the
            // invariant culture, as ToString writes it. Text that Double.Parse cannot read throws
            // here, including a symbol that is not in the table.
            return Double.Parse(processedString, System.Globalization.NumberFormatInfo.InvariantInfo) * factor;
        }

        /// <summary>
        /// 単位付きの文字列を数値にパースします
        /// </summary>
        /// <param name="s">単位付きの文字列</param>
        /// <param name="value">パースした結果</param>
        /// <returns>パース成功の可否</returns>
        static public bool TryParse (string s, out double value)
        {
            // Any exception from Parse is caught here, including the one for a null s and the
            // format error for an unreadable number.
            try
            {
                value = Parse(s);
                return true;
            }
            catch
            {
                // On failure value is set to 0.0, as an out parameter must be assigned on every
                // path.
                value = 0.0;
                return false;
            }
        }
        #endregion

        #region sub
        /// <summary>
        /// Describes one SI prefix with values fixed at construction: its name, its symbol, its
        /// power of ten and the factor computed from that power.
        /// </summary>
        sealed class MetricPrefix
        {
            /// <summary>
            /// The parameterless constructor gives the same empty, exponent-0 prefix as
            /// MetricPrefixes.None, with a factor of 1.
            /// </summary>
            public MetricPrefix() : this("", "", 0)
            {
            }

            public MetricPrefix(string prefix, string symbol, int exponent)
            {
                Prefix = prefix;
                Symbol = symbol;
                Exponent = exponent;
                // Factor is computed once from the exponent, so milli holds 10^-3, and Parse
                // multiplies by it.
                Factor = System.Math.Pow(10, exponent);
            }

            /// <summary>
            /// 接頭辞を返します
            /// </summary>
            /// <returns>接頭辞</returns>
            public override string ToString()
            {
                return Prefix;
            }

            /// <summary>
            /// 接頭辞を取得します
            /// </summary>
            public string Prefix { get; private set; }

            /// <summary>
            /// 単位記号を取得します
            /// </summary>
            public string Symbol { get; private set; }

            /// <summary>
            /// 指数を取得します。
            /// </summary>
            public int Exponent { get; private set; }

            /// <summary>
            /// 倍率を取得します。
            /// </summary>
            public double Factor { get; private set; }
        }

        /// <summary>
        /// Each property creates its MetricPrefix on first read and stores it in the matching
        /// field, so later reads return the same instance that the prefixes table holds.
        /// </summary>
        static class MetricPrefixes
        {
            private static MetricPrefix yotta;
            private static MetricPrefix zetta;
            private static MetricPrefix exa;
            private static MetricPrefix peta;
            private static MetricPrefix tera;
            private static MetricPrefix giga;
            private static MetricPrefix mega;
            private static MetricPrefix kilo;
            private static MetricPrefix hecto;
            private static MetricPrefix deca;
            private static MetricPrefix none;
            private static MetricPrefix deci;
            private static MetricPrefix centi;
            private static MetricPrefix milli;
            private static MetricPrefix micro;
            private static MetricPrefix nano;
            private static MetricPrefix pico;
            private static MetricPrefix femto;
            private static MetricPrefix atto;
            private static MetricPrefix zepto;
            private static MetricPrefix yocto;

            /// <summary>
            /// ヨタ (yotta)
            /// </summary>
            public static MetricPrefix Yotta { get { return yotta ?? (yotta = new MetricPrefix("yotta", "Y", 24)); } }

            /// <summary>
            /// ゼタ(zetta)
            /// </summary>
            public static MetricPrefix Zetta { get { return zetta ?? (zetta = new MetricPrefix("zetta", "Z", 21)); } }

            /// <summary>
            /// エクサ (exa)
            /// </summary>
            public static MetricPrefix Exa { get { return exa ?? (exa = new MetricPrefix("exa", "E", 18)); } }

            /// <summary>
            /// ペタ (peta)
            /// </summary>
            public static MetricPrefix Peta { get { return peta ?? (peta = new MetricPrefix("peta", "P", 15)); } }

            /// <summary>
            /// テラ (tera)
            /// </summary>
            public static MetricPrefix Tera { get { return tera ?? (tera = new MetricPrefix("tera", "T", 12)); } }

            /// <summary>
            /// ギガ (giga)
            /// </summary>
            public static MetricPrefix Giga { get { return giga ?? (giga = new MetricPrefix("giga", "G", 9)); } }

            /// <summary>
            /// メガ (mega)
            /// </summary>
            public static MetricPrefix Mega { get { return mega ?? (mega = new MetricPrefix("mega", "M", 6)); } }

            /// <summary>
            /// キロ (kilo)
            /// </summary>
            public static MetricPrefix Kilo { get { return kilo ?? (kilo = new MetricPrefix("kilo", "k", 3)); } }

            /// <summary>
            /// ヘクト (hecto)
            /// </summary>
            public static MetricPrefix Hecto { get { return hecto ?? (hecto = new MetricPrefix("hecto", "h", 2)); } }

            /// <summary>
            /// デカ (deca)
            /// </summary>
            public static MetricPrefix Deca { get { return deca ?? (deca = new MetricPrefix("deca", "da", 1)); } }

            /// <summary>
            /// 接頭辞なし
            /// </summary>
            public static MetricPrefix None { get { return none ?? (none = new MetricPrefix("", "", 0)); } }

            /// <summary>
            /// デシ (deci)
            /// </summary>
            public static MetricPrefix Deci { get { return deci ?? (deci = new MetricPrefix("deci", "d", -1)); } }

            /// <summary>
            /// センチ(centi)
            /// </summary>
            public static MetricPrefix Centi { get { return centi ?? (centi = new MetricPrefix("centi", "c", -2)); } }

            /// <summary>
            /// ミリ (milli)
            /// </summary>
            public static MetricPrefix Milli { get { return milli ?? (milli = new MetricPrefix("milli", "m", -3)); } }

            /// <summary>
            /// マイクロ (micro)
            /// </summary>
            public static MetricPrefix Micro { get { return micro ?? (micro = new MetricPrefix("micro", "u", -6)); } }

            /// <summary>
            /// ナノ (nano)
            /// </summary>
            public static MetricPrefix Nano { get { return nano ?? (nano = new MetricPrefix("nano", "n", -9)); } }

            /// <summary>
            /// ピコ (pico)
            /// </summary>
            public static MetricPrefix Pico { get { return pico ?? (pico = new MetricPrefix("pico", "p", -12)); } }

            /// <summary>
            /// フェムト (femto)
            /// </summary>
            public static MetricPrefix Femto { get { return femto ?? (femto = new MetricPrefix("femto", "f", -15)); } }

            /// <summary>
            /// アト (atto)
            /// </summary>
            public static MetricPrefix Atto { get { return atto ?? (atto = new MetricPrefix("atto", "a", -18)); } }

            /// <summary>
            /// ゼプト（zepto）
            /// </summary>
            public static MetricPrefix Zepto { get { return zepto ?? (zepto = new MetricPrefix("zepto", "z", -21)); } }

            /// <summary>
            /// ヨクト（yocto）
            /// </summary>
            public static MetricPrefix Yocto { get { return yocto ?? (yocto = new MetricPrefix("yocto", "y", -24)); } }
        }
        #endregion
    }
}
