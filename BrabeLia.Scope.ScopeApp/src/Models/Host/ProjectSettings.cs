/*
 * Represents a project: common, scope and watch settings serialized as one XML document with the
 * root element LanneToProject. Variable definitions come from a separate text file, and
 * LoadVariables merges it into the common variable list, then relinks the scope and watch settings
 * to that list. Save writes the variable file path relative to the project's folder and restores
 * the absolute path afterwards. Load does the reverse: it relinks and resolves a relative path
 * against the project's folder, so a project and its variable file can be moved together.
 * LoadOrDefault falls back to a default project beside the application, then to a new instance.
 */
#region using

using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Helpers;
using BrabeLia.Scope.ScopeApp.Models.Scope;
using BrabeLia.Scope.ScopeApp.Models.Watch;

#endregion

namespace BrabeLia.Scope.ScopeApp.Models.Host
{
	#region ProjectSettings

	[Serializable]
	[XmlRoot("LanneToProject")]
	public class ProjectSettings
	{
		#region Public Properties

		public CommonSettings Common { get; set; }
		public ScopeSettings Scope { get; set; }
		public WatchSettings Watch { get; set; }

		#endregion

		#region Constructor

		public ProjectSettings()
		{
			Common = new();
			Scope = new();
			Watch = new();
		}

		public void LoadVariables(string path)
		{
			// Each line is parsed separately. For a name that appears twice, only the first line
			// counts. Because ToArray runs before Clear, a line that fails to parse throws while
			// the current list is still intact.
			ScopeExtendedVariableInfo[] variables =
				File.ReadLines(path)
					.Select(line => ScopeVariableInfo.Parse(line))
					.GroupBy(info => info.Name)
					.Select(x => x.First())
					.Select(info =>
					{
						// Reusing the existing object keeps its other fields; only name, address
						// and type are taken from the file.
						ScopeExtendedVariableInfo extended =
							Common.VariableInfos.FirstOrDefault(i => i.Name == info.Name) ?? new ScopeExtendedVariableInfo();
						extended.Name = info.Name;
						extended.Address = info.Address;
						extended.Type = info.DataType;
						return extended;
					})
					.ToArray();
			Common.VariableInfos.Clear();
			Common.VariableInfos.AddRange(variables);
			// Runs after the list is refilled, so scope and watch refer to the merged objects.
			Scope.Relink(Common.VariableInfos);
			Watch.Relink(Common.VariableInfos);

			Common.VariableInfoFile.Path = path;
			// Stores the file's last write time along with its path.
			Common.VariableInfoFile.Timestamp = File.GetLastWriteTime(path);
		}

		#endregion

		#region Default

		public static readonly string DefaultProjectFile =
			Path.Combine(Path.GetDirectoryName(ApplicationInfo.Location), "DefaultProjectSettings.dtlsp");

		#endregion

		#region Save

		public static void Save(string fileName, ProjectSettings setting)
		{
			string variableInfoPath = setting.Common.VariableInfoFile.Path;
			if (!string.IsNullOrEmpty(variableInfoPath))
			{
				setting.Common.VariableInfoFile.Path = GetRelativePath(variableInfoPath, Path.GetDirectoryName(fileName));
			}

			try
			{
				XmlSerializer xs = new(typeof(ProjectSettings));
				using (StreamWriter writer = new(fileName))
				{
					xs.Serialize(writer, setting);
				}
			}
			finally
			{
				// Restores the absolute path, also when writing throws, since the in-memory
				// settings must not keep the relative form after saving.
				setting.Common.VariableInfoFile.Path = variableInfoPath;
			}
		}

		#endregion

		#region Load

		public static ProjectSettings Load(string fileName)
		{
			ProjectSettings setting;
			XmlSerializer xs = new(typeof(ProjectSettings));
			using (StreamReader reader = new(fileName))
			{
				setting = xs.Deserialize(reader) as ProjectSettings;
			}

			// Relinks before the path fix-up, so channels point at the deserialized variable
			// objects.
			setting.Scope.Relink(setting.Common.VariableInfos);
			setting.Watch.Relink(setting.Common.VariableInfos);

			string variableInfoPath = setting.Common.VariableInfoFile.Path;
			// Rooted paths stay as they are. A relative one joins the project folder: project
			// D:\x\p.dtlsp with "vars\v.txt" becomes D:\x\vars\v.txt, and GetFullPath also
			// resolves "..".
			if (!string.IsNullOrEmpty(variableInfoPath) && !Path.IsPathRooted(variableInfoPath))
			{
				setting.Common.VariableInfoFile.Path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fileName), variableInfoPath));
			}

			return setting;
		}

		#endregion
		#region LoadOrDefault

		/// <summary>
		/// Same fallback chain as the user settings; it never returns null.
		/// </summary>
		public static ProjectSettings LoadOrDefault(string fileName)
		{
			ProjectSettings settings = null;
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

			if (settings == null && File.Exists(DefaultProjectFile))
			{
				try
				{
					settings = Load(DefaultProjectFile);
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
		#region GetRelativePath

		private static string GetRelativePath(string filespec, string folder)
		{
			// filespec must be absolute, since the Uri constructor throws UriFormatException on a
			// relative path.
			Uri pathUri = new(filespec);
			// Folders must end in a slash
			if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				folder += Path.DirectorySeparatorChar;
			}
			Uri folderUri = new(folder);
			Uri relativeUri = folderUri.MakeRelativeUri(pathUri);
			// A file on another host, such as a network share, has no relative form and is kept
			// as it is; one on another drive comes back as its own rooted path.
			if (relativeUri.IsAbsoluteUri)
			{
				return filespec;
			}
			// URI text uses forward slashes and percent escapes, so both are undone:
			// "my%20vars/v.txt" becomes "my vars\v.txt".
			return Uri.UnescapeDataString(relativeUri.ToString().Replace('/', Path.DirectorySeparatorChar));
		}

		#endregion
	}

	#endregion
}
