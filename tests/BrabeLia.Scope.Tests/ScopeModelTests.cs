using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BrabeLia.Scope.Devices.ScopeBox;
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
                // The loaded capture's files are free again, so it can be saved over.
                model.SaveWaveData(path);
                host.NewProject();

                Assert.True(model.IsViewerMode);
                Assert.Equal(60, model.Settings.Time.RecordLength);
                Assert.Equal(60, model.BufferedSettings.Time.RecordLength);

                model.ExitViewerMode();

                Assert.False(model.IsViewerMode);
                Assert.Same(host.ProjectSettings.GetSettings<ScopeSettings>(), model.Settings);
                Assert.Equal(101, model.BufferedSettings.Time.RecordLength);
            }
        }

        /// <summary>
        /// Runs with autosave on in a project never saved, so the autosave fails. The model is
        /// made after the box is connected, so it holds no channel, and before the run's
        /// settings are set, so only a published setup carries them.
        /// </summary>
        private static ScopeModel RunWithFailingAutosave(ScopeAppHost host, ScopeTimeMode mode)
        {
            host.NewProject();
            host.ScopeBox.PortName = ScopeBox.GetPortNames().Single();
            host.OpenScopeBox();
            var model = new ScopeModel(host);
            model.Settings.Time.Mode = mode;
            model.Settings.Trigger.Mode = TriggerMode.Single;
            model.Settings.Save.AutoSave = true;
            model.Run();
            return model;
        }

        [Fact]
        public void ASingleCaptureWhoseAutosaveFailsEndsTheRun()
        {
            using (var host = new ScopeAppHost())
            using (var model = RunWithFailingAutosave(host, ScopeTimeMode.Buffer))
            {
                Assert.True(SpinWait.SpinUntil(() => !model.IsRunning, 5000));
                Assert.NotNull(model.Error);
            }
        }

        [Fact]
        public void ARealtimeRunWhoseAutosaveFailsPublishesItsRecord()
        {
            using (var host = new ScopeAppHost())
            using (var model = RunWithFailingAutosave(host, ScopeTimeMode.Realtime))
            {
                Assert.True(SpinWait.SpinUntil(() => model.BufferedSettings.Save.AutoSave, 5000));
                Assert.True(model.IsRunning);
            }
        }
    }
}
