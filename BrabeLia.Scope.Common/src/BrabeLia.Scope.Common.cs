/*
 * Defines an XML-serializable description of a scope variable, plus explicit-layout union structs
 * that expose the same 8, 16, 32 or 64 bits as different numeric types. ScopeExtendedVariableInfo
 * stores address, type, scale, access flags, range and display text. Its ActualType and ActualName
 * properties apply an optional type override and alias on top of the base Type and Name. The
 * unions nest: Union64 splits into two Union32, each Union32 into two Union16, and each Union16
 * into two Union8. Each union serializes, compares, hashes and prints through its first field
 * only, so comparisons work on raw bits rather than numeric value.
 */
namespace BrabeLia.Scope.Common
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// Describes one variable, with optional overrides for its type and display name that
    /// ActualType and ActualName resolve.
    /// </summary>
    [System.SerializableAttribute()]
    public class ScopeExtendedVariableInfo
    {
        
        private string nameField;
        
        private int addressField;
        
        private ScopeDataType typeField;
        
        /// <summary>
        /// Null means no type override, and ActualType then falls back to Type.
        /// </summary>
        private System.Nullable<ScopeDataType> modifiedTypeField;
        
        private double scaleField;
        
        private bool readableField;
        
        private bool writableField;
        
        private double minValueField;
        
        private double maxValueField;
        
        private string aliasField;
        
        private string descriptionField;

        /// <summary>
        /// Each property marked XmlAttribute is written as an attribute of the variable's element,
        /// named after the property unless a name is given.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name
        {
            get
            {
                return this.nameField;
            }
            set
            {
                this.nameField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int Address
        {
            get
            {
                return this.addressField;
            }
            set
            {
                this.addressField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public ScopeDataType Type
        {
            get
            {
                return this.typeField;
            }
            set
            {
                this.typeField = value;
            }
        }

        /// <summary>
        /// The nullable override is kept out of XML directly; it is serialized through
        /// ModifiedTypeValue and ModifiedTypeValueSpecified instead.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public System.Nullable<ScopeDataType> ModifiedType
        {
            get
            {
                return this.modifiedTypeField;
            }
            set
            {
                this.modifiedTypeField = value;
            }
        }

        /// <summary>
        /// Getter yields the enum default UInt8 when no override is set, so read it only when
        /// ModifiedTypeValueSpecified is true. The setter always stores a value, so a ModifiedType
        /// attribute read from XML always becomes an override.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Xml.Serialization.XmlAttributeAttribute("ModifiedType")]
        public ScopeDataType ModifiedTypeValue
        {
            get
            {
                return this.ModifiedType.GetValueOrDefault();
            }
            set
            {
                this.ModifiedType = value;
            }
        }

        /// <summary>
        /// Follows the XmlSerializer "Specified" naming pattern for ModifiedTypeValue: when it
        /// returns false, the ModifiedType attribute is left out on write. It has no setter, so it
        /// only changes through ModifiedType.
        /// </summary>
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ModifiedTypeValueSpecified
        {
            get
            {
                return this.ModifiedType.HasValue;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double Scale
        {
            get
            {
                return this.scaleField;
            }
            set
            {
                this.scaleField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Readable
        {
            get
            {
                return this.readableField;
            }
            set
            {
                this.readableField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public bool Writable
        {
            get
            {
                return this.writableField;
            }
            set
            {
                this.writableField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double MinValue
        {
            get
            {
                return this.minValueField;
            }
            set
            {
                this.minValueField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public double MaxValue
        {
            get
            {
                return this.maxValueField;
            }
            set
            {
                this.maxValueField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Alias
        {
            get
            {
                return this.aliasField;
            }
            set
            {
                this.aliasField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Description
        {
            get
            {
                return this.descriptionField;
            }
            set
            {
                this.descriptionField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public ScopeDataType ActualType
        {
            get
            {
                // For example, Type Int16 with ModifiedType Float gives Float; with ModifiedType
                // null it gives Int16.
                return this.ModifiedType.HasValue ? this.ModifiedType.Value : this.Type;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public string ActualName
        {
            get
            {
                // Both a null and an empty Alias fall back to Name; Alias "Speed" on Name "var_12"
                // yields "Speed".
                return !String.IsNullOrEmpty(this.Alias) ? this.Alias : this.Name;
            }
        }

        /// <summary>
        /// Strings start empty rather than null. Scale 1 leaves values unscaled. The infinite range
        /// admits every finite value.
        /// </summary>
        public ScopeExtendedVariableInfo()
        {
            this.Name = "";
            this.Scale = 1;
            this.Readable = true;
            this.Writable = true;
            this.MinValue = double.NegativeInfinity;
            this.MaxValue = double.PositiveInfinity;
            this.Alias = "";
            this.Description = "";
        }

        /// <summary>
        /// Shows the alias when one is set, so lists display the same name that ActualName
        /// resolves.
        /// </summary>
        public override string ToString()
        {
            return this.ActualName;
        }
    }
    
    /// <summary>
    /// Byte and SByte overlap at offset 0. Writing one reinterprets the bit pattern as the other:
    /// new Union8((sbyte)-1).Byte is 255, printed "FF".
    /// </summary>
    [SerializableAttribute()]
    [StructLayout(LayoutKind.Explicit)]
    public struct Union8 : IEquatable<Union8>
    {
        /// <summary>
        /// Only Byte is written to XML, as the element text; SByte is rebuilt from the same storage
        /// on read.
        /// </summary>
        [XmlText()]
        [FieldOffsetAttribute(0)]
        public byte Byte;
        
        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public sbyte SByte;

        /// <summary>
        /// Chaining to this() zeroes every overlapping field before the single assignment, which
        /// satisfies the struct rule that all fields be assigned.
        /// </summary>
        public Union8(byte value)
            : this()
        {
            this.Byte = value;
        }

        public Union8(sbyte value)
            : this()
        {
            this.SByte = value;
        }

        /// <summary>
        /// Prints two uppercase hex digits, so 10 gives "0A".
        /// </summary>
        public override string ToString()
        {
            return Byte.ToString("X2");
        }

        public override int GetHashCode()
        {
            return Byte.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is Union8 ? Equals((Union8)obj) : false;
        }

        /// <summary>
        /// Compares raw bytes, so values built from (byte)255 and (sbyte)-1 are equal.
        /// </summary>
        public bool Equals(Union8 other)
        {
            return Byte == other.Byte;
        }

        public static bool operator ==(Union8 x, Union8 y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(Union8 x, Union8 y)
        {
            return !x.Equals(y);
        }
    
        /// <summary>
        /// The conversions only wrap the value through the matching constructor; the bits are not
        /// changed.
        /// </summary>
        public static explicit operator Union8(byte value)
        {
            return new Union8(value);
        }

        public static explicit operator Union8(sbyte value)
        {
            return new Union8(value);
        }
    }

    /// <summary>
    /// Int16 and UInt16 share offset 0. Union8L sits at byte 0 and Union8H at byte 1, which are the
    /// low and high bytes on a little-endian machine: for 0x1234 that gives L 0x34 and H 0x12.
    /// </summary>
    [SerializableAttribute()]
    [StructLayout(LayoutKind.Explicit)]
    public struct Union16 : IEquatable<Union16>
    {
        /// <summary>
        /// Only the signed view is serialized, as element text; the other views are derived from
        /// it.
        /// </summary>
        [XmlText()]
        [FieldOffsetAttribute(0)]
        public Int16 Int16;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public UInt16 UInt16;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public Union8 Union8L;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(1)]
        public Union8 Union8H;

        public Union16(Int16 value)
            : this()
        {
            this.Int16 = value;
        }

        public Union16(UInt16 value)
            : this()
        {
            this.UInt16 = value;
        }

        public override string ToString()
        {
            // X4 formats the two's-complement bits at the type's width, so Int16 -1 prints "FFFF"
            // rather than a signed number.
            return Int16.ToString("X4");
        }

        public override int GetHashCode()
        {
            return Int16.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is Union16 ? Equals((Union16)obj) : false;
        }

        /// <summary>
        /// The signed and unsigned forms of the same bits are equal: (short)-1 equals
        /// (ushort)65535.
        /// </summary>
        public bool Equals(Union16 other)
        {
            return Int16 == other.Int16;
        }

        public static bool operator ==(Union16 x, Union16 y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(Union16 x, Union16 y)
        {
            return !x.Equals(y);
        }

        public static explicit operator Union16(Int16 value)
        {
            return new Union16(value);
        }

        public static explicit operator Union16(UInt16 value)
        {
            return new Union16(value);
        }
    }

    /// <summary>
    /// Int32, UInt32 and Single overlap at offset 0, with 16-bit halves at offsets 0 and 2. For
    /// example, storing 1.0f makes Int32 0x3F800000, which prints "3F800000".
    /// </summary>
    [SerializableAttribute()]
    [StructLayout(LayoutKind.Explicit)]
    public struct Union32 : IEquatable<Union32>
    {
        [XmlText()]
        [FieldOffsetAttribute(0)]
        public int Int32;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public uint UInt32;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public float Single;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public Union16 Union16L;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(2)]
        public Union16 Union16H;

        public Union32(int value)
            : this()
        {
            this.Int32 = value;
        }

        public Union32(uint value)
            : this()
        {
            this.UInt32 = value;
        }

        public Union32(float value)
            : this()
        {
            this.Single = value;
        }

        public override string ToString()
        {
            return Int32.ToString("X8");
        }

        public override int GetHashCode()
        {
            return Int32.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is Union32 ? Equals((Union32)obj) : false;
        }

        /// <summary>
        /// Equality is bitwise through Int32. So 0.0f and -0.0f are unequal here, even though float
        /// == says they are equal, and two NaNs with identical bits are equal.
        /// </summary>
        public bool Equals(Union32 other)
        {
            return Int32 == other.Int32;
        }

        public static bool operator ==(Union32 x, Union32 y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(Union32 x, Union32 y)
        {
            return !x.Equals(y);
        }

        public static explicit operator Union32(int value)
        {
            return new Union32(value);
        }

        public static explicit operator Union32(uint value)
        {
            return new Union32(value);
        }

        public static explicit operator Union32(float value)
        {
            return new Union32(value);
        }
    }

    /// <summary>
    /// Long, ulong and double share offset 0, and the Union32 halves sit at offsets 0 and 4. This
    /// allows a double's bit pattern to be read or edited 32 bits at a time.
    /// </summary>
    [SerializableAttribute()]
    [StructLayout(LayoutKind.Explicit)]
    public struct Union64 : IEquatable<Union64>
    {
        [XmlText()]
        [FieldOffsetAttribute(0)]
        public long Int64;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public ulong UInt64;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public double Double;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(0)]
        public Union32 Union32L;

        [NonSerializedAttribute()]
        [XmlIgnoreAttribute()]
        [FieldOffsetAttribute(4)]
        public Union32 Union32H;

        public Union64(long value)
            : this()
        {
            this.Int64 = value;
        }

        public Union64(ulong value)
            : this()
        {
            this.UInt64 = value;
        }

        public Union64(double value)
            : this()
        {
            this.Double = value;
        }

        /// <summary>
        /// Always sixteen hex digits. For example, Double 1.0 prints "3FF0000000000000".
        /// </summary>
        public override string ToString()
        {
            return Int64.ToString("X16");
        }

        public override int GetHashCode()
        {
            return Int64.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return obj is Union64 ? Equals((Union64)obj) : false;
        }

        /// <summary>
        /// Bitwise comparison, with the same signed-zero and NaN consequences as Union32 but for
        /// double.
        /// </summary>
        public bool Equals(Union64 other)
        {
            return Int64 == other.Int64;
        }

        public static bool operator ==(Union64 x, Union64 y)
        {
            return x.Equals(y);
        }

        public static bool operator !=(Union64 x, Union64 y)
        {
            return !x.Equals(y);
        }

        public static explicit operator Union64(long value)
        {
            return new Union64(value);
        }

        public static explicit operator Union64(ulong value)
        {
            return new Union64(value);
        }

        public static explicit operator Union64(double value)
        {
            return new Union64(value);
        }
    }

    /// <summary>
    /// Members have no explicit values, so UInt8 is 0. That is the value ModifiedTypeValue returns
    /// when no override is set, and inserting or reordering members changes the numbers stored for
    /// existing ones.
    /// </summary>
    public enum ScopeDataType
    {
        
        UInt8,
        
        Int8,
        
        UInt16,
        
        Int16,
        
        UInt32,
        
        Int32,
        
        Float,
        
        Bool,
        
        Logic,
    }
}
