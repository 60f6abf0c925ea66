/*
 * Wraps a gRPC server that hosts the MTM service implementation on one address and port, with
 * insecure credentials. The constructor builds the server and a cancellation token that it hands
 * to the service. Start binds and starts the server, and Stop shuts it down and then cancels the
 * token. Dispose releases only the token source, so Stop must come before Dispose. Report paths
 * raised by the service are passed on unchanged through PCDReportReceived.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Grpc.Core;
using Garrolor.MTM.V1;
using JallaZa.Helpers;

namespace Garrolor.Tools.NCCollector.GRPC
{
    public class NCCServiceHost : IDisposable
    {
        private readonly NCCServiceImpl _serviceImpl = null;
        private readonly Server _grpcServer = null;
        private readonly CancellationTokenSource _cancellationTokenSource = null;
        private readonly Stopwatch _watch = new Stopwatch();

        private string _ip;
        private int _port;

        private const int DEAD_LINE = 5000;
        private const string IPV4_IPV6_ANY = "[::]";

        public NCCServiceHost(string ip, int port)
        {
            try
            {
                // A blank IP or "Any" in any letter case becomes [::], so "any" or null listens on
                // all addresses; any other value is used as given.
                _ip = string.IsNullOrWhiteSpace(ip) || string.Compare(ip, "Any", true) == 0 ? IPV4_IPV6_ANY : ip;
                _port = port;

                _cancellationTokenSource = new CancellationTokenSource();

                _serviceImpl = new NCCServiceImpl(_cancellationTokenSource.Token);
                // The lambda reads PCDReportReceived when a report arrives, so handlers added
                // after construction still receive reports.
                _serviceImpl.PCDReportReceived += (reportPath) =>
                {
                    PCDReportReceived?.Invoke(reportPath);
                };

                _grpcServer = new Server();
                _grpcServer.Services.Add(MTMService.BindService(_serviceImpl));
                _grpcServer.Ports.Add(new ServerPort(_ip, _port, ServerCredentials.Insecure));
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
        }

        public bool Start(out bool portOccupied, out string errMsg)
        {
            portOccupied = false;
            errMsg = string.Empty;

            try
            {
                _watch.Restart();
                _grpcServer.Start();
                _watch.Stop();

                ExceptionHandler.LogFile(string.Format(" - Service Started: {0}:{1} [{2}]", _ip, _port, _watch.ElapsedMilliseconds), true);
                return true;
            }
            catch (System.Exception ex)
            {
                // After a failed start the port is probed, so callers can tell an occupied port
                // from other failures.
                portOccupied = NetHelper.IsPortOccupied(_port, true);
                errMsg = ex.Message;
                ExceptionHandler.LogFile(" ✖ Failed to start service. " + ex.Message + ".", true);
                return false;
            }
        }

        public void Stop()
        {
            try
            {
                _watch.Restart();
                // Shutdown is awaited for at most DEAD_LINE (5000 ms), and the token is cancelled
                // afterwards even if that wait ran out.
                _grpcServer.ShutdownAsync().Wait(DEAD_LINE);
                _cancellationTokenSource.Cancel();
                _watch.Stop();
                ExceptionHandler.LogFile(string.Format(" - Service Stopped. [{0}]", _watch.ElapsedMilliseconds), true);
            }
            catch (System.Exception ex)
            {
                ExceptionHandler.LogFile(" ✖ Failed to stop service. " + ex.Message, true);
            }
        }

        public void Dispose()
        {
            _cancellationTokenSource.Dispose();
        }

        public event Action<string> PCDReportReceived;
    }
}
