/*
 * Writes scope records to autosave files as they arrive. The constructor, and every rollover after
 * RecordLength records, picks an unused autosave name in the project file's folder. It writes the
 * settings there as XML and opens a CSV at that path plus ".csv" with a header row. Log adds one
 * row with a time value, flushes when more than ten seconds have passed since the last flush, and
 * starts a new file pair when the current one is full. Dispose closes the open CSV writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BrabeLia.Scope.ScopeApp.Common;
using BrabeLia.Scope.ScopeApp.Common.Models;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    class ScopeWaveLogger : IDisposable
    {
        /// <summary>
        /// writer is the CSV that is currently open and is replaced at each rollover. index counts
        /// the rows in that file and drives the time column.
        /// </summary>
        private StreamWriter writer;
        private int index;
        private DateTime lastFlushDateTime;
        private readonly TimeSpan flushTimeSpan = TimeSpan.FromSeconds(10);

        public ScopeSettings Settings { get; private set; }

        public ScopeWaveLogger(ScopeSettings settings)
        {
            Settings = settings;
            PrepareLogging();
        }

        private void PrepareLogging()
        {
            string path = string.Empty;

            // Uses the same naming search as ScopeWaveData.Save.
            for (int i = 0; i < int.MaxValue; ++i)
            {
                var postfix = (i == 0) ? "" : i.ToString();

                path = Path.Combine(
                    Path.GetDirectoryName(UserAppSettings.Current.ProjectFile),
                    "autosave" + DateTime.Now.ToString("yyyyMMddHHmmss") + postfix + ".dtlcd");
                if (!File.Exists(path))
                {
                    break;
                }
            }

            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ScopeSettings));
            using (StreamWriter streamWriter = new StreamWriter(path))
            {
                xmlSerializer.Serialize(streamWriter, Settings);
            }

            var csvHeader = Enumerable.Concat(
                new[] { "(time)" },
                Settings.Channels.Select(c => c.VariableInfo.ActualName));

            // The new file is opened before the old writer is disposed. If File.CreateText throws,
            // the field still holds the previous writer.
            var previousWriter = writer;
            writer = File.CreateText(path + ".csv");
            if (previousWriter != null)
            {
                previousWriter.Dispose();
            }

            writer.WriteLine(String.Join(",", csvHeader));

            // Time restarts at zero in each new file.
            index = 0;
            lastFlushDateTime = DateTime.Now;
        }

        public void Log(IEnumerable<double> recordData)
        {
            // The values in recordData are written as given; their count is not checked against
            // the channel count.
            var v = Enumerable.Concat(
                new[] { index * (Settings.Time.SamplingPeriodMicrosecond * 1e-6) },
                recordData);
            var text = v.Select(d => d.ToString("r", System.Globalization.NumberFormatInfo.InvariantInfo));

            writer.WriteLine(String.Join(",", text));

            ++index;

            var currentDateTime = DateTime.Now;
            // Flushing happens only inside Log. Rows written after the last flush stay buffered
            // until a later Log flushes, a rollover disposes the writer, or Dispose runs.
            if (currentDateTime - lastFlushDateTime > flushTimeSpan)
            {
                writer.Flush();
                lastFlushDateTime = currentDateTime;
            }

            // For example, with RecordLength 1000, the 1000th row brings index to 1000 and opens a
            // new file pair.
            if (index >= Settings.Time.RecordLength)
            {
                PrepareLogging();
            }
        }

        /// <summary>
        /// Calls Dispose(false), so the writer is left alone on this path.
        /// </summary>
        ~ScopeWaveLogger()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool IsDisposed { get; private set; }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls do nothing. The writer is released on the Dispose path only; on the
            // finalizer path its file may already be finalized.
            if (IsDisposed) return;
            if (disposing)
            {
                if (writer != null)
                {
                    writer.Dispose();
                    writer = null;
                }
            }

            IsDisposed = true;
        }
    }
}
