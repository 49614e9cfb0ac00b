/*
 * Holds a trigger source as a display name plus an integer ID; ToString returns the name so a list
 * shows it, and both properties raise PropertyChanged only when they change.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    /// <summary>
    /// スコープのトリガーソースの ViewModel です。
    /// </summary>
    public class ScopeTriggerSourceViewModel : ViewModelBase
    {
        /// <summary>
        /// ViewModel の新しいインスタンスを初期化します。
        /// </summary>
        public ScopeTriggerSourceViewModel(string name, int id)
        {
            // Setting through the properties during construction raises PropertyChanged, though no
            // handler can be attached yet.
            this.Name = name;
            // The ID is not checked for range or uniqueness, so two sources may share one.
            this.ID = id;
        }

        #region プロパティ

        /// <summary>
        /// トリガーの名前を取得または設定します。
        /// </summary>
        public string Name
        {
            get { return this.name; }
            set { this.Set(ref this.name, value); }
        }
        private string name;

        /// <summary>
        /// Hardware trigger id を取得または設定します。
        /// </summary>
        public int ID
        {
            get { return this.id; }
            set { this.Set(ref this.id, value); }
        }
        private int id;

        #endregion

        #region メソッド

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
