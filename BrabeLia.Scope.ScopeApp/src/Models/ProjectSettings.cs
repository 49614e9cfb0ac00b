/*
 * Holds one project's common, Scope and Watch settings, along with a list of settings objects
 * owned by add-ins, and reads and writes the whole set as XML. GetSettings and SetSettings send a
 * requested type to Scope, Watch or the matching entry in Modules. LoadVariables rebuilds the
 * shared variable list from a definition file and then has Scope and Watch relink to it. Save
 * writes the variable-file path relative to the project file, and Load turns it back into an
 * absolute path. ModuleSettingsTypes must list every runtime type held in Modules before Save or
 * Load is called.
 */
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.ScopeApp.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using BrabeLia.Scope.ScopeApp.Modules.Watch.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Models
{
    /// <summary>
    /// Written and read only through XmlSerializer in Save and Load, so public properties and the
    /// Modules field become elements under the root element named here.
    /// </summary>
    [Serializable]
    [XmlRoot("LanneToProject")]
    public class ProjectSettings : ISettingsAccessor
    {
        /// <summary>
        /// 共通設定を取得・設定します。
        /// </summary>
        public CommonSettings Common { get; set; }

        /// <summary>
        /// Scopeに関する設定を取得・設定します。
        /// </summary>
        public ScopeSettings Scope { get; set; }

        /// <summary>
        /// Watchに関する設定を取得・設定します。
        /// </summary>
        public WatchSettings Watch { get; set; }

        /// <summary>
        /// サードパーティー製のAddInが取得・設定する設定情報。
        /// </summary>
        [XmlArray(IsNullable = true)]
        [XmlArrayItem("ModuleSettings")]
        public List<object> Modules;

        /// <summary>
        /// 既定の設定ファイルのパスを取得します。
        /// </summary>
        public static readonly string DefaultProjectFile;

        /// <summary>
        /// 初期化を行います。
        /// </summary>
        public ProjectSettings()
        {
            // XmlSerializer also runs this constructor before it reads, so a section missing from
            // a file keeps these defaults. Modules is not created here and stays null until
            // something is stored in it.
            Common = new CommonSettings();
            Scope = new ScopeSettings();
            Watch = new WatchSettings();
        }

        /// <summary>
        /// 指定した型の設定情報を取得します。
        /// </summary>
        /// <typeparam name="T">取得する設定の型。<see cref="ISettingsAccessor.GetSettings{T}"/>を参照してください。</typeparam>
        /// <returns></returns>
        public T GetSettings<T>() where T : class
        {
            // The checks run in order: Scope, then Watch, then the first matching Modules entry.
            // Because `is` also matches base types and interfaces, asking for object returns
            // Scope. A null Modules list or no match gives null.
            if (Scope is T)
                return Scope as T;
            else if (Watch is T)
                return Watch as T;
            else
                return Modules?.FirstOrDefault(m => m is T) as T;
        }

        /// <summary>
        /// The branch is chosen by the runtime type of settings. Only Modules entries are matched
        /// against the compile-time T. An entry already of that type is replaced in place, so its
        /// position is kept; otherwise the value is appended.
        /// </summary>
        public void SetSettings<T>(T settings) where T : class
        {
            if (settings is ScopeSettings)
            {
                Scope = settings as ScopeSettings;
            }
            else if (settings is WatchSettings)
            {
                Watch = settings as WatchSettings;
            }
            else
            {
                // Modules is null after construction, and may be null after loading a file that
                // has no entries, so it is created on the first store.
                if (Modules == null)
                {
                    Modules = new List<object>();
                }

                var index = Modules.FindIndex(m => m is T);
                if (index >= 0)
                {
                    Modules[index] = settings;
                }
                else
                {
                    Modules.Add(settings);
                }
            }
        }

        /// <summary>
        /// 変数定義ファイルを読み込みます。
        /// </summary>
        /// <param name="path"></param>
        public void LoadVariables(string path)
        {
            // 変数の新しいリストを作る
            var variables = File.ReadLines(path)
                .Select(line => ScopeVariableInfo.Parse(line))
                .GroupBy(info => info.Name)
                .Select(x => x.First())
                .Select(info =>
                {
                    // Duplicate names keep only the first line that has them. An existing extended
                    // entry with the same name is reused, so only Name, Address and Type are
                    // overwritten and its other fields survive the reload.
                    var extInfo =
                        Common.VariableInfos.FirstOrDefault(i => i.Name == info.Name) ??
                        new ScopeExtendedVariableInfo();
                    extInfo.Name = info.Name;
                    extInfo.Address = info.Address;
                    extInfo.Type = info.DataType;
                    return extInfo;
                }).ToArray();

            // 現状の定義リストに上書きする
            Common.VariableInfos.Clear();
            // The same list object is cleared and refilled rather than replaced, so anything
            // holding a reference to it sees the new contents.
            Common.VariableInfos.AddRange(variables);

            // 変数の位置などを修復する
            Scope.Relink(this.Common.VariableInfos);
            // This has to come after the list is refilled, because Relink is given the refreshed
            // list.
            Watch.Relink(this.Common.VariableInfos);

            // 変数定義ファイルの情報を記憶する
            Common.VariableInfoFile.Path = path;
            Common.VariableInfoFile.Timestamp = File.GetLastWriteTime(path);
        }

        /// <summary>
        /// These are extra types for XmlSerializer. XmlSerializer cannot serialize an object in
        /// Modules whose type is not known to it. The static constructor starts the array empty.
        /// </summary>
        public static Type[] ModuleSettingsTypes { get; set; }

        static ProjectSettings()
        {
            // The default project file sits in the folder that holds ApplicationInfo.Location.
            DefaultProjectFile = Path.Combine(Path.GetDirectoryName(ScopeApp.Helpers.ApplicationInfo.Location), "DefaultProjectSettings.dtlsp");
            ModuleSettingsTypes = new Type[] { };
        }

        public static void Save(string fileName, ProjectSettings setting)
        {
            // The absolute path is kept so the finally block can restore it. For example, project
            // C:\p\a.dtlsp with variable file C:\p\vars\v.txt is written as vars\v.txt.
            String variableInfoFilePath = setting.Common.VariableInfoFile.Path;
            if (!String.IsNullOrEmpty(variableInfoFilePath))
            {
                setting.Common.VariableInfoFile.Path = GetRelativePath(variableInfoFilePath, Path.GetDirectoryName(fileName));
            }

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(ProjectSettings), ModuleSettingsTypes);
                // StreamWriter(string) creates the file or overwrites an existing one.
                using (StreamWriter sw = new StreamWriter(fileName))
                {
                    serializer.Serialize(sw, setting);
                }
            }
            finally
            {
                // Also restored when serialization throws, so a later save starts from the
                // absolute path again.
                setting.Common.VariableInfoFile.Path = variableInfoFilePath;
            }
        }

        public static ProjectSettings Load(string fileName)
        {
            ProjectSettings setting;
            XmlSerializer serializer = new XmlSerializer(typeof(ProjectSettings), ModuleSettingsTypes);
            using (StreamReader sr = new StreamReader(fileName))
            {
                // Deserialization errors propagate to the caller. LoadOrDefault is the caller that
                // swallows them.
                setting = serializer.Deserialize(sr) as ProjectSettings;
            }

            // 変数設定
            setting.Scope.Relink(setting.Common.VariableInfos);
            setting.Watch.Relink(setting.Common.VariableInfos);

            var variableInfoFilePath = setting.Common.VariableInfoFile.Path;
            // Rooted paths, including those Save kept absolute, are left as they are. A relative
            // path is resolved against the project file's folder: vars\v.txt in C:\p\a.dtlsp
            // becomes C:\p\vars\v.txt.
            if (!string.IsNullOrEmpty(variableInfoFilePath) && !Path.IsPathRooted(variableInfoFilePath))
            {
                setting.Common.VariableInfoFile.Path = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(fileName), variableInfoFilePath));
            }

            return setting;
        }

        /// <summary>
        /// Tries the given file, then DefaultProjectFile, then a fresh instance. Any exception from
        /// Load is swallowed, so the result is never null.
        /// </summary>
        public static ProjectSettings LoadOrDefault(string fileName)
        {
            ProjectSettings setting = null;
            if (File.Exists(fileName))
            {
                try
                {
                    setting = Load(fileName);
                }
                catch { }
            }

            if (setting == null && File.Exists(DefaultProjectFile))
            {
                try
                {
                    setting = Load(DefaultProjectFile);
                }
                catch { }
            }

            if (setting == null)
            {
                setting = new ProjectSettings();
            }
            return setting;
        }

        private static string GetRelativePath(string filespec, string folder)
        {
            Uri pathUri = new Uri(filespec);
            // Folders must end in a slash
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                // Without the trailing separator, Uri treats the last folder as a file name. For
                // folder C:\p and file C:\p\vars\v.txt the result would then be p/vars/v.txt
                // instead of vars/v.txt.
                folder += Path.DirectorySeparatorChar;
            }
            Uri folderUri = new Uri(folder);
            Uri relativeUri = folderUri.MakeRelativeUri(pathUri);
            // A file on another host, such as a network share, has no relative form;
            // MakeRelativeUri then gives its absolute URI, and the path is kept as it is. (One on
            // another drive comes back as its own rooted path, D:/b/v.txt.)
            if (relativeUri.IsAbsoluteUri)
            {
                return filespec;
            }
            return Uri.UnescapeDataString(relativeUri.ToString().Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
