// Stand-in for the scope box driver library, which no registry serves. It simulates one box in
// memory, with no serial port: the target's memory is a byte array addressed by the variable
// address, and a capture samples the addresses of the channel slots.
using System;
using System.IO;
using System.Linq;
using BrabeLia.Scope.Common;

namespace BrabeLia.Scope.Devices.ScopeBox
{
    public class ScopeBox : IDisposable
    {
        public const string SimulatedPortName = "SIM";
        public const int MemorySize = 0x10000;
        private const int ChannelCount = 4;
        private const int MaxRecordLength = 10000;

        private readonly object sync = new object();
        private readonly byte[] memory = new byte[MemorySize];
        private readonly ScopeDataType[] slotTypes = new ScopeDataType[ChannelCount];
        private readonly int?[] slotAddresses = new int?[ChannelCount];
        private double[][] slotData = new double[ChannelCount][];
        private int baseClock;
        private int recordLength;
        private ScopeStatus status;
        private bool polled;

        public static string[] GetPortNames()
        {
            return new[] { SimulatedPortName };
        }

        public string PortName { get; set; }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            if (PortName != SimulatedPortName)
                throw new IOException(string.Format("The port '{0}' does not exist.", PortName));
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        public void ActivateScope()
        {
            CheckOpen();
        }

        public void SetScopeBaseClock(int clock)
        {
            CheckOpen();
            baseClock = clock;
        }

        public int GetScopeBaseClock()
        {
            CheckOpen();
            return baseClock;
        }

        public ScopeInfo GetScopeInfo()
        {
            CheckOpen();
            return new ScopeInfo
            {
                MaxWaveChannelCount = ChannelCount,
                MaxWachChannelCount = 8,
                MaxWaveRecordLength = MaxRecordLength,
                MinWaveSamplingTime10us = 1,
                MaxWaveSamplingTime10us = 100000,
            };
        }

        public CpuInfo GetCpuInfo()
        {
            CheckOpen();
            return new CpuInfo
            {
                SupportedWaveDataTypes = Enum.GetValues(typeof(ScopeDataType)).Cast<ScopeDataType>()
                    .Where(t => t != ScopeDataType.Bool && t != ScopeDataType.Logic).ToArray()
            };
        }

        public double ReadValue(int address, ScopeDataType type)
        {
            lock (sync)
            {
                CheckAccess(address, type);
                return type.ToDouble(memory, address);
            }
        }

        public object ReadValueAsObject(int address, ScopeDataType type)
        {
            return Convert.ChangeType(ReadValue(address, type), type.Type());
        }

        public void WriteValue(int address, double value, ScopeDataType type)
        {
            lock (sync)
            {
                CheckAccess(address, type);
                type.GetBytes(value).CopyTo(memory, address);
            }
        }

        public void SetSamplingTime(int samplingTime10us)
        {
            CheckOpen();
        }

        public void SetRecordLength(int length)
        {
            CheckOpen();
            if (length < 1 || length > MaxRecordLength)
                throw new ScopeBoxNakException(2, "record length out of range");
            recordLength = length;
        }

        public void SetTriggerPreCount(int count)
        {
            CheckOpen();
        }

        public void SetTrigger(int source, TriggerEdge edge, TriggerMode mode, double level, ScopeDataType type)
        {
            CheckOpen();
        }

        public void SetScopeChannel(int index, ScopeDataType type, int address)
        {
            lock (sync)
            {
                CheckAccess(address, type);
                if (index < 0 || index >= ChannelCount)
                    throw new ScopeBoxNakException(3, "no such channel slot");
                slotTypes[index] = type;
                slotAddresses[index] = address;
            }
        }

        public void StartScope()
        {
            lock (sync)
            {
                CheckOpen();
                slotData = new double[ChannelCount][];
                status = ScopeStatus.PreTrigger;
                polled = false;
            }
        }

        public void StopScope()
        {
            lock (sync)
            {
                CheckOpen();
                status = ScopeStatus.Stopped;
            }
        }

        /// <summary>
        /// The first poll of an armed capture reports PreTrigger and each later one moves it a step
        /// on, to Measured; on reaching Measured the slots are sampled.
        /// </summary>
        public ScopeStatus GetScopeStatus()
        {
            lock (sync)
            {
                CheckOpen();
                if (polled && status >= ScopeStatus.PreTrigger && status < ScopeStatus.Measured)
                {
                    status++;
                    if (status == ScopeStatus.Measured)
                    {
                        for (int i = 0; i < ChannelCount; i++)
                        {
                            if (slotAddresses[i] is int address)
                                slotData[i] = Enumerable.Range(0, recordLength).Select(_ => slotTypes[i].ToDouble(memory, address)).ToArray();
                        }
                    }
                }
                polled = true;
                return status;
            }
        }

        public double[] GetScopeData(int channel, int start, int length)
        {
            lock (sync)
            {
                CheckOpen();
                double[] data = channel >= 0 && channel < ChannelCount ? slotData[channel] : null;
                if (status != ScopeStatus.Measured || data == null)
                    throw new ScopeBoxNakException(4, "no data captured in this slot");
                if (start < 0 || length < 0 || start + length > data.Length)
                    throw new ScopeBoxNakException(2, "data range out of the record");
                return data.Skip(start).Take(length).ToArray();
            }
        }

        private void CheckOpen()
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");
        }

        private void CheckAccess(int address, ScopeDataType type)
        {
            CheckOpen();
            if (address < 0 || address + type.Size() > MemorySize)
                throw new ScopeBoxNakException(1, string.Format("address {0:x8} is outside the target's memory", address));
        }
    }
}
