/*
 * Sets up and runs end-to-end runs of the built tool. Each instance owns a fresh temporary root
 * holding a home folder and a project folder, writes the request, metadata and user settings files
 * the tool reads, and starts the tool DLL through dotnet with HOME pointed into that root.
 * Connector state is loaded and saved through a MyiTeroConnectorStorage on the folder under that
 * home, so a test can plant or inspect connector info. Dispose kills a connector process left
 * running by the tool and then deletes the whole root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using myIteroConnector.Common;
using Welnodor.ThirdPartyConnector.Common.Wcf;

namespace Share3DPreviewUploadTool.Tests
{
    /// <summary>
    /// Runs the built tool as a process with a temporary HOME and project folder, and stops the
    /// connector that it started.
    /// </summary>
    public sealed class ToolRun : IDisposable
    {
        /// <summary>
        /// Maps this test assembly's output folder to the tool's output folder by swapping
        /// /tests/bin/ for /src/bin/ in the path.
        /// </summary>
        public static readonly string ToolDir = AppContext.BaseDirectory.Replace("/tests/bin/", "/src/bin/");

        public readonly string Root = Directory.CreateTempSubdirectory("share3d").FullName;

        /// <summary>
        /// Creates the folder on each read, so callers can write into it without setting it up
        /// first.
        /// </summary>
        public string Project => Directory.CreateDirectory(Path.Join(Root, "project")).FullName;

        /// <summary>
        /// .NET on Linux gives this folder for LocalApplicationData when XDG_DATA_HOME is unset,
        /// which is why RunFrom removes that variable.
        /// </summary>
        public string DataDir => Path.Join(Root, "home", ".local", "share");

        public string ConnectorDir => Path.Join(DataDir, "myIteroConnector");

        public MyiTeroConnectorStorage Storage => new(ConnectorDir);

        public (int ExitCode, string Output) Run(params string[] args) => RunFrom(ToolDir, args);

        public (int ExitCode, string Output) RunFrom(string toolDir, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Join(toolDir, "Share3DPreviewUploadTool.ScanImport01.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            start.Environment["HOME"] = Path.Join(Root, "home");
            start.Environment.Remove("XDG_DATA_HOME");
            using var process = Process.Start(start)!;
            // Stderr is read asynchronously while stdout is read to the end, so neither pipe can
            // fill and block the child. The two outputs are appended, not interleaved.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output + error.Result);
        }

        /// <summary>
        /// Writes a preview file of 12 bytes and a request for it.
        /// </summary>
        public string Request(string orderId = "ScanImport01@12345", long size = 12, string? previewPath = null)
        {
            previewPath ??= Path.Join(Project, "preview.zip");
            // This file is written at the default path even when previewPath points elsewhere. A
            // test can therefore name a missing or relative file while the 12 bytes of
            // "preview-data" still exist.
            File.WriteAllText(Path.Join(Project, "preview.zip"), "preview-data");
            var path = Path.Join(Root, "request.xml");
            File.WriteAllText(path, $"""
                <Share3DPreviewRequest>
                  <Share3DPreviewPath>{previewPath}</Share3DPreviewPath>
                  <ImportedOrderId>{orderId}</ImportedOrderId>
                  <DesignPreviewId>preview-1</DesignPreviewId>
                  <UploadSizeBytes>{size}</UploadSizeBytes>
                </Share3DPreviewRequest>
                """);
            return path;
        }

        public void Metadata(string name, string content) =>
            File.WriteAllText(Path.Join(Project, name + KnownMyiTeroExtensions.myIteroMetaExtension), $"<MyIteroTransferMetadata>{content}</MyIteroTransferMetadata>");

        public void UserSettings(string content)
        {
            Directory.CreateDirectory(Path.Join(DataDir, "DentalDB"));
            File.WriteAllText(Path.Join(DataDir, "DentalDB", "usersettings-db.xml"), $"<Settings><ApplicationSettingsDB>{content}</ApplicationSettingsDB></Settings>");
        }

        /// <summary>
        /// Stores info that names this live test process and a port that nothing listens on.
        /// </summary>
        public void UnreachableConnector()
        {
            // Binding to port 0 and stopping at once gives a free port with no listener. The
            // stored ProcessId is the test's own live process, so the launcher reuses this info
            // instead of starting a connector, and the tool's calls are refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Storage.SaveConnectorInfo(new ThirdPartyConnectorInfo { ProcessId = Environment.ProcessId, Port = port });
        }

        public void Dispose()
        {
            var info = Storage.LoadConnectorInfo();
            // The test process itself is skipped, so Dispose never kills the test runner. A
            // connector that has already exited makes GetProcessById throw ArgumentException,
            // which is ignored.
            if (info != null && info.ProcessId != Environment.ProcessId)
            {
                try
                {
                    using var connector = Process.GetProcessById(info.ProcessId);
                    connector.Kill();
                    connector.WaitForExit(5000);
                }
                catch (ArgumentException)
                {
                }
            }

            Directory.Delete(Root, true);
        }
    }
}
