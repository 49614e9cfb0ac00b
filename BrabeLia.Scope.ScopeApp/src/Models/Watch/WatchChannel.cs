/*
 * Represents one watch row: a linked variable plus a read value and a write value. Each value is
 * held raw, in device units, and derived from it are a scaled value and a string in the chosen
 * format. Notifications cascade: setting a raw value raises its scaled and string forms, and
 * changing the variable resets selections where needed and raises everything. Selection flags are
 * gated by the variable's Readable and Writable, and the write value is clamped and rounded each
 * time it is read. The variable object itself is not serialized; only its name is.
 */
#region using

using System;
using System.Linq;
using System.Xml.Serialization;

using GalaSoft.MvvmLight;

using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Models.Host;
using BrabeLia.Scope.ScopeApp.Models.Scope;

#endregion

namespace BrabeLia.Scope.ScopeApp.Models.Watch
{
	#region WatchChannel

	[Serializable]
	public class WatchChannel : ObservableObject
	{
		#region Public Properties

		#region VariableInfo

		/// <summary>
		/// Null means no variable; the getter substitutes the shared empty info, so readers never
		/// see null.
		/// </summary>
		private ScopeExtendedVariableInfo variableInfo;

		[XmlIgnore]
		public ScopeExtendedVariableInfo VariableInfo
		{
			get { return variableInfo ?? CommonSettings.EmptyVariableInfo; }
			set
			{
				// Captured before Set, because the checks below compare the old and new variables'
				// capabilities.
				ScopeExtendedVariableInfo old = VariableInfo;
				if (Set(ref variableInfo, value))
				{
					// Unlinking resets the channel to its defaults.
					if (VariableInfo == CommonSettings.EmptyVariableInfo)
					{
						IsSelectedToRead = true;
						ReadValue = 0;
						IsSelectedToWrite = false;
						WriteValue = 0;
						Format = WatchValueFormat.Decimal;
					}
					else
					{
						// Acts only when reading becomes possible. A non-readable to readable
						// switch selects reading and clears the value; a switch between two
						// readable variables keeps both.
						if (VariableInfo.Readable && !old.Readable)
						{
							IsSelectedToRead = true;
							ReadValue = 0;
						}

						// A newly writable variable starts unselected, so Write skips it until it
						// is selected.
						if (VariableInfo.Writable && !old.Writable)
						{
							IsSelectedToWrite = false;
						}

						// A Binary-typed variable always falls back to decimal display.
						if (VariableInfo.ActualType == ScopeDataType.Binary)
						{
							Format = WatchValueFormat.Decimal;
						}
					}


					// Raised even when backing fields did not change, because the derived values
					// depend on the new variable's scale and flags.
					RaisePropertyChanged(nameof(VariableName));
					RaisePropertyChanged(nameof(IsSelectedToRead));
					RaisePropertyChanged(nameof(ReadRawValue));
					RaisePropertyChanged(nameof(ReadValue));
					RaisePropertyChanged(nameof(IsSelectedToWrite));
					RaisePropertyChanged(nameof(WriteRawValue));
					RaisePropertyChanged(nameof(WriteValue));
					RaisePropertyChanged(nameof(ReadValueString));
					RaisePropertyChanged(nameof(WriteValueString));
				}
			}
		}

		[XmlAttribute]
		public string VariableName
		{
			get { return VariableInfo.Name; }
			set
			{
				// Renames the linked variable object itself. A channel on the shared empty info
				// gets one of its own first, so other channels keep their empty name.
				if (ReferenceEquals(VariableInfo, CommonSettings.EmptyVariableInfo)) variableInfo = new ScopeExtendedVariableInfo();
				VariableInfo.Name = value;
				RaisePropertyChanged(nameof(VariableName));
			}
		}

		#endregion
		#region IsSelectedToRead

		private bool isSelectedToRead;

		[XmlAttribute]
		public bool IsSelectedToRead
		{
			// The stored flag survives, but it reports false for a non-readable variable, and the
			// serializer writes this gated value.
			get { return isSelectedToRead && VariableInfo.Readable; }
			set { Set(ref isSelectedToRead, value); }
		}

		#endregion
		#region ReadRawValue

