using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Garrolor.Tools.NCCollector.Helpers;
using JallaZa.Helpers;
using JallaZa.I18N.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NCCollector.Tests
{
    public class SettingsTests
    {
        public SettingsTests()
        {
            NCApplication.Initialize<NCCSettings>(true);
        }

        [Fact]
        public void SavedSettingsComeBackAfterInitialize()
        {
            var settings = NCCSettings.Instance;
            settings.MonitoringDirectory = "/tmp/ncc-saved";
            settings.MonitoringFileTypes = "*.nc|*.txt";
            settings.IncludeSubdirectories = true;
            settings.DataRetentionDays = 7;
            settings.AutoDeleteReport = false;
            settings.ListeningPort = 9123;
            settings.CurrentTheme = ThemeEnum.Dark;
            settings.Save();

            NCApplication.Initialize<NCCSettings>(false);

            var loaded = NCCSettings.Instance;
            Assert.NotSame(settings, loaded);
            Assert.Equal("/tmp/ncc-saved", loaded.MonitoringDirectory);
            Assert.Equal("*.nc|*.txt", loaded.MonitoringFileTypes);
            Assert.True(loaded.IncludeSubdirectories);
            Assert.Equal(7, loaded.DataRetentionDays);
            Assert.False(loaded.AutoDeleteReport);
            Assert.Equal(9123, loaded.ListeningPort);
            Assert.Equal(ThemeEnum.Dark, loaded.CurrentTheme);
            Assert.True(Directory.Exists(NCParams.JournalFolder) && Directory.Exists(NCParams.ReportFolder));
        }

        [Fact]
        public void ListeningIPFoldsLocalhostBlanksAndAnyToAny()
        {
            var settings = NCCSettings.Instance;
            foreach (var ip in new[] { "localhost", "LocalHost", " ", null, "ANY", "aNy" })
            {
                settings.ListeningIP = "10.0.0.1";
                settings.ListeningIP = ip;
                Assert.Equal("Any", settings.ListeningIP);
            }
            settings.ListeningIP = "FE80::1";
            Assert.Equal("fe80::1", settings.ListeningIP);
        }

        [Fact]
        public void SwitchingToChineseGivesChineseStringsAndTellsTheBindings()
        {
            var told = new List<string>();
            void OnChanged(object s, System.ComponentModel.PropertyChangedEventArgs e) => told.Add(e.PropertyName);
            AppResources.Instance.PropertyChanged += OnChanged;
            try
            {
                NCCSettings.Instance.CurrentLanguageKey = "zh-Hans";
                NCCSettings.Instance.Save();

                Assert.Equal("确定", Resources.Common_OK);
                Assert.Equal("删除 {0} 天前的数据(0 表示不删除)", Resources.strAutoDeleteData);
                Assert.Equal(new[] { "" }, told);
            }
            finally
            {
                AppResources.Instance.PropertyChanged -= OnChanged;
                NCCSettings.Instance.CurrentLanguageKey = "en";
                NCCSettings.Instance.Save();
            }
            Assert.Equal("OK", Resources.Common_OK);
        }

        /// <summary>
        /// The settings dialog splits both sentences on "{0}" and needs text on each side.
        /// </summary>
        [Fact]
        public void AutoDeleteSentencesHoldThePlaceholderInEveryLanguage()
        {
            foreach (var culture in new[] { "en", "zh-Hans" })
            {
                foreach (var name in new[] { "strAutoDeleteData", "strAutoDeleteReport" })
                {
                    var text = Resources.ResourceManager.GetString(name, CultureInfo.CreateSpecificCulture(culture));
                    Assert.Equal(2, text.Split(new[] { "{0}" }, StringSplitOptions.RemoveEmptyEntries).Length);
                }
            }
        }

        [Fact]
        public void DebugLinesAreLoggedOnlyWhileOutputDebugIsOn()
        {
            var marker = Guid.NewGuid().ToString("N");
            NCCSettings.Instance.OutputDebug = false;
            ExceptionHandler.LogFile(marker + "-off", false);
            NCCSettings.Instance.OutputDebug = true;
            ExceptionHandler.LogFile(marker + "-on", false);

            var log = string.Concat(Directory.GetFiles(NCParams.AppFolder, "*.log").Select(File.ReadAllText));
            Assert.DoesNotContain(marker + "-off", log);
            Assert.Contains(marker + "-on", log);
        }
    }
}
