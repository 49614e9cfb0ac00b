/*
 * Evaluates user formulas over channel samples using the Jace calculation engine. Channels are
 * named CH1..CHn by their position in waveData, and pi and e are also defined. Each formula is
 * compiled and given a trial run with NaN inputs first. A formula that throws makes Calc return an
 * empty list and ValidateFormula return false.
 */
using Jace;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.MathChannel
{
    internal static class ScopeMathCalculator
    {
        private static readonly string usage =
@"Channel Values:
  CH1, CH2, CH3, ...
Basic Operations:
  +, -, *, /, %, ^
Boolean Operations:
  <, <=, >, >=, ==, !=
Constatns:
  e, pi
Functions:
  abs, sqrt, log10, loge, logn
  acos, acot, asin, atan, cos, cot, csc, sec, sin, tan
  floor, ceiling, truncate
  max, min, if
Examples:
  CH1+CH2
  abs(CH1)
  logn(CH1,e)
  if(CH1>0,1,-1)";

        /// <summary>
        /// Gets the help string for the formula.
        /// </summary>
        public static string Usage { get { return usage; } }

        private static Jace.CalculationEngine engine = null;

        private static Jace.CalculationEngine Engine
        {
            get
            {
                // The engine is created on first use and shared by every call. It uses the
                // invariant culture, so numbers in formulas always use '.' as the decimal point.
                return engine ?? (engine = new CalculationEngine(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        public static List<List<double>> Calc(IEnumerable<string> formulas, List<List<double>> waveData, int recordLength)
        {
            return formulas
                .Select(formula => Calc(formula, waveData, recordLength))
                .ToList();
        }

        /// <summary>
        /// Evaluates the formula once per sample index, from 0 to recordLength-1, reading samples
        /// in stored order. A channel shorter than recordLength supplies NaN. For example, CH1+CH2
        /// with 3 CH1 samples and a record length of 5 gives NaN for the last two.
        /// </summary>
        public static List<double> Calc(string formula, List<List<double>> waveData, int recordLength)
        {
            int channelCount = waveData.Count;
            string[] channelVars = GetChannelSymbols(channelCount);
            var vars = GetVariableDictionary(channelCount);
            List<double> result;

            var func = Build(formula, vars);
            if (func != null)
            {
                result = new List<double>(recordLength);
                for (int index = 0; index < recordLength; index++)
                {
                    for (int channel = 0; channel < channelCount; channel++)
                    {
                        // One dictionary is reused for every sample, with each channel's value
                        // overwritten in place.
                        vars[channelVars[channel]] = index < waveData[channel].Count ? waveData[channel][index] : double.NaN;
                    }

                    result.Add(func(vars));
                }
            }
            else
            {
                result = new List<double>();
            }
            return result;
        }

        public static bool ValidateFormula(string formula, int channelCount)
        {
            var vars = GetVariableDictionary(channelCount);
            return Build(formula, vars) != null;
        }

        private static Func<Dictionary<string, double>, double> Build(string formula, Dictionary<string, double> variables)
        {
            Func<Dictionary<string, double>, double> func = null;
            try
            {
                // Any exception from compiling or from the trial run makes Build return null. This
                // includes an exception caused by a formula naming a channel beyond channelCount.
                func = Engine.Build(formula);

                // ダミー演算で式に誤りがないかチェック
                func(variables);
            }
            catch
            {
                func = null;
            }

            return func;
        }

        private static Dictionary<string, double> GetVariableDictionary(int channelCount)
        {
            string[] channelVars = GetChannelSymbols(channelCount);
            Dictionary<string, double> vars = new Dictionary<string, double>();
            foreach (var channelVar in channelVars)
                vars.Add(channelVar, double.NaN);
            vars.Add("pi", Math.PI);
            vars.Add("e", Math.E);
            return vars;
        }

        private static string[] GetChannelSymbols(int channelCount)
        {
            // Channel symbols are numbered from 1, so list index 0 is CH1.
            return Enumerable.Range(1, channelCount)
                .Select(i => "CH" + i)
                .ToArray();
        }
    }
}
