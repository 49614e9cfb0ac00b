/*
 * Stores a captured scope waveform as two files: the settings as XML at the given path, and the
 * samples as CSV at that path plus ".csv". Save writes both files. When the path is empty, it
 * first picks an unused autosave name in the project file's folder. Load reads the XML first, then
 * uses the CSV header to set channel aliases, and then fills one sample list per channel. Each CSV
 * row holds a time value followed by one value per channel; the time is the row index times the
 * sampling period in seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using BrabeLia.Scope.ScopeApp.Common.Models;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    /// <summary>
    /// Load builds WaveData with one inner list per entry of Settings.Channels, in the same order.
    /// </summary>
    class ScopeWaveData
    {
        public ScopeSettings Settings { get; private set; }
        public List<List<double>> WaveData { get; private set; }

        /// <summary>
        /// Starts with default settings and no channel data.
        /// </summary>
        public ScopeWaveData()
            : this(new ScopeSettings(), new List<List<double>>())
        {
        }

        public ScopeWaveData(ScopeSettings settings, List<List<double>> waveData)
        {
            Settings = settings;
            WaveData = waveData;
        }

        public static void Save(string path, ScopeWaveData scopeWaveData)
        {
            // Only an empty path starts the autosave search. It tries autosave<stamp>.dtlcd, then
            // autosave<stamp>1.dtlcd, autosave<stamp>2.dtlcd and so on, stopping at the first name
            // with no existing file. Only the XML name is checked, not the matching .csv.
            if (path == string.Empty)
            {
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
            }

            var settings = scopeWaveData.Settings;
            var waveData = scopeWaveData.WaveData;

            var csvHeader = Enumerable.Concat(
                new[] { "(time)" },
                settings.Channels.Select(c => c.VariableInfo.ActualName));
            // Rows always run from 0 to RecordLength - 1, whatever each list's length is. A
            // shorter list is padded with NaN and a longer one is cut off. For example, with a 10
            // µs period, row 3 has time 3e-5 s. The "r" format with the invariant culture
            // round-trips through Load's invariant double.Parse and never writes a comma inside a
            // number.
            var csvRecords = Enumerable.Range(0, settings.Time.RecordLength)
                .Select(i => Enumerable.Concat(
                    new[] { i * (settings.Time.SamplingPeriodMicrosecond * 1e-6) },
                    waveData.Select(data => (i < data.Count) ? data[i] : double.NaN)
                    ).Select(v => v.ToString("r", System.Globalization.NumberFormatInfo.InvariantInfo)));
            var lines = Enumerable.Concat(
                new[] { csvHeader },
                csvRecords)
                .Select(s => String.Join(",", s));

            // Both the XML file and the CSV file are overwritten if they already exist.
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ScopeSettings));
            using (StreamWriter streamWriter = new StreamWriter(path))
            {
                xmlSerializer.Serialize(streamWriter, settings);
            }
            File.WriteAllLines(path + ".csv", lines);
        }

        /// <summary>
        /// Needs both files. The number of rows read comes from RecordLength in the XML, not from
        /// the length of the CSV.
        /// </summary>
        public static ScopeWaveData Load(string path)
        {
            ScopeSettings settings = null;
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(ScopeSettings));
            using (StreamReader streamReader = new StreamReader(path))
            using (XmlReader xmlReader = XmlReader.Create(streamReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
            {
                settings = xmlSerializer.Deserialize(xmlReader) as ScopeSettings;
            }

            // Lines are split on every comma, with no handling of quotes.
            var csvRecords = File.ReadLines(path + ".csv")
                .Select(line => line.Split(','));
            var csvHeader = csvRecords.ElementAt(0);

            var records = csvRecords.Skip(1);

            // Matches header names after "(time)" to channels by position and stops at whichever
            // runs out first. A name that differs from VariableInfo.Name is stored as that
            // channel's Alias.
            var headerName = csvHeader.Skip(1).GetEnumerator();
            var channels = settings.Channels.GetEnumerator();
            while (headerName.MoveNext() && channels.MoveNext())
            {
                var name = headerName.Current;
                var current = channels.Current;

                if (current.VariableInfo.Name != name)
                {
                    current.VariableInfo.Alias = name;
                }
            }

            // Creates one list per channel, with capacity reserved for RecordLength values.
            var waveData = new List<List<double>>(
                    settings.Channels.Select(a => new List<double>(settings.Time.RecordLength)));

            // Each channel always ends with RecordLength values. Missing rows or cells become NaN,
            // and extra rows or columns are ignored. Disposing the enumerator closes the CSV even
            // when rows are left unread.
            using (var recordsEnum = records.GetEnumerator())
            {
                for (int i = 0; i < settings.Time.RecordLength; i++)
                {
                    if (recordsEnum.MoveNext())
                    {
                        var current = recordsEnum.Current;
                        // Skips the time column. Channels beyond the row's cells get NaN. Text
                        // that isn't a number makes double.Parse throw.
                        var currents = current.Skip(1).GetEnumerator();

                        foreach (var data in waveData)
                        {
                            var value = currents.MoveNext() ? double.Parse(currents.Current, System.Globalization.NumberFormatInfo.InvariantInfo)
                : double.NaN;
                            data.Add(value);
                        }
                    }
                    else
                    {
                        foreach (var data in waveData)
                        {
                            data.Add(double.NaN);
                        }
                    }
                }
            }

            return new ScopeWaveData(settings, waveData);
        }
    }
}
