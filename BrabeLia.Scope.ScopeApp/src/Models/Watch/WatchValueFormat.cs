/*
 * Converts between a channel's raw value and text in decimal, binary or hexadecimal form. Each
 * enum value indexes into two delegate tables, so the table order must match the enum order.
 * Decimal text is the scaled value. Binary and hexadecimal show the bytes from the variable type's
 * GetBytes, in reverse order.
 */
#region using

using System;
using System.Globalization;
using System.Linq;

using BrabeLia.Scope.Common;

#endregion

namespace BrabeLia.Scope.ScopeApp.Models.Watch
{
	#region WatchValueFormat

	public enum WatchValueFormat
	{
		Decimal,
		Binary,
		Hexadecimal
	}

	#endregion
	#region WatchValueFormatExtensions

	public static class WatchValueFormatExtensions
	{
		#region RemoveForBinary

		private static string RemoveForBinary(string s)
		{
			// Strips spaces and a "0b" or "0B" prefix, so text such as "0b00000001 00000010"
			// becomes "0000000100000010".
			s = s.Replace(" ", string.Empty);
			if (s.StartsWith("0b", StringComparison.InvariantCultureIgnoreCase))
			{
				s = s.Substring(2);
			}

			return s;
		}

		#endregion

		#region ToString

		private static readonly Func<double, ScopeExtendedVariableInfo, string>[] ToStringFuncs =
		{
			//Decimal
			(value, info) => (value / info.Scale).ToString("G7", NumberFormatInfo.InvariantInfo),
			//Binary
			(value, info) => "0b" + string.Join(" ",
				info.ActualType.GetBytes(value)
					.Reverse()
					.Select(b => Convert.ToString(b, 2).PadLeft(8, '0'))),
			//Hexadecimal
			(value, info) => "0x" + string.Concat(
				info.ActualType.GetBytes(value).Reverse().Select(b => b.ToString("X2")))
		};

		/// <summary>
		/// A value outside the three defined formats throws IndexOutOfRangeException.
		/// </summary>
		public static string ToString(this WatchValueFormat type, double value, ScopeExtendedVariableInfo info)
		{
			return ToStringFuncs[(int)type].Invoke(value, info);
		}

		#endregion
		#region ToDouble

		private static readonly Func<string, ScopeExtendedVariableInfo, double>[] ToDoubleFuncs =
		{
			//Decimal
			(value, info) => double.Parse(value, NumberFormatInfo.InvariantInfo) * info.Scale,
			//Binary
			(value, info) => info.ActualType
				.ToDouble(BitConverter.GetBytes(Convert.ToInt32(RemoveForBinary(value), 2))),
			//Hexadecimal
			(value, info) => info.ActualType
				.ToDouble(BitConverter.GetBytes(Convert.ToInt32(value, 16)))
		};

		public static double ToDouble(this WatchValueFormat type, string value, ScopeExtendedVariableInfo info)
		{
			return ToDoubleFuncs[(int)type].Invoke(value, info);
		}

		#endregion
	}

	#endregion
}
