/*
 * Holds the application's stored settings for file monitoring, cleanup of old data and reports,
 * and the remote listening address, on top of the shared AppSettings base. Each setter changes its
 * field and raises PropertyChanged only when the value differs, so bound views are not refreshed
 * for no change. Instance reaches the shared settings object through NCApplication.Settings; the
 * as-cast gives null if that object is of another type. Clone returns a shallow MemberwiseClone
 * copy, so callers can keep the previous values before overwriting the live instance.
 */
using System;
using JallaZa.Helpers;

namespace Garrolor.Tools.NCCollector.Helpers {
    /// <summary>
    /// 应用程序配置
    /// </summary>
    public class NCCSettings: AppSettings {
        /// <summary>
        /// 设置对象实例
        /// </summary> 
        public static NCCSettings Instance { get { return NCApplication.Settings as NCCSettings; } }

        #region Clone
        /// <summary>
        /// 克隆出一个相同的对象
        /// </summary>
        /// <returns></returns>
        public NCCSettings Clone() { return MemberwiseClone() as NCCSettings; }
        #endregion

        private string _monitoringDirectory = NCParams.AppFolder;
        /// <summary>
        /// 文件监控目录
        /// </summary>
        public string MonitoringDirectory {
            get => _monitoringDirectory;
            set { if (_monitoringDirectory != value) { _monitoringDirectory = value; RaisePropertyChanged("MonitoringDirectory"); } }
        }

        /// <summary>
        /// A single wildcard pattern by default; the string is stored as given, with no splitting
        /// or checking in this class.
        /// </summary>
        private string _monitoringFileTypes = "*.txt";
        /// <summary>
        /// 文件监控类型
        /// </summary>
        public string MonitoringFileTypes {
            get => _monitoringFileTypes;
            set { if (_monitoringFileTypes != value) { _monitoringFileTypes = value; RaisePropertyChanged("MonitoringFileTypes"); } }
        }

        private bool _autoStartService = true;
        /// <summary>
        /// 自动启动服务
        /// </summary>
        public bool AutoStartService {
            get => _autoStartService;
            set { if (_autoStartService != value) { _autoStartService = value; RaisePropertyChanged("AutoStartService"); } }
        }

        private bool _includeSubdirectories = false;
        /// <summary>
        /// 同时监控子目录
        /// </summary>
        public bool IncludeSubdirectories {
            get => _includeSubdirectories;
            set { if (_includeSubdirectories != value) { _includeSubdirectories = value; RaisePropertyChanged("IncludeSubdirectories"); } }
        }

        private bool _autoDeleteData = true;
        /// <summary>
        /// 是否自动删除原始测量数据
        /// </summary>
        public bool AutoDeleteData {
            get => _autoDeleteData;
            set { if (_autoDeleteData != value) { _autoDeleteData = value; RaisePropertyChanged("AutoDeleteData"); } }
        }

        /// <summary>
        /// Any int is accepted here, with no range check, so zero or negative day counts are stored
        /// unchanged.
        /// </summary>
        private int _dataRetentionDays = 15;
        /// <summary>
        /// 删除数据的保留天数
        /// </summary>
        public int DataRetentionDays {
            get => _dataRetentionDays;
            set { if (_dataRetentionDays != value) { _dataRetentionDays = value; RaisePropertyChanged("DataRetentionDays"); } }
        }

        private bool _autoDeleteReport = true;
        /// <summary>
        /// 是否自动删除报表
        /// </summary>
        public bool AutoDeleteReport {
            get => _autoDeleteReport;
            set { if (_autoDeleteReport != value) { _autoDeleteReport = value; RaisePropertyChanged("AutoDeleteReport"); } }
        }

        private int _reportRetentionDays = 15;
        /// <summary>
        /// 删除报表的保留天数
        /// </summary>
        public int ReportRetentionDays {
            get => _reportRetentionDays;
            set { if (_reportRetentionDays != value) { _reportRetentionDays = value; RaisePropertyChanged("ReportRetentionDays"); } }
        }

        /// <summary>
        /// The default "Any" is the same value the setter produces for blank, "localhost" or "any"
        /// input.
        /// </summary>
        private string _listeningIP = "Any";
        /// <summary>
        /// 远程访问所监听的IP
        /// </summary>
        public string ListeningIP {
            get => _listeningIP;
            set {
                // The address is normalised first: null, blank, "localhost" and "any" in any
                // letter case all become "Any", and other values are kept lower-cased, e.g.
                // "LOCALHOST" gives "Any" and "MyHost" gives "myhost".
                var ip = value?.ToLower();
                if (string.IsNullOrWhiteSpace(ip) || ip == "localhost" || ip == "any")
                    ip = "Any";
                // The comparison uses the normalised value, so assigning "ANY" while "Any" is
                // stored raises no notification.
                if (_listeningIP != ip) { _listeningIP = ip; RaisePropertyChanged("ListeningIP"); }
            }
        }

        private int _listeningPort = 8214;

        /// <summary>
        /// 远程访问所监听的端口
        /// </summary>
        public int ListeningPort {
            get => _listeningPort;
            set {
                // The port is stored without a range check; any int value is accepted.
                if (_listeningPort != value) { _listeningPort = value; RaisePropertyChanged("ListeningPort"); }
            }
        }
    }
}
