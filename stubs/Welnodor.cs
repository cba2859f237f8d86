/*
 * Stand-in for the maker's third-party connector library: loading a project's transfer metadata
 * files, and the local connector's config, reported state and WCF binding and address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using DentalConfig.Utils;
using log4net;

namespace Welnodor.ThirdPartyConnector.Common.Services
{
    public class TransferMetadataFileHandler<T>
    {
        private readonly ILog _logger;
        private readonly string _extension;

        public TransferMetadataFileHandler(ILog logger, string extension)
        {
            _logger = logger;
            _extension = extension;
        }

        /// <summary>
        /// Reads every file with the extension in the folder, ordered by file name.
        /// </summary>
        public OperationResult<List<T>> LoadTransferMetadataFromDirectory(string directory)
        {
            try
            {
                var result = new List<T>();
                foreach (var file in Directory.GetFiles(directory, "*" + _extension).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal))
                {
                    var metadata = XmlHelper.DeserializeFromXml<T>(file);
                    metadata.ThrowFirstError();
                    result.Add(metadata.Result!);
                }

                _logger.Debug($"Loaded {result.Count} {_extension} files from directory '{directory}'.");
                return new OperationResult<List<T>> { Result = result };
            }
            catch (Exception ex)
            {
                _logger.Error($"Could not load transfer metadata from directory '{directory}'.", ex);
                return new OperationResult<List<T>> { Error = ex };
            }
        }
    }
}

namespace Welnodor.ThirdPartyConnector.Common.Wcf
{
    public record WcfEndpoint(string EndpointName);

    /// <summary>
    /// What a running connector reports about itself.
    /// </summary>
    public class ThirdPartyConnectorInfo
    {
        public int ProcessId { get; set; }

        public int Port { get; set; }
    }

    /// <summary>
    /// The local connector's config.
    /// </summary>
    public class ThirdPartyConnectorConfig
    {
        /// <summary>
        /// The port the connector listens on; 0 lets it take any free one.
        /// </summary>
        public int Port { get; set; }

        public double SendTimeoutSeconds { get; set; } = 60;

        public string UploadDirectory { get; set; } = "";

        public static Binding CreateBinding(WcfEndpoint endpoint, ThirdPartyConnectorConfig? config, ThirdPartyConnectorInfo? info)
        {
            return new BasicHttpBinding { SendTimeout = TimeSpan.FromSeconds((config ?? new ThirdPartyConnectorConfig()).SendTimeoutSeconds) };
        }

        public static EndpointAddress CreateRemoteAddress(string endpointName, ThirdPartyConnectorConfig? config, ThirdPartyConnectorInfo? info)
        {
            return new EndpointAddress($"http://localhost:{info?.Port ?? config?.Port ?? 0}/{endpointName}");
        }
    }
}