		private double readRawValue;

		[XmlAttribute]
		public double ReadRawValue
		{
			get { return readRawValue; }
			set
			{
				// No equality check, so every read raises notifications, including a NaN stored
				// after a failed read.
				readRawValue = value;
				RaisePropertyChanged(nameof(ReadRawValue));
				RaisePropertyChanged(nameof(ReadValue));
				RaisePropertyChanged(nameof(ReadValueString));
			}
		}

		[XmlIgnore]
		public double ReadValue
		{
			// For example, raw 1000 with Scale 10 reads as 100; setting 100 stores 1000.
			get { return ReadRawValue / VariableInfo.Scale; }
			set { ReadRawValue = value * VariableInfo.Scale; }
		}

		private string readError = string.Empty;

		[XmlIgnore]
		public string ReadError
		{
			get { return readError; }
			set { Set(ref readError, value); }
		}

		#endregion
		#region IsSelectedToWrite

		private bool isSelectedToWrite;

		[XmlAttribute]
		public bool IsSelectedToWrite
		{
			get { return isSelectedToWrite && VariableInfo.Writable; }
			set { Set(ref isSelectedToWrite, value); }
		}

		#endregion
		#region WriteRawValue

		private double writeRawValue;

		[XmlAttribute]
		public double WriteRawValue
		{
			get
			{
				// The limits are in scaled units and are converted to raw. With MinValue 0,
				// MaxValue 100 and Scale 10, a stored 1500 reads as 1000, then is rounded to the
				// variable's type. The field keeps the unclamped value.
				ScopeExtendedVariableInfo info = VariableInfo;
				double min = info.MinValue * info.Scale;
				double max = info.MaxValue * info.Scale;
				return info.ActualType.Round(Math.Min(Math.Max(writeRawValue, min), max));
			}
			set
			{
				writeRawValue = value;
				RaisePropertyChanged(nameof(WriteRawValue));
				RaisePropertyChanged(nameof(WriteValue));
				RaisePropertyChanged(nameof(WriteValueString));
			}
		}

		[XmlIgnore]
		public double WriteValue
		{
			get { return WriteRawValue / VariableInfo.Scale; }
			set { WriteRawValue = value * VariableInfo.Scale; }
		}

		private string writeError = string.Empty;

		[XmlIgnore]
		public string WriteError
		{
			get { return writeError; }
			set { Set(ref writeError, value); }
		}

		#endregion
		#region Format

		private WatchValueFormat format;

		[XmlAttribute]
		public WatchValueFormat Format
		{
			get { return format; }
			set
			{
				if (Set(ref format, value))
				{
					RaisePropertyChanged(nameof(ReadValueString));
					RaisePropertyChanged(nameof(WriteValueString));
				}
			}
		}

		#endregion

		#region ReadValueString

		[XmlIgnore]
		public string ReadValueString
		{
			get { return Format.ToString(ReadRawValue, VariableInfo); }
			set
			{
				// Unparsable text leaves the raw value unchanged and re-raises the property, so a
				// bound field shows the current value again.
				try
				{
					ReadRawValue = Format.ToDouble(value, VariableInfo);
				}
				catch
				{
					RaisePropertyChanged(nameof(ReadValueString));
				}
			}
		}

		#endregion
		#region WriteValueString

		[XmlIgnore]
		public string WriteValueString
		{
			get { return Format.ToString(WriteRawValue, VariableInfo); }
			set
			{
				try
				{
					WriteRawValue = Format.ToDouble(value, VariableInfo);
				}
				catch
				{
					RaisePropertyChanged(nameof(WriteValueString));
				}
			}
		}

		#endregion

		#endregion

		#region Constructor

		/// <summary>
		/// Links a fresh variable object rather than the shared empty one, so the deserialized
		/// VariableName renames this channel's own object.
		/// </summary>
		public WatchChannel() : this(new()) { }

		/// <summary>
		/// info may be the shared empty info; the VariableName setter then detaches the channel
		/// from it before renaming.
		/// </summary>
		public WatchChannel(ScopeExtendedVariableInfo info) { variableInfo = info; }

		#endregion
	}

	#endregion
}
