/*
 * Wraps one WCF client for the connector's Share3DPreview endpoint, built from the connector
 * config and process info. It turns a Share3DPreviewRequest into an UploadFileToiTeroRequest.
 * SharePreview validates the request, parses the order id, calls the service and maps the declared
 * faults to exit codes. Other CommunicationExceptions and order id errors leave the method for the
 * caller. Dispose closes the channel and falls back to Abort when closing fails; Program creates
 * one host per attempt.
 */
using System;
using System.ServiceModel;
using System.Threading.Tasks;

using Share3DPreviewUploadTool.Common;
using Share3DPreviewUploadTool.Common.DataContracts;

using myIteroConnector.Common;

using ILog = log4net.ILog;
using LogManager = log4net.LogManager;


namespace Share3DPreviewUploadTool.ScanImport01
{
    public class Share3DPreviewClientHost : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Share3DPreviewClientHost));

        private readonly Share3DPreviewClient _client;
        /// <summary>
        /// Makes a second Dispose call return without touching the client.
        /// </summary>
        private bool _disposed;
        private string? _traceId = null;

        public Share3DPreviewClientHost(
            MyIteroConnectorConfig? config = null,
            MyIteroConnectorInfo? info = null)
        {
            _client = new Share3DPreviewClient(
                MyIteroConnectorConfig.CreateBinding(MyIteroEndpointType.Share3DPreview, config, info),
                MyIteroConnectorConfig.CreateRemoteAddress(MyIteroEndpointType.Share3DPreview, config, info));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed WCF client is released, and only when called through Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed || _client == null)
                return;

            if (disposing)
            {
                try
                {
                    // Close throws CommunicationException or TimeoutException on a faulted
                    // channel, which is then aborted instead.
                    _client.Close();
                }
                catch (ObjectDisposedException)
                {
                }
                catch (CommunicationException)
                {
                    _client.Abort();
                }
                catch (TimeoutException)
                {
                    _client.Abort();
                }
            }

            _disposed = true;
        }

        public async Task<Share3DPreviewExitCodes> SharePreview(Share3DPreviewRequest metadata)
        {
            if (_client == null)
                throw new InvalidOperationException("WCF client not setup");

            _traceId = metadata?.DesignPreviewId;


            // An invalid request returns InvalidCommandLine without contacting the service.
            if (Share3DPreviewValidator.IsRequestValid(metadata) == false)
            {
                _logger.Error("Provided metadata is null.");
                return Share3DPreviewExitCodes.InvalidCommandLine;
            }

            try
            {
                // Throws ArgumentException or ArgumentNullException for a bad id. These are not
                // caught here and reach Program as an unknown error.
                var orderId = ParseOrderId(metadata.ImportedOrderId);

                var request = new UploadFileToiTeroRequest
                {
                    OrderId = orderId,
                    DesignId = metadata.DesignId,
                    DesignPreviewId = metadata.DesignPreviewId,
                    CreatedDate = metadata.LastWriteDate,
                    FileUploadPath = metadata.Share3DPreviewPath,
                    FileLength = metadata.UploadSizeBytes,
                    FileHash = metadata.UploadHash,
                    ProjectGUID = metadata.ProjectGuid,
                    ImportedOrderId = metadata.ImportedOrderId,
                    CheckData = metadata.CheckData,
                    LoggedInUserHash = metadata.LoggedInUserHash
                };

                // ApplicationInfo stays unset when the request names no creating application.
                if (metadata.CreatedByApplication != null)
                {
                    request.ApplicationInfo = new ApplicationInfo
                    {
                        Version = metadata.CreatedByApplication.Version,
                        VendorProductName = metadata.CreatedByApplication.VendorProductName,
                        VendorProductVersion = metadata.CreatedByApplication.VendorProductVersion
                    };
                }

                // Non-fault communication errors such as an unreachable endpoint are
                // CommunicationExceptions that the catches below skip, so Program can retry them.
                await _client.Share3DPreview(request);

                _logger.Info("Shared preview successfully.");

                return Share3DPreviewExitCodes.NoError;
            }
            catch (FaultException<UpstreamServerConnectionFault> ex)
            {
                // The typed fault catches must come before the plain FaultException catch, because
                // FaultException<T> derives from it.
                _logger.Error("The service host could not connect to an upstream server.", ex);
                return Share3DPreviewExitCodes.UpstreamServerConnectionFault;
            }
            catch (FaultException<UpstreamServerUnavailableFault> ex)
            {
                _logger.Error("A server the host connected to responded with a 502, 503 or 504.", ex);
                return Share3DPreviewExitCodes.UpstreamServerUnavailableFault;
            }
            catch (FaultException ex)
            {
                _logger.Error("The service host threw an exception.", ex);
                return Share3DPreviewExitCodes.GeneralFault;
            }
        }

        /// <summary>
        /// Expects "provider@number" with the provider exactly "ScanImport01". "ScanImport01@1234"
        /// gives 1234, while "ScanImport01@12@3" (three parts) and "Other@1234" (wrong provider)
        /// both throw ArgumentException.
        /// </summary>
        private int ParseOrderId(string? importedOrderId)
        {
            if (string.IsNullOrEmpty(importedOrderId))
            {
                _logger.Error("No order id was given.");
                // An empty string also lands here.
                throw new ArgumentNullException(nameof(importedOrderId));
            }

            const string separator = "@";

            var portions = importedOrderId.Split(separator);
            if (portions.Length != 2)
            {
                string message =
                    $"\"{importedOrderId}\" is not a valid orderId. It does not contain exactly one \"{separator}\" separator.";
                _logger.Error(message);
                throw new ArgumentException(message, nameof(importedOrderId));
            }

            var provider = portions[0];
            if (provider != "ScanImport01")
            {
                string message =
                    $"\"{importedOrderId}\" is not a valid orderId. \"{provider}\" is not an expected provider.";
                _logger.Error(message);
                throw new ArgumentException(message, nameof(importedOrderId));
            }

            var orderString = portions[1];
            // TryParse fails on non-digits and on values outside the int range, such as
            // 99999999999.
            if (int.TryParse(orderString, out int orderId) == false)
            {
                string message = $"\"{importedOrderId}\" is not a valid orderId. \"{orderString}\" is not a valid order id.";
                _logger.Error(message);
                throw new ArgumentException(message, nameof(importedOrderId));
            }

            _logger.Info($"Order is {orderId}");

            return orderId;
        }
    }
}
