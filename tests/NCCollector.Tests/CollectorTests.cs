using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garrolor.MTM.V1;
using Garrolor.Tools.NCCollector;
using Garrolor.Tools.NCCollector.GRPC;
using Garrolor.Tools.NCCollector.Helpers;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using JallaZa.Helpers;
using JallaZa.I18N.Properties;
using Xunit;

namespace NCCollector.Tests
{
    /// <summary>
    /// Drives the collector as MainWindow does: settings loaded as App loads them, a view model
    /// loaded and disposed, and a real client on 127.0.0.1 at a free port.
    /// </summary>
    public class CollectorTests : IDisposable
    {
        private readonly string _monitoringFolder = Path.Combine(Path.GetTempPath(), "ncc-" + Guid.NewGuid().ToString("N"));
        private MainWindowViewModel _viewModel;
        private Channel _channel;

        public CollectorTests()
        {
            NCApplication.Initialize<NCCSettings>(true);
            Directory.CreateDirectory(_monitoringFolder);
            foreach (var file in Directory.GetFiles(NCParams.JournalFolder).Concat(Directory.GetFiles(NCParams.ReportFolder, "*", SearchOption.AllDirectories)))
                File.Delete(file);

            var settings = NCCSettings.Instance;
            settings.MonitoringDirectory = _monitoringFolder;
            settings.MonitoringFileTypes = "*.txt";
            settings.IncludeSubdirectories = false;
            settings.AutoDeleteData = false;
            settings.AutoDeleteReport = false;
            settings.AutoStartService = true;
            settings.ListeningIP = "127.0.0.1";
            settings.ListeningPort = FreePort();
        }

        public void Dispose()
        {
            _channel?.ShutdownAsync().Wait();
            _viewModel?.Dispose();
            Directory.Delete(_monitoringFolder, true);
        }

        private async Task<MTMService.MTMServiceClient> LoadAsync()
        {
            _viewModel = new MainWindowViewModel();
            await _viewModel.LoadAsync();
            _channel = new Channel("127.0.0.1", NCCSettings.Instance.ListeningPort, ChannelCredentials.Insecure);
            return new MTMService.MTMServiceClient(_channel);
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        private static async Task<UploadFileResponse> Upload(MTMService.MTMServiceClient client, UploadFileTypes type, string name, bool eof, params string[] chunks)
        {
            using (var call = client.UploadFile())
            {
                for (int i = 0; i < chunks.Length; i++)
                {
                    await call.RequestStream.WriteAsync(new UploadFileRequest
                    {
                        FileType = type, FileName = name, FileEOF = eof && i == chunks.Length - 1, FileData = ByteString.CopyFromUtf8(chunks[i])
                    });
                }
                await call.RequestStream.CompleteAsync();
                return await call.ResponseAsync;
            }
        }

        private string WriteAged(string path, int days)
        {
            File.WriteAllText(path, "x");
            File.SetCreationTime(path, DateTime.Now.AddDays(-days));
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-days));
            return path;
        }

        [Fact]
        public async Task FinishedJournalsAreCollectedAndUnfinishedOnesStay()
        {
            NCCSettings.Instance.AutoStartService = false;
            await LoadAsync();

            var unfinished = Path.Combine(_monitoringFolder, "unfinished.txt");
            File.WriteAllText(unfinished, "G1 X0\n");
            var finished = Path.Combine(_monitoringFolder, "finished.txt");
            File.WriteAllText(finished, "G1 X0\n9 42\n");

            Assert.True(WaitFor(() => !File.Exists(finished)));
            var journal = Assert.Single(Directory.GetFiles(NCParams.JournalFolder, "*.cna"));
            Assert.Equal("G1 X0\n9 42\n", File.ReadAllText(journal));
            Assert.True(File.Exists(unfinished));
            Assert.Equal(NCCParams.AppNameWithVersion, _viewModel.AppTitle);
        }

