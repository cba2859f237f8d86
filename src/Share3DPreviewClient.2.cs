/*
 * WCF proxy for the Share3DPreview service, built from an explicit binding and remote address.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;

using Share3DPreviewUploadTool.Common.DataContracts;
using Share3DPreviewUploadTool.ScanImport01.ServiceModel;

namespace Share3DPreviewUploadTool.ScanImport01
{
    public class Share3DPreviewClient : ClientBase<IShare3DPreviewService>, IShare3DPreviewService
    {
        public Share3DPreviewClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
        {
        }

        public Task Share3DPreview(UploadFileToiTeroRequest request)
        {
            // The returned task completes when the service replies or faults.
            return Channel.Share3DPreview(request);
        }
    }
}
