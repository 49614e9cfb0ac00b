/*
 * Per-user display preferences for the Scope module: chart foreground and background colours and
 * one colour per channel. Current fetches the instance from the shared UserAppSettings and
 * registers a new default one when none exists. Each Color property is ignored by XmlSerializer
 * and stored through a string attribute instead: Color.ToString writes the #AARRGGBB form, and
 * ColorConverter parses it back on every read.
 */
using BrabeLia.Scope.Common;
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Xml.Serialization;

namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models
{
    /// <summary>
    /// ScopeModuleに関するユーザーアプリケーション設定を提供します。
    /// </summary>
    [Serializable]
    public class ScopeUserAppSettings
    {
        /// <summary>
        /// 現在のユーザーアプリ設定を取得します。
        /// </summary>
        public static ScopeUserAppSettings Current
        {
            get
            {
                // Lookup goes through UserAppSettings.GetSettings by type.
                var currentSettings = BrabeLia.Scope.ScopeApp.Common.Models.UserAppSettings.Current.GetSettings<ScopeUserAppSettings>();
                if (currentSettings == null)
                {
                    currentSettings = new ScopeUserAppSettings();
                    // A default instance is created and handed to SetSettings when the lookup
                    // returns null.
                    BrabeLia.Scope.ScopeApp.Common.Models.UserAppSettings.Current.SetSettings(currentSettings);
                }
                return currentSettings;
            }
        }

        [XmlArrayItem("Channel")]
        public List<ScopeChannelUserAppSettings> Channels { get; set; }

        /// <summary>
        /// 初期化を行います。
        /// </summary>
        public ScopeUserAppSettings()
        {
            // The channel list starts empty.
            Channels = new List<ScopeChannelUserAppSettings>();
        }
    }

    /// <summary>
    /// ScopeModuleに関する表示ユーザーアプリケーション設定を提供します。
    /// </summary>
    [Serializable]
    public class ScopeChartUserAppSettings
    {
        /// <summary>
        /// 前景色を取得・設定します。
        /// </summary>
        [XmlIgnore]
        public Color Foreground { get { return (Color)ColorConverter.ConvertFromString(ForegroundString); } set { ForegroundString = value.ToString(); } }

        /// <summary>
        /// 前景色を取得・設定します。
        /// </summary>
        [XmlAttribute("Foreground")]
        public String ForegroundString { get; set; }

        /// <summary>
        /// 背景色を取得・設定します。
        /// </summary>
        [XmlIgnore]
        public Color Background { get { return (Color)ColorConverter.ConvertFromString(BackgroundString); } set { BackgroundString = value.ToString(); } }

        /// <summary>
        /// 背景色を取得・設定します。
        /// </summary>
        [XmlAttribute("Background")]
        public String BackgroundString { get; set; }

        /// <summary>
        /// 初期化を行います。
        /// </summary>
        public ScopeChartUserAppSettings()
        {
            // These setters fill the string properties. XmlSerializer then overwrites them with
            // any attributes present in the file.
            Foreground = Colors.Black;
            Background = Colors.White;
        }
    }

    /// <summary>
    /// ScopeModuleに関するチャンネル用表示ユーザーアプリケーション設定を提供します。
    /// </summary>
    [Serializable]
    public class ScopeChannelUserAppSettings
    {
        /// <summary>
        /// 色を取得・設定します。
        /// </summary>
        [XmlIgnore]
        public Color Color { get { return (Color)ColorConverter.ConvertFromString(ColorString); } set { ColorString = value.ToString(); } }

        /// <summary>
        /// 色を取得・設定します。
        /// </summary>
        [XmlAttribute("Color")]
        public String ColorString { get; set; }

        /// <summary>
        /// 初期化を行います。
        /// </summary>
        public ScopeChannelUserAppSettings()
        {
            // The default colour has A=0, R=0, G=0 and B=1, and is stored as #00000001.
            Color = new Color() { B = 1 };
        }
    }
}
