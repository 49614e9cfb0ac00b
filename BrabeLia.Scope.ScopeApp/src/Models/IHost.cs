namespace BrabeLia.Scope.ScopeApp.Models
{
    using BrabeLia.Scope.ScopeApp.Models.Host;
    using BrabeLia.Scope.ScopeApp.Models.Scope;
    using BrabeLia.Scope.ScopeApp.Models.Watch;

    /// <summary>
    /// ホスト的な扱いのデータを管理するプロパティを
    /// 定義するインターフェイス
    /// 実体クラスの定義は<see cref="Host.HostModel"/>を参照のこと
    /// </summary>
    public interface IHost
    {
        /// <summary>
        /// プロジェクト固有の設定を格納したインスタンス
        /// </summary>
        ProjectSettings ProjectSettings { get; }

        /// <summary>
        /// 全プロジェクトで共有する設定を格納したインスタンス
        /// </summary>
        CommonSettings CommonSettings { get; }

        /// <summary>
        /// オシロスコープに関するデータ処理を
        /// 行うインスタンス
        /// </summary>
        Scope.ScopeModel ScopeModel { get; }

        /// <summary>
        /// 変数ウォッチに関するデータ処理を
        /// 行うインスタンス
        /// </summary>
        Watch.WatchModel WatchModel { get; }
    }
}
