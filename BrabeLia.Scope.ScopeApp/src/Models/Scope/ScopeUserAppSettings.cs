/*
 * Defines per-user scope display settings: a list of channel settings and a chart's foreground and
 * background colors. Each WPF Color is exposed through an XmlIgnore property backed by a string
 * XML attribute. Reading the property parses that string with ColorConverter, and writing stores
 * Color.ToString, so Colors.Black is saved as "#FF000000".
 */
#region using

using System.Collections.Generic;
using System.Windows.Media;
using System.Xml.Serialization;

#endregion

namespace BrabeLia.Scope.ScopeApp.Models.Scope
{
	#region ScopeUserAppSettings

	[System.Serializable]
	public class ScopeUserAppSettings
	{
		#region Public Properties

		[XmlArrayItem("Channel")]
		public List<ScopeChannelUserAppSettings> Channels { get; set; }

		#endregion

		#region Constructor

		public ScopeUserAppSettings() { Channels = new(); }

		#endregion
	}

	#endregion

	#region ScopeChartUserAppSettings

	[System.Serializable]
	public class ScopeChartUserAppSettings
	{
		#region Public Properties

		[XmlIgnore]
		public Color Foreground
		{
			// Parses the string on every read, so an attribute that is not a color makes this
			// getter throw.
			get { return (Color)ColorConverter.ConvertFromString(ForegroundString); }
			set { ForegroundString = value.ToString(); }
		}

		[XmlAttribute("Foreground")]
		public string ForegroundString { get; set; }

		[XmlIgnore]
		public Color Background
		{
			get { return (Color)ColorConverter.ConvertFromString(BackgroundString); }
			set { BackgroundString = value.ToString(); }
		}

		[XmlAttribute("Background")]
		public string BackgroundString { get; set; }

		#endregion

		#region Constructor

		public ScopeChartUserAppSettings()
		{
			// Set through the Color setters, so both string attributes hold valid text even when
			// the XML omits them.
			Foreground = Colors.Black;
			Background = Colors.White;
		}

		#endregion
	}

	#endregion

	#region ScopeChannelUserAppSettings

	[System.Serializable]
	public class ScopeChannelUserAppSettings
	{
		#region Public Properties

		#region Color

		[XmlIgnore]
		public Color Color
		{
			get { return (Color)ColorConverter.ConvertFromString(ColorString); }
			set { ColorString = value.ToString(); }
		}

		[XmlAttribute("Color")]
		public string ColorString { get; set; }

		#endregion

		#endregion
		#region Constructor

		/// <summary>
		/// Stores "#00000001": every component zero except blue, which is 1.
		/// </summary>
		public ScopeChannelUserAppSettings() { Color = new() { B = 1 }; }

		#endregion
	}

	#endregion
}
