/*
 * Holds one computed series per math channel of the owning model. Each channel's formula text
 * comes from its VariableInfo.Name and is evaluated by ScopeMathCalculator over the model's wave
 * data for RecordLength samples. The constructor computes every channel, and the indexed overload
 * recomputes one.
 */
using BrabeLia.Scope.ScopeApp.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.MathChannel
{
    /// <summary>
    /// 計算機能を提供します。
    /// </summary>
    public class ScopeMath
    {
        /// <summary>
        /// この演算クラスが属するモデルを取得します。
        /// </summary>
        private ScopeModel model;

        public List<List<double>> MathData { get; private set; }

        /// <summary>
        /// デフォルトの設定を使用して<see cref="ScopeMath"/>クラスの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="model">ScopeMathが属する<see cref="ScopeModel"/>インスタンス。</param>
        public ScopeMath(ScopeModel model)
        {
            this.model = model;
            UpdateMathData();
        }

        /// <summary>
        /// 全ての演算チャンネルについて、演算を実行します。
        /// </summary>
        public void UpdateMathData()
        {
            // Replaces the whole list, with its order matching Settings.Math.Channels. A formula
            // that fails to build yields an empty series.
            MathData = ScopeMathCalculator.Calc(model.Settings.Math.Channels.Select(c => c.VariableInfo.Name), model.WaveData, model.BufferedSettings.Time.RecordLength);
        }

        /// <summary>
        /// 特定の演算チャンネルについて、演算を実行します。
        /// </summary>
        /// <param name="index">演算を行うチャンネルのインデックス。</param>
        public void UpdateMathData(int index)
        {
            // This overload needs MathData to already hold an entry at index, for example from a
            // previous full update.
            MathData[index] = ScopeMathCalculator.Calc(model.Settings.Math.Channels[index].VariableInfo.Name, model.WaveData, model.BufferedSettings.Time.RecordLength);
        }
    }
}
