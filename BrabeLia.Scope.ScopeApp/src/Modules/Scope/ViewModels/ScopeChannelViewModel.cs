/*
 * Wraps a ScopeChannel model so the view can bind to it. Most properties read and write the
 * model's fields directly and raise PropertyChanged only when the stored value changes, so the
 * model remains the one copy of the channel's state. Name reads through VariableInfo, so replacing
 * VariableInfo also notifies Name. ChannelType is the one value kept in this view model rather
 * than in the model.
 */
using BrabeLia.Scope.Common;
using BrabeLia.Scope.ScopeApp.Modules.Scope.Models;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using System.Windows.Media;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    public class ScopeChannelViewModel : ViewModelBase
    {
        //==========================================================
        #region Constructors

        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="channel"></param>
        public ScopeChannelViewModel(ScopeChannel channel)
        {
            // Every getter and setter works on this stored channel; a change made to it by other
            // code raises no notification from this class.
            this.channel = channel;
        }

        #endregion

        #region Properties

        // チャンネル
        private ScopeChannel channel;

        /// <summary>
        /// 変数情報を取得または設定します。
        /// </summary>
        public ScopeExtendedVariableInfo VariableInfo
        {
            get { return this.channel.VariableInfo; }
            set
            {
                if (this.channel.VariableInfo != value)
                {
                    this.channel.VariableInfo = value;
                    this.RaisePropertyChanged("VariableInfo");
                    // Name is derived from VariableInfo, so bindings to it must be refreshed
                    // whenever the variable is swapped.
                    this.RaisePropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// チャンネル名を取得します。
        /// </summary>
        public string Name
        {
            get { return this.channel.VariableInfo.Name; }
            set
            {
                // The new name is written into the channel's current VariableInfo rather than
                // replacing it, so only Name is raised here.
                if (this.channel.VariableInfo.Name != value)
                {
                    this.channel.VariableInfo.Name = value;
                    this.RaisePropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Y 軸の１目盛当たりの大きさを取得または設定します。
        /// </summary>
        public double ValuePerDivision
        {
            get { return this.channel.ValuePerDivision; }
            set
            {
                // Clamps into [1e-12, 1e12] before comparing: 0 or -3 becomes 1e-12 and 5e13
                // becomes 1e12, so the scale never reaches zero or turns negative.
                var newValue = System.Math.Min(System.Math.Max(value, 1e-12), 1e12);
                if (this.channel.ValuePerDivision != newValue)
                {
                    this.channel.ValuePerDivision = newValue;
                    this.RaisePropertyChanged("ValuePerDivision");
                }
            }
        }

        /// <summary>
        /// Y 座標上の位置を取得または設定します。
        /// </summary>
        public double Position
        {
            get { return this.channel.Position; }
            set
            {
                // Unlike ValuePerDivision, Position and Offset accept any value, negative
                // included, with no clamping.
                if (this.channel.Position != value)
                {
                    this.channel.Position = value;
                    this.RaisePropertyChanged("Position");
                }
            }
        }

        /// <summary>
        /// ゼロレベルのオフセットを取得または設定します。
        /// </summary>
        public double Offset
        {
            get { return this.channel.Offset; }
            set
            {
                if (this.channel.Offset != value)
                {
                    this.channel.Offset = value;
                    this.RaisePropertyChanged("Offset");
                }
            }
        }

        /// <summary>
        /// チャンネルの波形の表示を取得または設定します。
        /// </summary>
        public bool Visible
        {
            get { return this.channel.Visible; }
            set
            {
                if (this.channel.Visible != value)
                {
                    this.channel.Visible = value;
                    this.RaisePropertyChanged("Visible");
                }
            }
        }

        /// <summary>
        /// チャンネルの波形の色を取得または設定します。
        /// </summary>
        public Color Color
        {
            get { return this.channel.Color; }
            set
            {
                if (this.channel.Color != value)
                {
                    this.channel.Color = value;
                    this.RaisePropertyChanged("Color");
                }
            }
        }

        /// <summary>
        /// チャンネルのタイプを取得または設定します。
        /// </summary>
        public ScopeChannelType ChannelType
        {
            get { return this.channelType; }
            // Stored only in this view model, not in the channel, and set through MVVM Light's
            // Set, which raises only on change.
            set { this.Set(ref this.channelType, value); }
        }
        private ScopeChannelType channelType;

        #endregion

    }
}
