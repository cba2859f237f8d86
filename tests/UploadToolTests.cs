/*
 * End-to-end tests that run the built tool through ToolRun and check its exit codes, its output
 * and the files the connector leaves. Most tests plant metadata files and user settings. They then
 * either point the stored connector info at a dead port, so the tool's tries run out, or let the
 * tool start the connector and upload through it. Upload is an upload-completed record with
 * message id m1, and Approved is the doctor's approval replying to m1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Share3DPreviewUploadTool.Common;
using Xunit;

namespace Share3DPreviewUploadTool.Tests
{
    public class UploadToolTests
    {
        /// <summary>
        /// The first argument the tool accepts in these tests; ScanImport01 alone is rejected.
        /// </summary>
        private const string Name = "ScanImport01Cloud";
        private const string Upload = "<Share3DPreviewUploadCompletedMetadata><CaseStateMessageId>m1</CaseStateMessageId></Share3DPreviewUploadCompletedMetadata>";
        private const string Approved = "<CaseStateMessageInfo><ReplyToCaseStateMessage>m1</ReplyToCaseStateMessage><CaseState>3d-preview-approved-by-doc</CaseState></CaseStateMessageInfo>";

        [Fact]
        public void BadCommandLineIsRejectedAndNothingElseHappens()
        {
            using var tool = new ToolRun();
            // No arguments and a wrong name both give 1, RequestInvalid. The connector folder is
            // never created, so the tool stops before touching connector storage.
            Assert.Equal(1, tool.Run().ExitCode);
            Assert.Equal(1, tool.Run("ScanImport01", tool.Request()).ExitCode);
            Assert.False(Directory.Exists(tool.ConnectorDir));
        }

        [Fact]
        public void UserSettingsEnforceShareAndSetRetries()
        {
            using var tool = new ToolRun();
            tool.Metadata("0", Upload);
            // An unknown name and a value that does not convert are passed over; the retry count
            // keeps its default of 3.
            tool.UserSettings("<Unknown>1</Unknown><StartMyiTeroConnectorRetryCount>many</StartMyiTeroConnectorRetryCount><EnforceShare3DPreview>true</EnforceShare3DPreview><StartMyiTeroConnectorRetryDelaySeconds>0</StartMyiTeroConnectorRetryDelaySeconds>");
            tool.UnreachableConnector();

            var (exitCode, output) = tool.Run(Name, tool.Request());

            // With the same single Upload file, HistoryCheck exits with 2. Here
            // EnforceShare3DPreview lets the run go on to the connector. The retry count stays at
            // 3, so the tool makes 4 tries against the dead port and ends with
            // OtherCommunicationFailure.
            Assert.Equal((int)Share3DPreviewExitCodes.OtherCommunicationFailure, exitCode);
            Assert.Contains("Try 4 of 4.", output);
        }

        /// <summary>
        /// Metadata files are read in file name order; a check that passes goes on to the
        /// connector, which is unreachable here.
        /// </summary>
        [Theory]
        [InlineData(2, false, Upload)]
        [InlineData(4, false, Upload, Approved)]
        [InlineData(2, false, Upload, "<CaseStateMessageInfo><ReplyToCaseStateMessage>m1</ReplyToCaseStateMessage><CaseState>3d-preview-viewed</CaseState></CaseStateMessageInfo>")]
        [InlineData(2, false, Upload, Approved, "<Share3DPreviewUploadCompletedMetadata><CaseStateMessageId>m2</CaseStateMessageId></Share3DPreviewUploadCompletedMetadata>")]
        [InlineData(4, false, Approved)]
        [InlineData(1, false)]
        [InlineData(1, true, Approved)]
        public void HistoryCheck(int expectedExitCode, bool relativePreviewPath, params string[] metadata)
        {
            using var tool = new ToolRun();
            // Files are named 0, 1, 2, so their name order is the array order.
            for (var i = 0; i < metadata.Length; i++)
            {
                tool.Metadata(i.ToString(), metadata[i]);
            }

            // A retry count of 0 gives a single try, so a run that passes the check ends with 4,
            // OtherCommunicationFailure. It ends with 2, LastPreviewStillUnjudgedByDoctor, when
            // the newest upload has no approval, as m2 in the fourth case. It ends with 1,
            // RequestInvalid, both with no metadata and with a relative preview path.
            tool.UserSettings("<StartMyiTeroConnectorRetryCount>0</StartMyiTeroConnectorRetryCount><StartMyiTeroConnectorRetryDelaySeconds>0</StartMyiTeroConnectorRetryDelaySeconds>");
            tool.UnreachableConnector();

            var request = tool.Request(previewPath: relativePreviewPath ? "preview.zip" : null);

            Assert.Equal(expectedExitCode, tool.Run(Name, request).ExitCode);
        }

        [Fact]
        public void MissingConnectorExecutableFailsToStart()
        {
            using var tool = new ToolRun();
            var toolDir = Directory.CreateDirectory(Path.Join(tool.Root, "tool")).FullName;
            // Every built file whose name does not start with myIteroConnector is copied, so the
            // tool runs without the connector program beside it.
            foreach (var file in Directory.GetFiles(ToolRun.ToolDir))
            {
                if (!Path.GetFileName(file).StartsWith("myIteroConnector"))
                {
                    File.Copy(file, Path.Join(toolDir, Path.GetFileName(file)));
                }
            }

            // An Approved record alone passes the history check. With no connector info stored,
            // the run reaches the connector start, and its failure is reported as
            // OtherCommunicationFailure.
            tool.Metadata("0", Approved);

            var (exitCode, output) = tool.RunFrom(toolDir, Name, tool.Request());

            Assert.Equal((int)Share3DPreviewExitCodes.OtherCommunicationFailure, exitCode);
            Assert.Contains("Could not start MyiTero Connector.", output);
        }

        [Fact]
        public void SharesPreviewThroughConnectorAndReusesIt()
        {
            using var tool = new ToolRun();
            tool.Metadata("0", Upload);
            tool.Metadata("1", Approved);
            var request = tool.Request();

            // No connector info is planted, so this run starts the connector, which copies the
            // preview into uploads/preview-1 under the connector folder.
            Assert.Equal(0, tool.Run(Name, request).ExitCode);
            Assert.Equal("preview-data", File.ReadAllText(Path.Join(tool.ConnectorDir, "uploads", "preview-1", "preview.zip")));
            var connector = tool.Storage.LoadConnectorInfo()!.ProcessId;

            // The second run finds the same live process in the stored info and reuses it rather
            // than starting another.
            Assert.Equal(0, tool.Run(Name, request).ExitCode);
            Assert.Equal(connector, tool.Storage.LoadConnectorInfo()!.ProcessId);
        }

        [Fact]
        public void ServiceFaultsAndBadOrderIdGiveTheirExitCodes()
        {
            using var tool = new ToolRun();
            tool.Metadata("0", Approved);

            // A size of 13 against the 12-byte file and a missing file are faults without typed
            // detail, giving UnexpectedServerFailure. An order id of Other@12345 instead of
            // ScanImport01@12345 gives UnexpectedClientFailure.
            Assert.Equal((int)Share3DPreviewExitCodes.UnexpectedServerFailure, tool.Run(Name, tool.Request(size: 13)).ExitCode);
            Assert.Equal((int)Share3DPreviewExitCodes.UnexpectedServerFailure, tool.Run(Name, tool.Request(previewPath: Path.Join(tool.Project, "missing.zip"))).ExitCode);
            Assert.Equal((int)Share3DPreviewExitCodes.UnexpectedClientFailure, tool.Run(Name, tool.Request(orderId: "Other@12345")).ExitCode);
            // Nothing was copied, but the folder exists because the connector's
            // LoadOrCreateLocalConfig created it at start.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Join(tool.ConnectorDir, "uploads")));

            Directory.Delete(Path.Join(tool.ConnectorDir, "uploads"));
            // The connector from the first run is still alive and finds the upload folder gone. It
            // throws the typed UpstreamServerConnectionFault, which gives
            // UpstreamServerCouldNotConnect.
            Assert.Equal((int)Share3DPreviewExitCodes.UpstreamServerCouldNotConnect, tool.Run(Name, tool.Request()).ExitCode);
        }

        [Fact]
        public void UnreachableConnectorIsRetriedAndSilentOneTimesOut()
        {
            using var tool = new ToolRun();
            tool.Metadata("0", Approved);
            tool.UserSettings("<StartMyiTeroConnectorRetryCount>1</StartMyiTeroConnectorRetryCount><StartMyiTeroConnectorRetryDelaySeconds>1</StartMyiTeroConnectorRetryDelaySeconds>");
            tool.UnreachableConnector();
            var request = tool.Request();

            var watch = Stopwatch.StartNew();
            var (exitCode, output) = tool.Run(Name, request);
            Assert.Equal((int)Share3DPreviewExitCodes.OtherCommunicationFailure, exitCode);
            // A retry count of 1 gives two tries, shown as "Try 2 of 2.".
            Assert.Contains("Try 2 of 2.", output);
            Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(2));

            // Accepts connections into its backlog but never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            File.WriteAllText(Path.Join(tool.ConnectorDir, "config.xml"), "<ThirdPartyConnectorConfig><SendTimeoutSeconds>1</SendTimeoutSeconds></ThirdPartyConnectorConfig>");
            tool.Storage.SaveConnectorInfo(new() { ProcessId = Environment.ProcessId, Port = ((IPEndPoint)silent.LocalEndpoint).Port });

            // The listener accepts connections but never answers, and config.xml lowers
            // SendTimeoutSeconds to 1. The call waits for a reply that never comes and ends with
            // CommunicationFailureTimedOut rather than the refused connection above.
            Assert.Equal((int)Share3DPreviewExitCodes.CommunicationFailureTimedOut, tool.Run(Name, request).ExitCode);
            silent.Stop();
        }
    }
}
