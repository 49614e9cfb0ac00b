/*
 * Pairs a display name with a channel view model so a list of channels can be shown and picked;
 * ToString returns the name, which a list control shows when it has no template.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    public class ScopeChannelSelectorViewModel : ViewModelBase
    {
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        /// <param name="name"></param>
        /// <param name="channel"></param>
        public ScopeChannelSelectorViewModel(string name, ScopeChannelViewModel channel)
        {
            // Both properties go through MVVM Light's Set, which raises PropertyChanged only when
            // the value actually changes, and nothing here rejects a null channel.
            this.Name = name;
            this.Channel = channel;
        }

        #region Properties

        /// <summary>
        /// 名前を取得または設定します。
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set { this.Set(ref this.name, value); }
        }
        private string name;

        /// <summary>
        /// チャンネルを取得または設定します。
        /// </summary>
        public ScopeChannelViewModel Channel
        {
            get { return this.channel; }
            set { this.Set(ref this.channel, value); }
        }
        private ScopeChannelViewModel channel;

        #endregion

        #region Methods

        /// <summary>
        /// この型のインスタンスの文字列表現を返します。
        /// </summary>
        /// <returns>文字列表現</returns>
        public override string ToString()
        {
            return this.Name;
        }

        #endregion
    }
}
