/*
 * xUnit tests of the shared scope helpers, driven only through their public calls: reading and
 * writing back variable lines, rounding and byte conversion for each ScopeDataType, engineering
 * notation in both directions, and XML serialization of ScopeExtendedVariableInfo. Each test
 * builds its own values and shares no state with the others. The one test that changes the
 * thread's culture puts it back before it returns.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using BrabeLia.Scope.Common;
using Xunit;

namespace BrabeLia.Scope.Tests
{
    public class CommonTests
    {
        [Fact]
        public void VariableLineIsParsedAndWrittenBack()
        {
            // The line holds a hex address, a name with a type code in parentheses, and a last
            // field. The test expects code 6 to give Float, and ToString to return the same text
            // unchanged.
            var info = ScopeVariableInfo.Parse("00001234,speed(6),0");

            Assert.Equal((0x1234, "speed", ScopeDataType.Float), (info.Address, info.Name, info.DataType));
            Assert.Equal("00001234,speed(6),0", info.ToString());
        }

        /// <summary>
        /// The bad lines lack the last field, have an address that is not hex, or have a type code
        /// that is not a number.
        /// </summary>
        [Theory]
        [InlineData("00001234,speed(6)")]
        [InlineData("xyz,speed(6),0")]
        [InlineData("00001234,speed(abc),0")]
        public void TryParseRefusesABadLine(string line)
        {
            Assert.False(ScopeVariableInfo.TryParse(line, out var info));
            // A failed parse must still give an info whose Name is the empty string rather than
            // null.
            Assert.Equal(string.Empty, info.Name);
        }

        [Fact]
        public void TryParseReadsAGoodLine()
        {
            // "ffffffff" is read into a signed 32-bit address as -1, so a full-width address wraps
            // instead of failing.
            Assert.True(ScopeVariableInfo.TryParse("ffffffff,mode(1),0", out var info));
            Assert.Equal((-1, "mode", ScopeDataType.Int8), (info.Address, info.Name, info.DataType));
        }

        /// <summary>
        /// Traced cases: 2.5 gives 3 and -2.5 gives -3, so halves go away from zero and not to
        /// even. -0.5 rounds to -1 and then clamps to 0 for UInt8. 300 clamps to 255, and -200
        /// clamps to -128 for Int8. 5e9 clamps to the largest UInt32, and Float only narrows 0.1 to
        /// single precision.
        /// </summary>
        [Theory]
        [InlineData(ScopeDataType.UInt8, 2.5, 3)]
        [InlineData(ScopeDataType.UInt8, -0.5, 0)]
        [InlineData(ScopeDataType.UInt8, 300, 255)]
        [InlineData(ScopeDataType.Int8, -200, -128)]
        [InlineData(ScopeDataType.Int16, -2.5, -3)]
        [InlineData(ScopeDataType.UInt32, 5e9, 4294967295)]
        [InlineData(ScopeDataType.Float, 0.1, (double)0.1f)]
        public void RoundRoundsAwayFromZeroAndClampsToTheType(ScopeDataType type, double value, double expected)
        {
            Assert.Equal(expected, type.Round(value));
        }

        [Fact]
        public void EachTypeGivesItsValueBackFromItsBytes()
        {
            foreach (var type in Enum.GetValues(typeof(ScopeDataType)).Cast<ScopeDataType>())
            {
                // Signed types get -100 so that the sign must survive the bytes, Float gets 1.5,
                // which single precision holds exactly, and all other types get 200.
                double value = type == ScopeDataType.Int8 || type == ScopeDataType.Int16 || type == ScopeDataType.Int32 ? -100
                    : type == ScopeDataType.Float ? 1.5 : 200;
                var bytes = type.GetBytes(value);

                // GetBytes must give exactly Size() bytes, since ScopeBox checks a write's bounds
                // with Size() but copies the whole GetBytes array into memory.
                Assert.Equal(type.Size(), bytes.Length);
                Assert.Equal(value, type.ToDouble(bytes, 0));
            }
        }

        /// <summary>
        /// Cases: 0.000123 with 3 significant digits gives 123 with the prefix u; 0.0123 gives
        /// 12.3m; 1500 with 2 digits gives 1.5k. Zero gets no prefix but keeps its digits after the
        /// point, and 1e27 is expected in exponent form.
        /// </summary>
        [Theory]
        [InlineData(0.000123, 3, "123u")]
        [InlineData(0.0123, 3, "12.3m")]
        [InlineData(1500, 2, "1.5k")]
        [InlineData(0, 3, "0.00")]
        [InlineData(1e27, 4, "1.000E27")]
        public void EngineeringNotationWritesThePrefix(double value, int significance, string expected)
        {
            Assert.Equal(expected, EngineeringNotation.ToString(value, significance));
        }

        [Fact]
        public void EngineeringNotationParsesThePrefix()
        {
            Assert.True(EngineeringNotation.TryParse("1.5k", out var kilo));
            Assert.Equal(1500, kilo);
            Assert.True(EngineeringNotation.TryParse("20m", out var milli));
            // The value is compared to 12 decimal places because 20 times a thousandth is not
            // exact in binary.
            Assert.Equal(0.02, milli, 12);
            Assert.True(EngineeringNotation.TryParse("7", out var plain));
            Assert.Equal(7, plain);
            // An unknown suffix makes the parse fail and sets the out value to 0.
            Assert.False(EngineeringNotation.TryParse("1.5x", out var bad));
            Assert.Equal(0, bad);

            // The text ToString writes reads back under a culture whose decimal mark is a comma.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.True(EngineeringNotation.TryParse(EngineeringNotation.ToString(0.0123, 3), out var comma));
                Assert.Equal(0.0123, comma, 12);
            }
            finally
            {
                // Restoring the culture in finally keeps a failed assertion from leaving de-DE set
                // for later tests on this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ModifiedTypeIsWrittenToXmlOnlyWhenSet()
        {
            var serializer = new XmlSerializer(typeof(ScopeExtendedVariableInfo));
            // This local helper serializes to a string so that the test can search the XML for an
            // element name.
            string Write(ScopeExtendedVariableInfo i)
            {
                var writer = new StringWriter();
                serializer.Serialize(writer, i);
                return writer.ToString();
            }

            var info = new ScopeExtendedVariableInfo { Name = "speed", Type = ScopeDataType.UInt16 };
            // While ModifiedType has not been set, the XML must not mention it at all.
            Assert.DoesNotContain("ModifiedType", Write(info));

            info.ModifiedType = ScopeDataType.UInt8;
            var read = (ScopeExtendedVariableInfo)serializer.Deserialize(new StringReader(Write(info)));
            Assert.Equal(ScopeDataType.UInt8, read.ModifiedType);
            // After the round trip, ActualType follows the modified UInt8 rather than the declared
            // UInt16.
            Assert.Equal(ScopeDataType.UInt8, read.ActualType);
        }
    }
}
