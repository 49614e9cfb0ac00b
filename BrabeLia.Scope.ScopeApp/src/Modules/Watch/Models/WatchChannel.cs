/*
 * Holds one watch-window entry that ties a variable's info to a read value and a write value, and
 * shows both as text in a chosen format. WatchChannel stores raw values in the variable's scaled
 * units and gets display values by dividing by the info's Scale. The string properties pass raw
 * values through WatchValueFormatExtensions, which picks a decimal, binary or hex converter by
 * format. Changing VariableInfo resets selection flags and raises change notifications for every
 * property whose getter reads the info. Only the name, flags, raw values and format go to XML.
 */
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;
using GalaSoft.MvvmLight;
using System;
using System.Linq;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Watch.Models
{
    public static class WatchValueFormatExtensions
    {
        /// <summary>
        /// Indexes ToStringFuncs by the enum's integer value, so each format's number must equal
        /// its converter's position in the arrays; a value outside 0..2 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static string ToString(this WatchValueFormat type, double value, ScopeExtendedVariableInfo info)
        {
            return ToStringFuncs[(int)type](value,info);
        }
        public static double ToDouble(this WatchValueFormat type, string value, ScopeExtendedVariableInfo info)
        {
            return ToDoubleFuncs[(int)type](value, info);
        }

        /// <summary>
        /// Removes all spaces and one leading 0b or 0B, so grouped text such as 0b00000001 00000010
        /// becomes 0000000100000010 for base-2 parsing.
        /// </summary>
        private static string RemoveForBinary(string s) 
        {
            s = s.Replace(" ", "");
            if (s.StartsWith("0b", StringComparison.InvariantCultureIgnoreCase))
            {
                s = s.Substring(2);
            }
            return s;
        }

        /// <summary>
        /// Decimal divides the raw value by Scale, so raw 25 with Scale 10 prints 2.5. Binary and
        /// hex print the bytes from ActualType.GetBytes in reverse order, binary as space-separated
        /// 8-digit groups.
        /// </summary>
        static readonly Func<double, ScopeExtendedVariableInfo, string>[] ToStringFuncs = new Func<double, ScopeExtendedVariableInfo, string>[] { 
            (value,info) => (value / info.Scale).ToString("G7",System.Globalization.NumberFormatInfo.InvariantInfo),
            (value, info) => "0b" + String.Join(" ", info.ActualType.GetBytes(value).Reverse().Select(b => System.Convert.ToString(b, 2).PadLeft(8, '0'))),
            (value, info) => "0x" + String.Concat(info.ActualType.GetBytes(value).Reverse().Select(b => b.ToString("X2")))
        };
        /// <summary>
        /// Inverse converters: decimal multiplies the parsed number by Scale. Binary and hex parse
        /// into a 32-bit integer, take its BitConverter bytes and let ActualType read them, so text
        /// wider than 32 bits throws OverflowException.
        /// </summary>
        static readonly System.Func<string, ScopeExtendedVariableInfo, double>[] ToDoubleFuncs = new System.Func<string, ScopeExtendedVariableInfo, double>[]{ 
            (value, info) => Double.Parse(value, System.Globalization.NumberFormatInfo.InvariantInfo)*info.Scale,
            (value, info) => info.ActualType.ToDouble(BitConverter.GetBytes(System.Convert.ToInt32(RemoveForBinary(value), 2)), 0),
            (value, info) => info.ActualType.ToDouble(BitConverter.GetBytes(System.Convert.ToInt32(value, 16)), 0)
        };
    }

    
    [Serializable]
    public class WatchChannel : ObservableObject
    {
        private ScopeExtendedVariableInfo variableInfo;

        [XmlIgnore]
        public ScopeExtendedVariableInfo VariableInfo
        {
            // Falls back to the shared empty info when none is set, so the other getters can read
            // Name, Scale and limits without null checks.
            get { return variableInfo ?? CommonSettings.EmptyVariableInfo; }
            set
            {
                // Read through the getter before Set, so it is never null and the Readable and
                // Writable checks below compare against the previous info.
                var oldInfo = this.VariableInfo;
                if (Set(() => VariableInfo, ref variableInfo, value))
                {
                    // Reached both for the empty instance and for null, since the getter maps null
                    // to it; every value and flag goes back to its default.
                    if (ReferenceEquals(VariableInfo, CommonSettings.EmptyVariableInfo))
                    {
                        IsSelectedToRead = true;
                        ReadValue = 0d;
                        IsSelectedToWrite = false;
                        WriteValue = 0d;
                        Format = WatchValueFormat.Decimal;
                    }
                    else
                    {
                        // Only a change from non-readable to readable turns reading on and clears
                        // the old value; a channel that was already readable keeps its selection.
                        if (VariableInfo.Readable && !oldInfo.Readable)
                        {
                            IsSelectedToRead = true;
                            ReadValue = 0d;
                        }
                        if (VariableInfo.Writable && !oldInfo.Writable)
                        {
                            IsSelectedToWrite = false;
                        }
                        if (VariableInfo.ActualType == ScopeDataType.Float)
                        {
                            Format = WatchValueFormat.Decimal;
                        }
                    }
                    // Raised even for properties not reassigned above, because their getters
                    // depend on the info's Scale, limits and Readable and Writable flags.
                    RaisePropertyChanged(() => VariableName);
                    RaisePropertyChanged(() => IsSelectedToRead);
                    RaisePropertyChanged(() => ReadRawValue);
                    RaisePropertyChanged(() => ReadValue);
                    RaisePropertyChanged(() => IsSelectedToWrite);
                    RaisePropertyChanged(() => WriteRawValue);
                    RaisePropertyChanged(() => WriteValue);
                    RaisePropertyChanged(() => ReadValueString);
                    RaisePropertyChanged(() => WriteValueString);
                }
            }
        }

        [XmlAttribute]
        public string VariableName
        {
            get { return VariableInfo.Name; }
            set
            {
                // A channel with no variable gets an info of its own first, so the name does not
                // rename the shared CommonSettings.EmptyVariableInfo of every other channel.
                if (ReferenceEquals(this.VariableInfo, CommonSettings.EmptyVariableInfo)) this.variableInfo = new ScopeExtendedVariableInfo();
                this.VariableInfo.Name = value;
                this.RaisePropertyChanged(() => VariableName);
            }
        }

        private bool isSelectedToRead;

        [XmlAttribute]
        public bool IsSelectedToRead
        {
            // The stored flag is kept, but the getter reports false while the variable is not
            // readable, and XML saves this effective value.
            get { return isSelectedToRead && VariableInfo.Readable; }
            set { Set(() => IsSelectedToRead, ref isSelectedToRead, value); }
        }

        private double readRawValue;
        [XmlAttribute]
        public double ReadRawValue
        {
            get { return readRawValue; }
            set
            {
                // No equality check, so every assignment notifies, together with the two
                // properties derived from it.
                readRawValue = value;
                RaisePropertyChanged(() => ReadRawValue);
                RaisePropertyChanged(() => ReadValue);
                RaisePropertyChanged(() => ReadValueString);
            }
        }

        [XmlIgnore]
        public double ReadValue
        {
            // Scale 100 and raw 250 give 2.5 here.
            get { return ReadRawValue / VariableInfo.Scale; }
            set
            {
                ReadRawValue = value * VariableInfo.Scale;
            }
        }

        private string readError = string.Empty;
        [XmlIgnore]
        public string ReadError
        {
            get { return readError; }
            set { Set(() => ReadError, ref readError, value); }
        }

        private bool isSelectedToWrite;
        [XmlAttribute]
        public bool IsSelectedToWrite
        {
            get { return isSelectedToWrite && VariableInfo.Writable; }
            set { Set(() => IsSelectedToWrite, ref isSelectedToWrite, value); }
        }

        private double writeRawValue;
        [XmlAttribute]
        public double WriteRawValue
        {
            get
            {
                var info = VariableInfo;
                // MinValue and MaxValue are multiplied by Scale, so they are in the same units as
                // ReadValue and WriteValue.
                var min = info.MinValue * info.Scale;
                var max = info.MaxValue * info.Scale;
                // Clamping happens on every read, not on set, so the unclamped value is kept and a
                // new VariableInfo clamps it again; with Min -10, Max 10 and Scale 100, a stored
                // 1500 returns Round(1000).
                return info.ActualType.Round(Math.Min(Math.Max(writeRawValue, min), max));
            }
            set
            {
                writeRawValue = value;
                RaisePropertyChanged(() => WriteRawValue);
                RaisePropertyChanged(() => WriteValue);
                RaisePropertyChanged(() => WriteValueString);
            }
        }
        [XmlIgnore]
        public double WriteValue
        {
            // Built on the clamped getter, so it also reports the limited value.
            get { return WriteRawValue / VariableInfo.Scale; }
            set
            {
                WriteRawValue = value * VariableInfo.Scale;
            }
        }
        private string writeError = string.Empty;
        [XmlIgnore]
        public string WriteError
        {
            get { return writeError; }
            set { Set(() => WriteError, ref writeError, value); }
        }

        private WatchValueFormat format;
        [XmlAttribute]
        public WatchValueFormat Format
        {
            get { return format; }
            set
            {
                // Only a real change raises the string properties, since the numeric values do not
                // depend on format.
                if (Set(() => Format, ref format, value))
                {
                    RaisePropertyChanged(() => ReadValueString);
                    RaisePropertyChanged(() => WriteValueString);
                }
            }
        }
        
        [XmlIgnore]
        public string ReadValueString 
        {
            get { return Format.ToString(ReadRawValue, VariableInfo); }
            set 
            {
                // If parsing fails, the raw value stays as it was and the notification makes bound
                // views read the current text again, reverting the bad entry.
                try
                {
                    ReadRawValue = Format.ToDouble(value, VariableInfo);
                }
                catch {
                    RaisePropertyChanged(() => ReadValueString);
                }
            }
        }
        [XmlIgnore]
        public string WriteValueString 
        {
            get { return Format.ToString(WriteRawValue, VariableInfo); }
            set 
            {
                try
                {
                    // Same handling as ReadValueString; the parsed value is clamped only when
                    // WriteRawValue is read.
                    WriteRawValue = Format.ToDouble(value, VariableInfo);
                }
                catch {
                    RaisePropertyChanged(() => WriteValueString);
                }
            }
        }

        /// <summary>
        /// Gives the channel its own info rather than the shared empty one, so a VariableName set
        /// during XML deserialization goes into a private instance.
        /// </summary>
        public WatchChannel()
            : this(new ScopeExtendedVariableInfo())
        { }

        public WatchChannel(ScopeExtendedVariableInfo info)
        {
            // Assigns the field directly, bypassing the VariableInfo setter, so no flags are reset
            // and no notifications are raised.
            this.variableInfo = info;
        }
    }
}
