/*
 * Exposes one ScopeExtendedVariableInfo for binding: each property reads from the wrapped info and
 * writes straight back into it, keeping no copy of its own. Unlike the channel view model, every
 * setter raises PropertyChanged even when the new value equals the old one.
 */
using BrabeLia.Scope.Common;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    public class ScopeExtendedVariableInfoViewModel : ViewModelBase
    {
        /// <summary>
        /// インスタンスを初期化します。
        /// </summary>
        public ScopeExtendedVariableInfoViewModel(ScopeExtendedVariableInfo info)
        {
            // The info must not be null, since every getter and setter dereferences it.
            this.info = info;
        }

        #region プロパティ

        /// <summary>
        /// シンボル名を取得します。
        /// </summary>
        public string Name
        {
            get { return this.info.Name; }
            set { this.info.Name = value; this.RaisePropertyChanged("Name"); }
        }

        /// <summary>
        /// アドレスを取得します。
        /// </summary>
        public int Address
        {
            get { return this.info.Address; }
            set { this.info.Address = value; this.RaisePropertyChanged("Address"); }
        }

        /// <summary>
        /// データ型を取得します。
        /// </summary>
        public ScopeDataType Type
        {
            get { return this.info.Type; }
            set { this.info.Type = value; this.RaisePropertyChanged("Type"); }
        }

        /// <summary>
        /// 変換したデータ型を取得または設定します。
        /// </summary>
        public ScopeDataType? ModifiedType
        {
            get { return this.info.ModifiedType; }
            // A null ModifiedType is passed through as is; this view model adds no rule tying it
            // to Type.
            set { this.info.ModifiedType = value; this.RaisePropertyChanged("ModifiedType"); }
        }

        /// <summary>
        /// スケールを取得します。
        /// </summary>
        public double Scale
        {
            get { return this.info.Scale; }
            set { this.info.Scale = value; this.RaisePropertyChanged("Scale"); }
        }

        /// <summary>
        /// 読込み可否を取得します。
        /// </summary>
        public bool Readable
        {
            // Readable and Writable are independent flags; both may be false at once.
            get { return this.info.Readable; }
            set { this.info.Readable = value; this.RaisePropertyChanged("Readable"); }
        }

        /// <summary>
        /// 書き込み可否を取得します。
        /// </summary>
        public bool Writable
        {
            get { return this.info.Writable; }
            set { this.info.Writable = value; this.RaisePropertyChanged("Writable"); }
        }

        /// <summary>
        /// 最小値を取得します。
        /// </summary>
        public double MinValue
        {
            // MinValue and MaxValue are stored independently; nothing here checks that the minimum
            // stays below the maximum.
            get { return this.info.MinValue; }
            set { this.info.MinValue = value; this.RaisePropertyChanged("MinValue"); }
        }

        /// <summary>
        /// 最大値を取得します。
        /// </summary>
        public double MaxValue
        {
            get { return this.info.MaxValue; }
            set { this.info.MaxValue = value; this.RaisePropertyChanged("MaxValue"); }
        }

        /// <summary>
        /// シンボル名の別名を取得します。
        /// </summary>
        public string Alias
        {
            // Alias is only stored alongside Name; Name does not fall back to it.
            get { return this.info.Alias; }
            set { this.info.Alias = value; this.RaisePropertyChanged("Alias"); }
        }

        /// <summary>
        /// 変数情報の説明を取得します。
        /// </summary>
        public string Description
        {
            get { return this.info.Description; }
            set { this.info.Description = value; this.RaisePropertyChanged("Description"); }
        }

        #endregion

        #region フィールド

        /// <summary>
        /// The only state: the wrapped info, set once in the constructor and never replaced.
        /// </summary>
        private ScopeExtendedVariableInfo info;

        #endregion
    }
}