        /// <summary>
        /// A temporary file can be gone before its change event is handled. Mono's watcher swallows
        /// what a handler throws, where .NET ends the process, so the handler is called as the
        /// watcher calls it.
        /// </summary>
        [Fact]
        public void AChangeEventForAFileThatIsGoneIsPassedOver()
        {
            var onFileChanged = typeof(MainWindowViewModel).GetMethod("OnFileChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            onFileChanged.Invoke(new MainWindowViewModel(), new object[] { null, new FileSystemEventArgs(WatcherChangeTypes.Changed, _monitoringFolder, "gone.txt") });
        }

        [Fact]
        public async Task GetJournalsStreamsEachJournalThenMarksItHandled()
        {
            var client = await LoadAsync();
            var journal = Path.Combine(NCParams.JournalFolder, "20260101000000000.cna");
            File.WriteAllText(journal, "G1 X0\n9 1\n");

            using (var call = client.GetJournals())
            {
                Assert.True(await call.ResponseStream.MoveNext());
                var response = call.ResponseStream.Current;
                Assert.Equal("20260101000000000.cna", response.FileName);
                Assert.True(response.FileEOF);
                Assert.Equal("G1 X0\n9 1\n", response.FileData.ToStringUtf8());
                Assert.True(WaitFor(() => File.Exists(journal + ".handled") && !File.Exists(journal)));
            }

            // A client that leaves part way through a journal leaves every journal unlocked.
            for (int i = 1; i <= 3; i++) File.WriteAllBytes(Path.Combine(NCParams.JournalFolder, $"2026010100000000{i}.cna"), new byte[4 << 20]);
            using (var call = client.GetJournals())
            {
                await call.ResponseHeadersAsync;
            }
            Assert.True(WaitFor(() => Directory.GetFiles(NCParams.JournalFolder).All(NCApplication.IsFileReady)));
        }

        [Fact]
        public async Task UploadedReportIsWrittenAndShown()
        {
            var client = await LoadAsync();

            var response = await Upload(client, UploadFileTypes.Cnaprocess, "report.txt", true, "first-", "second");

            Assert.True(response.IsSuccess);
            var report = Path.Combine(NCParams.ReportFolder, "report.txt");
            Assert.Equal("first-second", File.ReadAllText(report));
            Assert.True(WaitFor(() => _viewModel.ReportUrl == report));
        }

        [Fact]
        public async Task UploadRefusesOtherTypesOutsideNamesAndAMissingEOF()
        {
            var client = await LoadAsync();

            Assert.False((await Upload(client, UploadFileTypes.Unspecified, "other.txt", true, "x")).IsSuccess);
            Assert.False((await Upload(client, UploadFileTypes.Cnaprocess, "../outside.txt", true, "x")).IsSuccess);
            Assert.False(File.Exists(Path.Combine(NCParams.AppFolder, "outside.txt")));
            var incomplete = await Upload(client, UploadFileTypes.Cnaprocess, "incomplete.txt", false, "x");
            Assert.False(incomplete.IsSuccess);
            Assert.Equal("No FileEOF request received.", incomplete.ErrInfo);

            Thread.Sleep(500);
            Assert.Null(_viewModel.ReportUrl);
        }

        [Fact]
        public async Task CalibrationQueryAnswersTheFileAndFailsWithoutIt()
        {
            var client = await LoadAsync();
            var calibration = Path.Combine(NCParams.AppFolder, "RotaryTableCal.xml");
            File.WriteAllText(calibration, "<Calibration/>");

            var result = await client.GetCalibrationResultAsync(new Empty());
            Assert.True(result.IsSuccess);
            Assert.Equal("<Calibration/>", result.FileContent);
            Assert.Equal(new[] { "B", "C" }, result.CalibratedRotaryAxes.Select(p => p.AxisName));
            Assert.Equal(KinematicsTypes.Jeromt, result.CalibratedRotaryAxes[1].KinematicsType);

            File.Delete(calibration);
            result = await client.GetCalibrationResultAsync(new Empty());
            Assert.False(result.IsSuccess);
            Assert.NotEmpty(result.ErrInfo);
            Assert.Empty(result.CalibratedRotaryAxes);
        }

        [Fact]
        public async Task LoadStartsTheServiceWhenAskedAndDisposeStopsIt()
        {
            await LoadAsync();
            int port = NCCSettings.Instance.ListeningPort;

            Assert.Equal(NCCParams.AppNameWithVersion + " - " + Resources.strServiceRunning, _viewModel.AppTitle);
            Assert.False(_viewModel.StartServiceCmd.CanExecute(null));
            Assert.True(_viewModel.StopServiceCmd.CanExecute(null));
            using (var client = new TcpClient()) client.Connect(IPAddress.Loopback, port);

            _viewModel.Dispose();
            _viewModel = null;
            using (var client = new TcpClient()) Assert.Throws<SocketException>(() => client.Connect(IPAddress.Loopback, port));
        }

        [Fact]
        public async Task StartTellsAPortHeldByAnotherListenerApartAndCanBeTriedAgain()
        {
            var listener = new TcpListener(IPAddress.Loopback, NCCSettings.Instance.ListeningPort);
            listener.Start();
            var host = new NCCServiceHost("127.0.0.1", NCCSettings.Instance.ListeningPort);
            try
            {
                Assert.False(host.Start(out bool portOccupied, out string errMsg));
                Assert.True(portOccupied);
                Assert.NotEmpty(errMsg);

                await LoadAsync();
                Assert.True(_viewModel.StartServiceCmd.CanExecute(null));
                Assert.False(_viewModel.StopServiceCmd.CanExecute(null));
            }
            finally
            {
                host.Dispose();
                listener.Stop();
            }

            // Once the port is free, the next start goes through.
            await (Task)typeof(MainWindowViewModel).GetMethod("StartServiceAsync", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_viewModel, null);
            Assert.True(_viewModel.StopServiceCmd.CanExecute(null));
        }

        [Fact]
        public async Task OldDataIsDeletedByALaterPassOnlyWhileSwitchedOn()
        {
            NCCSettings.Instance.AutoStartService = false;
            NCCSettings.Instance.AutoDeleteData = true;
            NCCSettings.Instance.AutoDeleteReport = true;
            NCCSettings.Instance.DataRetentionDays = 15;
            NCCSettings.Instance.ReportRetentionDays = 15;
            var recentJournal = WriteAged(Path.Combine(NCParams.JournalFolder, "recent.cna.handled"), 10);
            var recentReport = WriteAged(Path.Combine(NCParams.ReportFolder, "recent.txt"), 10);
            await LoadAsync();

            // Old data appears after a load that deleted nothing; each finished journal wakes the
            // move loop, and the daily pass runs before the journal is moved.
            var oldJournal = WriteAged(Path.Combine(NCParams.JournalFolder, "old.cna.handled"), 20);
            var oldReport = WriteAged(Path.Combine(NCParams.ReportFolder, "old.txt"), 20);
            NCCSettings.Instance.AutoDeleteData = false;
            NCCSettings.Instance.AutoDeleteReport = false;
            File.WriteAllText(Path.Combine(_monitoringFolder, "first.txt"), "9 1\n9 1\n");
            Assert.True(WaitFor(() => Directory.GetFiles(NCParams.JournalFolder, "*.cna").Length == 1));
            Assert.True(File.Exists(oldJournal) && File.Exists(oldReport));

            NCCSettings.Instance.AutoDeleteData = true;
            NCCSettings.Instance.AutoDeleteReport = true;
            File.WriteAllText(Path.Combine(_monitoringFolder, "second.txt"), "9 2\n9 2\n");
            Assert.True(WaitFor(() => Directory.GetFiles(NCParams.JournalFolder, "*.cna").Length == 2));
            Assert.False(File.Exists(oldJournal) || File.Exists(oldReport));
            Assert.True(File.Exists(recentJournal) && File.Exists(recentReport));
        }
    }
}
