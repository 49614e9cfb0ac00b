/*
 * Holds per-user application settings, a project file path and a list of per-module settings
 * objects, and stores them as XML under the user's roaming application data folder. The static
 * constructor creates that folder before any static member is used. LoadCurrent fills Current by
 * trying the user file, then a default file beside the application, then a new instance;
 * SaveCurrent writes Current back. Set ModuleSettingsTypes before any Save or Load, because every
 * serializer is built with those types as its extra known types.
 */
#region using

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using BrabeLia.Scope.ScopeApp.Helpers;

#endregion

namespace BrabeLia.Scope.ScopeApp.Common.Models
{
	#region UserAppSettings

	public class UserAppSettings : ISettingsAccessor
	{
		#region Location

		/// <summary>
		/// Read only by LoadOrDefault, when the user file is missing or unreadable.
		/// </summary>
		public static readonly string DefaultUserAppSettingFile =
			Path.Combine(Path.GetDirectoryName(ApplicationInfo.Location), "DefaultUserAppSettings.xml");

		public static readonly string UserAppSettingDirectory =
			Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"BrabeLia",
				ApplicationInfo.Product);

		public static readonly string UserAppSettingFile = Path.Combine(UserAppSettingDirectory, "UserAppSettings.xml");

		#endregion

		#region Public Properties

		public string ProjectFile { get; set; }

		/// <summary>
		/// Per-user settings of the modules; entries deserialize only if their types appear in
		/// ModuleSettingsTypes.
		/// </summary>
		[XmlArray(IsNullable = true)]
		[XmlArrayItem("ModuleSettings")]
		public List<object> Modules;

		/// <summary>
		/// Empty by default, so Save throws on any Modules entry until its type is listed here.
		/// </summary>
		public static Type[] ModuleSettingsTypes { get; set; } = new Type[] { };

		#endregion

		#region Constructor

		public UserAppSettings()
		{
			// Starts empty rather than null; if the XML lacks the element, the deserialized
			// instance keeps this value.
			ProjectFile = string.Empty;
		}

		public T GetSettings<T>() where T : class
		{
			// Yields null when Modules is null, as after deserializing a nil array, or when no
			// entry matches.
			return Modules?.FirstOrDefault(m => m is T) as T;
		}

		public void SetSettings<T>(T settings) where T : class
		{
			Modules ??= new List<object>();

			// Matches with "is T", so an entry of a subclass of T is replaced too; only the first
			// match is touched.
			int index = Modules.FindIndex(m => m is T);
			if (index >= 0)
			{
				Modules[index] = settings;
			}
			else
			{
				Modules.Add(settings);
			}
		}

		#endregion

		#region Current

		public static UserAppSettings Current { get; private set; }

		/// <summary>
		/// Runs once, before the first use of any static member, so Save into UserAppSettingFile
		/// finds its folder.
		/// </summary>
		static UserAppSettings()
		{
			if (!Directory.Exists(UserAppSettingDirectory))
			{
				Directory.CreateDirectory(UserAppSettingDirectory);
			}
		}

		/// <summary>
		/// Call LoadCurrent first; until then Current is null.
		/// </summary>
		public static void SaveCurrent() { Save(UserAppSettingFile, Current); }

		public static void LoadCurrent() { Current = LoadOrDefault(UserAppSettingFile); }

		#endregion

		#region Save

		public static void Save(string fileName, UserAppSettings setting)
		{
			// Built on every call, so types added to ModuleSettingsTypes later are picked up.
			XmlSerializer xs = new(typeof(UserAppSettings), ModuleSettingsTypes);
			using (StreamWriter writer = new(fileName))
			{
				xs.Serialize(writer, setting);
			}
		}

		#endregion

		#region Load

		/// <summary>
		/// I/O and XML errors propagate from here; LoadOrDefault is the variant that catches them.
		/// </summary>
		public static UserAppSettings Load(string fileName)
		{
			UserAppSettings setting;
			XmlSerializer xs = new(typeof(UserAppSettings), ModuleSettingsTypes);
			using (StreamReader reader = new(fileName))
			{
				setting = xs.Deserialize(reader) as UserAppSettings;
			}

			return setting;
		}

		/// <summary>
		/// Never returns null; for example, a corrupt user file throws, the error is swallowed, and
		/// the default file is tried next.
		/// </summary>
		public static UserAppSettings LoadOrDefault(string fileName)
		{
			UserAppSettings settings = null;
			if (File.Exists(fileName))
			{
				try
				{
					settings = Load(fileName);
				}
				catch
				{
					// Loading failed.
				}
			}

			if (settings == null && File.Exists(DefaultUserAppSettingFile))
			{
				try
				{
					settings = Load(DefaultUserAppSettingFile);
				}
				catch
				{
					// Loading failed.
				}
			}

			if (settings == null)
			{
				settings = new();
			}

			return settings;
		}

		#endregion
	}

	#endregion
}
