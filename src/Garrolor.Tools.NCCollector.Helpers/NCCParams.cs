using Garrolor.Tools.NCCollector.Helpers.Properties;
using JallaZa.Helpers;

namespace Garrolor.Tools.NCCollector.Helpers {
    /// <summary>
    /// 应程序配置常量
    /// </summary>
    public static class NCCParams {
        /// <summary>
        /// 获取表示显示已有实例
        /// </summary>
        public static readonly int WM_NCC_SHOWINSTANCE = PInvoker.RegisterWindowMessage("WM_NCC_SHOWINSTANCE");

        /// <summary>
        /// 应用程序标题+版本
        /// </summary>
        public static string AppNameWithVersion { get { return NCParams.AppName + " " + PublishVersion; } }

        /// <summary>
        /// 是否支持发布新版本
        /// </summary>
        public static bool HasPublished { get; } = false;

        /// <summary>
        /// 程序发布版本
        /// </summary>
        public static string PublishVersion { get; } = "1.0";        
    }
}
