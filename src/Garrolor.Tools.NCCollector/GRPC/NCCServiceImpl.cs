/*
 * Provides the gRPC endpoints of the collector. GetJournals keeps a streaming call open, rescans
 * the journal folder every second, sends each ready .cna file in chunks and then renames it with a
 * .handled suffix. UploadFile writes one streamed process report under the report folder and, once
 * it is complete and closed, raises PCDReportReceived with its path. GetCalibrationResult returns
 * the text of an XML file from the application folder together with two fixed axis entries. The
 * only state shared across calls is the server-wide cancellation token given to the constructor.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Garrolor.MTM.V1;
using Garrolor.Tools.NCCollector.Helpers;
using JallaZa.Helpers;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Garrolor.Tools.NCCollector.GRPC
{
    public class NCCServiceImpl : MTMService.MTMServiceBase
    {
        #region 成員變數宣告

        /// <summary>
        /// Server-wide token, checked before each scan and each file so shutdown ends GetJournals
        /// calls that are idle or streaming.
        /// </summary>
        private readonly CancellationToken m_cancellationToken;
        /// <summary>
        /// Pause in milliseconds between journal folder scans.
        /// </summary>
        private const int DELAY_MSEC = 1000;

        #endregion 成員變數宣告

        #region 建構式

        public NCCServiceImpl(CancellationToken cancellationToken)
        {
            m_cancellationToken = cancellationToken;
        }

        #endregion 建構式

        #region 公開事件

        /// <summary>
        /// CNA 檔製程報表檔接收成功時觸發的事件
        /// </summary>
        public event Action<string> PCDReportReceived;

        #endregion 公開事件

        #region Get 日誌

        public override async Task GetJournals(IAsyncStreamReader<GetJournalsRequest> requestStream, IServerStreamWriter<GetJournalsResponse> responseStream, ServerCallContext context)
        {
            // The client's messages are drained in the background and ignored, and any error there
            // is swallowed, so the call's progress depends only on the response stream.
            _ = Task.Run(async () => { try { while (await requestStream.MoveNext()) { } } catch { } });
            FileStream fs = null;
            try
            {
                var response = new GetJournalsResponse();
                var settings = NCCSettings.Instance;
                // A file goes out in chunks of at most 1 MiB; for example a 2.5 MiB file is sent
                // as three messages, and only the third has FileEOF set.
                var readBuffer = new byte[1048576];
                // Counts files started in this call from 0; it also advances for a file that then
                // fails.
                long index = 0;
                while (!context.CancellationToken.IsCancellationRequested)
                {
                    // Server shutdown also ends a call that is waiting for files.
                    if (m_cancellationToken.IsCancellationRequested) throw new Exception("Server is closed");
                    var journalFiles = NCApplication.SearchFiles(NCParams.JournalFolder, "*.cna", settings.IncludeSubdirectories ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
                    if (journalFiles.Any())
                    {
                        foreach (var journalFile in journalFiles)
                        {
                            if (m_cancellationToken.IsCancellationRequested) throw new Exception("Server is closed");
                            // A file that is not ready is skipped here and seen again on a later
                            // scan.
                            if (!NCApplication.IsFileReady(journalFile)) continue;
                            try
                            {
                                // One response object is reused for every chunk and file, so each
                                // field is set again before each write.
                                response.FileId = index++;
                                response.FileName = Path.GetFileName(journalFile);
                                response.FileEOF = false;
                                fs = File.OpenRead(journalFile);
                                long totalBytes = 0;
                                long fileSize = fs.Length;
                                while (!response.FileEOF)
                                {
                                    var bytesRead = await fs.ReadAsync(readBuffer, 0, readBuffer.Length, context.CancellationToken);
                                    totalBytes += bytesRead;
                                    // End of file is judged against the length taken at open; an
                                    // empty file reads 0 bytes, 0 >= 0, so it is sent as a single
                                    // empty message with FileEOF set.
                                    response.FileEOF = totalBytes >= fileSize;
                                    response.FileData = ByteString.CopyFrom(readBuffer, 0, bytesRead);
                                    // The file is closed before the last chunk is written; the
                                    // close below runs again after the loop.
                                    if (response.FileEOF) NCApplication.CloseFile(ref fs, false);
                                    await responseStream.WriteAsync(response);
                                }
                                NCApplication.CloseFile(ref fs, false);
                                var destFile = $"{journalFile}.handled";
                                if (File.Exists(destFile)) File.Delete(destFile);
                                // The sent file is renamed away from its .cna name, replacing any
                                // earlier .handled copy.
                                File.Move(journalFile, destFile);
                                destFile = null; // 釋放記憶體
                            }
                            catch { NCApplication.CloseFile(ref fs, false); }
                        }
                    }
                    // Cancelling the call during this wait throws, which takes the catch below
                    // instead of the loop test.
                    await Task.Delay(DELAY_MSEC, context.CancellationToken);
                    journalFiles = null; // 釋放記憶體
                }
                response = null; // 釋放記憶體
                settings = null; // 釋放記憶體
                readBuffer = null; // 釋放記憶體
            }
            catch (Exception ex)
            {
                NCApplication.CloseFile(ref fs);
                ExceptionHandler.LogFile($"Peer={context.Peer}, Method={context.Method}, Exception={ex.Message}");
                // Every failure, including server shutdown, reaches the client as a Cancelled
                // status carrying the message.
                throw new RpcException(Status.DefaultCancelled, ex.Message);
            }
        }

        #endregion Get 日誌

        #region Upload 檔案

        /// <summary>
        /// The first message picks the destination; later file names are ignored. Every message
        /// must be of the process-report type, and success needs at least one message with the last
        /// one marking FileEOF.
        /// </summary>
        public override async Task<UploadFileResponse> UploadFile(IAsyncStreamReader<UploadFileRequest> requestStream, ServerCallContext context)
        {
            var response = new UploadFileResponse();
            FileStream fs = null;
            try
            {
                long index = 0;
                var fileEOF = false;
                var destFile = "";
                while (await requestStream.MoveNext())
                {
                    var request = requestStream.Current;
                    if (request.FileType != UploadFileTypes.Cnaprocess) throw new NotSupportedException("Not supported file type.");
                    index++;
                    // Only the last message's FileEOF counts.
                    fileEOF = request.FileEOF;
                    if (fs is null)
                    {
                        try
                        {
                            // A leading backslash is trimmed because Path.Combine would treat such
                            // a name as rooted and drop the report folder.
                            destFile = Path.Combine(NCParams.ReportFolder, request.FileName.TrimStart('\\'));
                            // A name such as "..\x" that resolves outside the report folder leaves
                            // fs null, so the next check throws.
                            if (IsInsideFolder(NCParams.ReportFolder, destFile))
                            {
                                NCApplication.ForceCreateDirectory(destFile, true); //建立檔案的路徑
                                fs = new FileStream(destFile, FileMode.Create, FileAccess.ReadWrite);
                            }
                        }
                        catch { }
                        if (fs is null) throw new FieldAccessException("Cannot create file.");
                    }
                    await fs.WriteAsync(request.FileData.ToByteArray(), 0, request.FileData.Length);
                }
                if (index < 1) throw new InvalidOperationException("No request received.");
                if (!fileEOF) throw new InvalidOperationException("No FileEOF request received.");
                response.IsSuccess = true;
                response.ErrInfo = string.Empty;
                // The event is raised asynchronously only after a complete upload, so handlers run
                // off the RPC thread; the file is flushed and closed first, so they read it whole.
                NCApplication.CloseFile(ref fs);
                PCDReportReceived?.BeginInvoke(destFile, null, null);
                destFile = null; // 釋放記憶體
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.ErrInfo = ex.Message;
                ExceptionHandler.LogFile($"Peer={context.Peer}, Method={context.Method}, Exception={ex.Message}");
            }
            finally
            {
                // Closes the file on the error path as well.
                NCApplication.CloseFile(ref fs);
            }
            return await Task.FromResult(response);
        }

        /// <summary>
        /// Base path is normalised to end with exactly one separator, so with base "C:\Reports" a
        /// path under "C:\ReportsOld" fails the prefix test. An empty base means the current
        /// directory; the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        #endregion Upload 檔案

        #region 取得校正結果

        public override async Task<GetCalibrationResultResponse> GetCalibrationResult(Empty request, ServerCallContext context)
        {
            var response = new GetCalibrationResultResponse();
            try
            {
                // A missing or unreadable file makes the call return IsSuccess false with the
                // exception message.
                response.FileContent = File.ReadAllText(Path.Combine(NCParams.AppFolder, "RotaryTableCal.xml"));
                // The axis entries are fixed values added in code, not read from the XML file.
                response.CalibratedRotaryAxes.Add(new CalibratedAxis { AxisName = "B", KinematicsType = KinematicsTypes.Ms, X = 1.001, Y = 1.001, Z = 1.001, I = .001, J = .999, K = .001 });
                response.CalibratedRotaryAxes.Add(new CalibratedAxis { AxisName = "C", KinematicsType = KinematicsTypes.Jeromt, X = 1.001, Y = 2.002, Z = 3.003, I = .001, J = .001, K = .999 });
                response.IsSuccess = true;
                response.ErrInfo = string.Empty;
            }
            catch (Exception ex)
            {
                response.IsSuccess = false;
                response.ErrInfo = ex.Message;
                ExceptionHandler.LogFile($"Peer={context.Peer}, Method={context.Method}, Exception={ex.Message}");
            }
            // The work is synchronous; Task.FromResult only wraps the finished response.
            return await Task.FromResult(response);
        }

        #endregion  取得校正結果
    }
}
