/*
 * Tests the box as the host drives it: connecting through a serial port, failing on a port that is
 * missing, the watch model's channel count, scaled writes and reads, and read errors. Each test
 * gets its own host with a new project, and each connect uses the only port the machine reports.
 */
using System.IO;
using System.Linq;
using BrabeLia.Scope.Common;
using BrabeLia.Scope.Devices.ScopeBox;
using BrabeLia.Scope.ScopeApp.Models;
using BrabeLia.Scope.ScopeApp.Modules.Watch.Models;
using Xunit;

namespace BrabeLia.Scope.Tests
{
    /// <summary>
    /// The box as the program drives it: connecting through the host, and the watch's reads and
    /// writes.
    /// </summary>
    public class ScopeBoxTests : HostTestBase
    {
        private readonly ScopeAppHost host;

        public ScopeBoxTests()
        {
            host = new ScopeAppHost();
            host.NewProject();
        }

        /// <summary>
        /// Single throws unless exactly one port is listed, so these tests need exactly one serial
        /// port present.
        /// </summary>
        private void Connect()
        {
            host.ScopeBox.PortName = ScopeBox.GetPortNames().Single();
            host.OpenScopeBox();
        }

        [Fact]
        public void OpeningTheBoxConnectsAndReadsItsInfo()
        {
            int connected = 0;
            host.Connected += (s, e) => connected++;

            Connect();

            Assert.True(host.IsConnected);
            Assert.Equal(1, connected);
            Assert.Equal(host.ProjectSettings.Common.Communication.ScopeBaseClock, host.ActualScopeBaseClock);
            Assert.True(host.ScopeInfo.MaxWaveChannelCount > 0);
            Assert.Contains(ScopeDataType.Int16, host.CpuInfo.SupportedWaveDataTypes);
        }

        [Fact]
        public void OpeningAMissingPortFails()
        {
            host.ScopeBox.PortName = "COM99";

            Assert.Throws<IOException>(() => host.OpenScopeBox());
            Assert.False(host.IsConnected);
        }

        [Fact]
        public void WatchChannelsFollowTheBoxOnConnect()
        {
            using (var watch = new WatchModel(host))
            {
                Connect();

                // The watch model is built before connecting, and connecting sets its channel
                // count to the box's reported maximum.
                Assert.Equal(host.ScopeInfo.MaxWachChannelCount, watch.Channels.Count);

                // Naming one added channel leaves the other added channels unnamed.
                watch.Channels[0].VariableName = "speed";
                Assert.Equal(string.Empty, watch.Channels[1].VariableName);
            }
        }

        [Fact]
        public void WatchWritesAndReadsAScaledVariable()
        {
            // Scale 10 and MaxValue 100 drive the expected numbers: -12.34 reads back as raw -123
            // and value -12.3, and 250 reads back as 100.
            var speed = new ScopeExtendedVariableInfo { Name = "speed", Address = 0x10, Type = ScopeDataType.Int16, Scale = 10, MaxValue = 100 };
            using (var watch = new WatchModel(host))
            {
                Connect();
                var channel = watch.Channels[0];
                channel.VariableInfo = speed;
                channel.IsSelectedToWrite = true;

                channel.WriteValue = -12.34;
                watch.Write();
                watch.Read();

                Assert.Equal(-123, channel.ReadRawValue);
                Assert.Equal("-12.3", channel.ReadValueString);
                channel.Format = WatchValueFormat.Hexadecimal;
                // 0xFF85 is -123 as a 16-bit two's complement value: 65536 - 123 = 65413 = 0xFF85.
                // The binary form shows the same bits split into two bytes.
                Assert.Equal("0xFF85", channel.ReadValueString);
                channel.Format = WatchValueFormat.Binary;
                Assert.Equal("0b11111111 10000101", channel.ReadValueString);

                channel.WriteValue = 250;
                watch.Write();
                watch.Read();

                // 250 lies above MaxValue 100, so it reads back at the cap of 100 with an empty
                // ReadError.
                Assert.Equal(100, channel.ReadValue);
                Assert.Equal(string.Empty, channel.ReadError);
            }
        }

        [Fact]
        public void ARefusedReadSetsReadErrorAndLeavesNaN()
        {
            using (var watch = new WatchModel(host))
            {
                Connect();
                var channel = watch.Channels[0];
                // The box refuses the address 0x7fff0000, so Read fills ReadError and leaves
                // ReadValue as NaN instead of throwing.
                channel.VariableInfo = new ScopeExtendedVariableInfo { Name = "far", Address = 0x7fff0000, Type = ScopeDataType.Int32 };

                watch.Read();

                Assert.NotEmpty(channel.ReadError);
                Assert.True(double.IsNaN(channel.ReadValue));
            }
        }
    }
}
