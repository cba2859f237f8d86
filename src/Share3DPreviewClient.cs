/*
 * Typed WCF client proxy for the connector's preview upload operation. It sends each call over a
 * channel built from the binding and endpoint address given at construction.
 */
using CoreWCF;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using Share3DPreviewUploadTool.ScanImport01.ServiceModel;
using Share3DPreviewUploadTool.Common.DataContracts;
namespace Share3DPreviewUploadTool.ScanImport01
{
    public class Share3DPreviewClient : System.ServiceModel.ClientBase<ServiceModel.IShare3DPreviewService>, ServiceModel.IShare3DPreviewService
    {

      public Share3DPreviewClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
              base(binding, remoteAddress)
      {
      }

      public System.Threading.Tasks.Task Share3DPreview(Share3DPreviewUploadTool.Common.DataContracts.UploadFileToiTeroRequest request)
      {
        // The task completes when the service replies, and faults with any declared or
        // communication error from the channel.
        return base.Channel.Share3DPreview(request);
      }
    }
}
