/*
 * Wraps one connector proxy for a single upload. The constructor builds the binding and address
 * for the Share3DPreview endpoint from the connector config and state. SharePreview validates the
 * request, parses the numeric order id and copies the fields into the wire request. It then awaits
 * the call and turns the declared service faults into exit codes. A CommunicationException or
 * TimeoutException that is not a fault is left to the caller's retry and timeout handling.
 * FaultException derives from CommunicationException, so catching faults here keeps the caller
 * from retrying them.
 */
using Share3DPreviewUploadTool.Common;
using Share3DPreviewUploadTool.Common.DataContracts;
using Welnodor.ThirdPartyConnector.Common.Wcf;
using log4net;
using myIteroConnector.Common;
using Share3DPreviewUploadTool.ScanImport01.ServiceModel;
using System;
using System.ServiceModel;
using System.Threading.Tasks;

namespace Share3DPreviewUploadTool.ScanImport01
{

    /// <summary>
    /// Represents a host for the <see cref="Share3DPreviewClient"/>.
    /// </summary>
    public class Share3DPreviewClientHost : IDisposable
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(Share3DPreviewClientHost));
        private Share3DPreviewClient? _client;
        private string? _traceId;
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool _disposed = false;

        /// <summary>
        /// Initializes an instance of <see cref="Share3DPreviewClientHost"/>.
        /// </summary>
        /// <param name="config">The configuration used to setup the service connection.</param>
        /// <param name="info">The local connector state.</param>
        public Share3DPreviewClientHost(ThirdPartyConnectorConfig? config = null, ThirdPartyConnectorInfo? info = null)
        {
            var binding = ThirdPartyConnectorConfig.CreateBinding(MyiTeroWcfEndpointConstants.Share3DPreview, config, info);
            var remoteAddress = ThirdPartyConnectorConfig.CreateRemoteAddress(MyiTeroWcfEndpointConstants.Share3DPreview.EndpointName, config, info);
            _client = new Share3DPreviewClient(binding, remoteAddress);
        }

        /// <inheritdoc />
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Ensures all outstanding resources are released.
        /// </summary>
        /// <param name="disposing"><c>true</c> if the object should be finalized, otherwise <c>false</c>.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Returns early when already disposed or never given a proxy, so Close runs at most
            // once.
            if (_disposed || _client is null)
            {
                return;
            }

            if (disposing)
            {
                // Very rarely this exception is thrown.
                // It can safely be ignored.
                try
                {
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

        public async Task<Share3DPreviewExitCodes> SharePreview(Share3DPreviewRequest? metadata)
        {
            if (_client == null)
            {
                throw new InvalidOperationException("WCF client not setup");
            }

            _traceId = metadata?.DesignPreviewId;

            if (Share3DPreviewValidator.IsRequestValid(metadata) is false)
            {
                _logger.Error("Provided metadata is null.");
                return Share3DPreviewExitCodes.RequestInvalid;
            }

            try
            {
                // The id is parsed before the request is built, so a malformed id throws before
                // any call to the service and reaches the caller as an ordinary exception.
                int orderId = ParseOrderId(metadata.ImportedOrderId);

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
                        VendorProductVersion = metadata.CreatedByApplication.VendorProductVersion,
                    };
                }

                // The operation returns nothing, so completing without a fault is the only sign of
                // success.
                await _client.Share3DPreview(request);

                _logger.Info("Shared preview successfully.");
                return Share3DPreviewExitCodes.Success;
            }
            catch (FaultException<UpstreamServerConnectionFault> ex)
            {
                _logger.Error("The service host could not connect to an upstream server.", ex);
                return Share3DPreviewExitCodes.UpstreamServerCouldNotConnect;
            }
            catch (FaultException<UpstreamServerUnavailableFault> ex)
            {
                _logger.Error("A server the host connected to responded with a 502, 503 or 504.", ex);
                return Share3DPreviewExitCodes.UpstreamServerUnavailable;
            }
            catch (FaultException ex)
            {
                _logger.Error("The service host threw an exception.", ex);
                return Share3DPreviewExitCodes.UnexpectedServerFailure;
            }
        }

        /// <summary>
        /// Expects the form provider@number, and the provider must equal "ScanImport01" exactly,
        /// case included. "ScanImport01@12345" yields 12345. "ScanImport01@1@2" splits into three
        /// parts, and "Other@5" and "ScanImport01@abc" are all rejected with ArgumentException.
        /// int.TryParse also accepts a sign and surrounding whitespace, so "ScanImport01@-7" yields
        /// -7.
        /// </summary>
        private int ParseOrderId(string importedOrderId)
        {
            if (string.IsNullOrEmpty(importedOrderId))
            {
                _logger.Error("No order id was given.");
                throw new ArgumentNullException(nameof(importedOrderId));
            }

            var orderIdParts = importedOrderId.Split("@");
            if (orderIdParts.Length != 2)
            {
                var msg = $"\"{importedOrderId}\" is not a valid orderId. It does not contain exactly one \"@\" separator.";
                _logger.Error(msg);
                throw new ArgumentException(msg, nameof(importedOrderId));
            }

            var provider = orderIdParts[0];
            if (provider.Equals("ScanImport01") is false)
            {
                var msg = $"\"{importedOrderId}\" is not a valid orderId. \"{provider}\" is not an expected provider.";
                _logger.Error(msg);
                throw new ArgumentException(msg, nameof(importedOrderId));
            }

            var idStringPart = orderIdParts[1];
            if (int.TryParse(idStringPart, out var id) is false)
            {
                var msg = $"\"{importedOrderId}\" is not a valid orderId. \"{idStringPart}\" is not a valid order id.";
                _logger.Error(msg);
                throw new ArgumentException(msg, nameof(importedOrderId));
            }

            _logger.Info($"Order is {id}");
            return id;
        }
    }
}
