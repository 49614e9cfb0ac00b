/*
 * Tests the host's project and user-settings handling: saving and reopening a project, merging a
 * second variable list into the first, falling back to an empty project on a broken file, and
 * round-tripping user settings. HostTestBase gives every test a fresh temp folder, reloads the
 * static user settings before the test runs, and deletes the folder afterwards. With parallel runs
 * turned off, no two tests change the shared static UserAppSettings.Current at once.
 */
using System;
using System.IO;
using System.Linq;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;
using BrabeLia.Scope.ScopeApp.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using BrabeLia.Scope.ScopeApp.Modules.Watch.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrabeLia.Scope.Tests
{
    /// <summary>
    /// Loads the user settings as the start does, and gives each test a folder of its own.
    /// </summary>
    public abstract class HostTestBase : IDisposable
    {
        /// <summary>
        /// A random name under the temp path, so each test instance writes into a folder that no
        /// other test uses.
        /// </summary>
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected HostTestBase()
        {
            Directory.CreateDirectory(Folder);
            UserAppSettings.ModuleSettingsTypes = new[] { typeof(ScopeUserAppSettings) };
            UserAppSettings.LoadCurrent();
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// Creates any missing parent folders first, so a name such as vars/variables.csv works,
        /// and returns the full path for the caller to pass on.
        /// </summary>
        protected string WriteFile(string name, params string[] lines)
        {
            var path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, lines);
            return path;
        }
    }

    public class ScopeAppHostTests : HostTestBase
    {
        [Fact]
        public void ProjectIsSavedAndOpenedAgain()
        {
            var host = new ScopeAppHost();
            host.NewProject();
            // Each line holds a hex address, a name with a number in parentheses, and a last
            // field; the test later expects "00000010" to come back as Address 0x10.
            var variables = WriteFile(Path.Combine("vars", "variables.csv"), "00000010,speed(6),0", "00000020,mode(1),0");
            host.LoadVariables(variables);
            var speed = host.CommonSettings.VariableInfos.Single(i => i.Name == "speed");
            speed.Alias = "Speed";
            speed.Scale = 10;
            speed.ModifiedType = ScopeDataType.Int32;
            host.ProjectSettings.GetSettings<WatchSettings>().Channels.Add(new WatchChannel(speed));
            var project = Path.Combine(Folder, "project.dtlsp");
            host.SaveProject(project);

            // The handler is attached only after SaveProject, so the count covers OpenProject
            // alone, which must raise ProjectChanged exactly once.
            int changed = 0;
            host.ProjectChanged += (s, e) => changed++;
            host.OpenProject(project);

            Assert.Equal(1, changed);
            var loaded = host.CommonSettings.VariableInfos.Single(i => i.Name == "speed");
            Assert.Equal(("Speed", 10.0, ScopeDataType.Int32, 0x10), (loaded.Alias, loaded.Scale, loaded.ActualType, loaded.Address));
            // Assert.Same checks that after reopening, the watch channel points at the very object
            // in the loaded variable list, not at a separate copy.
            Assert.Same(loaded, host.ProjectSettings.GetSettings<WatchSettings>().Channels.Single().VariableInfo);
            Assert.Equal(variables, host.CommonSettings.VariableInfoFile.Path);
            // The project file stores the variable file's path relative to the project folder,
            // written with the platform's separator.
            Assert.Contains("Path=\"vars" + Path.DirectorySeparatorChar + "variables.csv\"", File.ReadAllText(project));
            Assert.Equal(project, UserAppSettings.Current.ProjectFile);
        }

        [Fact]
        public void LoadVariablesKeepsExtraFieldsAndTheFirstOfARepeatedName()
        {
            var host = new ScopeAppHost();
            host.NewProject();
            host.LoadVariables(WriteFile("a.csv", "00000010,speed(6),0"));
            var speed = host.CommonSettings.VariableInfos.Single();
            speed.Alias = "Speed";
            speed.Scale = 10;

            // b.csv repeats speed. The list keeps the first entry, at 0x30, and drops the one at
            // 0x40. The existing speed object is updated in place and keeps its alias and scale.
            host.LoadVariables(WriteFile("b.csv", "00000030,speed(5),0", "00000040,speed(3),0", "00000050,mode(1),0"));

            Assert.Equal(new[] { "speed", "mode" }, host.CommonSettings.VariableInfos.Select(i => i.Name));
            Assert.Same(speed, host.CommonSettings.VariableInfos[0]);
            Assert.Equal(("Speed", 10.0, 0x30, ScopeDataType.Int32), (speed.Alias, speed.Scale, speed.Address, speed.Type));
        }

        [Fact]
        public void ACorruptProjectFileStartsAnEmptyProject()
        {
            // The file stops in the middle of the XML. The host constructor reads this
            // last-project path and still yields an empty project with watch settings present.
            UserAppSettings.Current.ProjectFile = WriteFile("broken.dtlsp", "<LanneToProject><Common>");

            var host = new ScopeAppHost();

            Assert.Empty(host.CommonSettings.VariableInfos);
            Assert.NotNull(host.ProjectSettings.GetSettings<WatchSettings>());
        }

        [Fact]
        public void UserSettingsKeepAModulesSettings()
        {
            UserAppSettings.Current.ProjectFile = "last.dtlsp";
            var scope = ScopeUserAppSettings.Current;
            UserAppSettings.SaveCurrent();

            UserAppSettings.LoadCurrent();

            Assert.Equal("last.dtlsp", UserAppSettings.Current.ProjectFile);
            Assert.NotNull(UserAppSettings.Current.GetSettings<ScopeUserAppSettings>());
            Assert.NotSame(scope, ScopeUserAppSettings.Current);
        }
    }
}
