using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrabeLia.Scope.ScopeApp.Models;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using Xunit;

namespace BrabeLia.Scope.Tests
{
    /// <summary>
    /// The scope model without channels: a channel's colour needs WPF, which Mono lacks.
    /// </summary>
    public class ScopeModelTests : HostTestBase
    {
        [Fact]
        public void SettingsFollowTheProject()
        {
            var host = new ScopeAppHost();
            using (var model = new ScopeModel(host))
            {
                var changed = new List<string>();
                model.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
                Assert.Same(host.ProjectSettings.GetSettings<ScopeSettings>(), model.Settings);

                host.NewProject();

                Assert.Same(host.ProjectSettings.GetSettings<ScopeSettings>(), model.Settings);
                Assert.Contains("WaveData", changed);
            }
        }

        [Fact]
        public void ALoadedCaptureIsShownUntilViewerModeIsLeft()
        {
            var host = new ScopeAppHost();
            host.NewProject();
            host.ProjectSettings.GetSettings<ScopeSettings>().Time.RecordLength = 60;
            var path = Path.Combine(Folder, "capture.dtlcd");
            using (var model = new ScopeModel(host))
            {
                model.SaveWaveData(path);
                Assert.Equal(61, File.ReadLines(path + ".csv").Count());

                model.LoadWaveData(path);
                host.NewProject();

                Assert.True(model.IsViewerMode);
                Assert.Equal(60, model.Settings.Time.RecordLength);
                Assert.Equal(60, model.BufferdSettings.Time.RecordLength);

                model.ExitViewerMode();

                Assert.False(model.IsViewerMode);
                Assert.Same(host.ProjectSettings.GetSettings<ScopeSettings>(), model.Settings);
                Assert.Equal(101, model.BufferdSettings.Time.RecordLength);
            }
        }
    }
}
