/*
 * Stand-in for the connector's Share3DPreview service, which uploads the preview to the cloud: it
 * checks the file named in the request and copies it into the config's upload folder, in a folder
 * named after the design preview id.
 */
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using Share3DPreviewUploadTool.Common.DataContracts;
using Share3DPreviewUploadTool.ScanImport01.ServiceModel;
using Welnodor.ThirdPartyConnector.Common.Wcf;

namespace myIteroConnector
{
    internal class Share3DPreviewService : IShare3DPreviewService
    {
        private readonly ThirdPartyConnectorConfig _config;

        public Share3DPreviewService(ThirdPartyConnectorConfig config)
        {
            _config = config;
        }

        public Task Share3DPreview(UploadFileToiTeroRequest request)
        {
            var file = new FileInfo(request.FileUploadPath);
            if (!file.Exists)
            {
                throw new FaultException($"The preview file \"{file.FullName}\" does not exist.");
            }

            if (file.Length != request.FileLength)
            {
                throw new FaultException($"The preview file \"{file.FullName}\" has {file.Length} bytes, the request says {request.FileLength}.");
            }

            if (!Directory.Exists(_config.UploadDirectory))
            {
                throw new FaultException<UpstreamServerConnectionFault>(new UpstreamServerConnectionFault(), $"The upload folder \"{_config.UploadDirectory}\" does not exist.");
            }

            var target = Directory.CreateDirectory(Path.Join(_config.UploadDirectory, request.DesignPreviewId));
            file.CopyTo(Path.Join(target.FullName, file.Name), true);
            return Task.CompletedTask;
        }
    }
}
