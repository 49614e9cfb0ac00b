// Stand-in for the scope box driver library (not served by any registry): what the simulated box
// reports of itself.
using System.Linq;
using BrabeLia.Scope.Common;

namespace BrabeLia.Scope.Devices.ScopeBox
{
    public class ScopeInfo
    {
        public int MaxWaveChannelCount { get; set; }
        public int MaxWachChannelCount { get; set; }
        public int MaxWaveRecordLength { get; set; }
        public int MinWaveSamplingTime10us { get; set; }
        public int MaxWaveSamplingTime10us { get; set; }

        public override string ToString()
        {
            return string.Format("Wave: {0}ch x {1}, Watch: {2}ch", MaxWaveChannelCount, MaxWaveRecordLength, MaxWachChannelCount);
        }
    }

    public class CpuInfo
    {
        public ScopeDataType[] SupportedWaveDataTypes { get; set; } = new ScopeDataType[0];

        public override string ToString()
        {
            return "Wave types: " + string.Join("/", SupportedWaveDataTypes.Select(t => t.ToString()));
        }
    }

    public enum TriggerEdge
    {
        Rising,
        Falling
    }

    public enum TriggerMode
    {
        Auto,
        Normal,
        Single
    }

    public enum ScopeStatus
    {
        Stopped,
        PreTrigger,
        WaitingTrigger,
        PostTrigger,
        Measured,
        Error
    }
}
