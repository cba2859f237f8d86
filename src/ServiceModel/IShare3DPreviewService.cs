/*
 * Declares the connector's WCF Share3DPreview operation. Its two fault contracts let the client
 * host map upstream connection and upstream unavailability errors to exit codes.
 */
using System.ServiceModel;
using System.Threading.Tasks;

using Share3DPreviewUploadTool.Common.DataContracts;

namespace Share3DPreviewUploadTool.ScanImport01.ServiceModel;

[ServiceContract(Namespace = "myIteroConnector.WCFServices", Name = "IShare3DPreviewService")]
public interface IShare3DPreviewService
{
    [OperationContract]
    [FaultContract(typeof(UpstreamServerConnectionFault))]
    [FaultContract(typeof(UpstreamServerUnavailableFault))]
    Task Share3DPreview(UploadFileToiTeroRequest request);
}
