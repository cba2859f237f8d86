/*
 * Declares the service contract shared by the client proxy and the dispatcher: one async operation
 * that takes the upload request and declares two typed faults. The client host turns those faults
 * into exit codes. The dispatcher part wires an invoker for this operation by hand, registered
 * under the operation's full signature string. As a module initializer, the registration runs when
 * the assembly loads.
 */
using System;
using CoreWCF;
using System.CodeDom.Compiler;
using System.Threading.Tasks;
using Share3DPreviewUploadTool.Common.DataContracts;
namespace Share3DPreviewUploadTool.ScanImport01.ServiceModel
{
    /// <summary>
    /// The contract namespace and name form the message action, so they must match the connector's
    /// service definition for calls to reach it.
    /// </summary>
    [global::System.ServiceModel.ServiceContractAttribute(Namespace="myIteroConnector.WCFServices", Name="IShare3DPreviewService")]
    public interface IShare3DPreviewService
    {

        [global::System.ServiceModel.OperationContractAttribute]
        [global::System.ServiceModel.FaultContractAttribute(typeof(Share3DPreviewUploadTool.Common.DataContracts.UpstreamServerConnectionFault))]
        [global::System.ServiceModel.FaultContractAttribute(typeof(Share3DPreviewUploadTool.Common.DataContracts.UpstreamServerUnavailableFault))]
        System.Threading.Tasks.Task Share3DPreview(Share3DPreviewUploadTool.Common.DataContracts.UploadFileToiTeroRequest request);
    }
}

namespace CoreWCF.Dispatcher
{
    internal sealed class OperationInvokerRegistrar
    {
        
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterOperationInvokers()
        {
            Share3DPreviewOperationInvoker.RegisterOperationInvoker();
        }
    }


    internal sealed class Share3DPreviewOperationInvoker : IOperationInvoker
    {
        
        public async System.Threading.Tasks.ValueTask<System.ValueTuple<object, object[]>> InvokeAsync(object? @instance, object[] inputs)
        {
            // A null input slot becomes the default of the request type, which is null, instead of
            // failing the cast.
            var arg = inputs[0] == null ? default(Share3DPreviewUploadTool.Common.DataContracts.UploadFileToiTeroRequest) : (Share3DPreviewUploadTool.Common.DataContracts.UploadFileToiTeroRequest)inputs[0];
            await ((Share3DPreviewUploadTool.ScanImport01.ServiceModel.IShare3DPreviewService)@instance).Share3DPreview(arg);
            // The operation returns a plain Task and has no out parameters, so the return value is
            // null and the outputs array is empty.
            return new System.ValueTuple<object, object[]>(null, AllocateOutputs());
        }
        
        public object[] AllocateInputs()
        {
            // One slot for the single request parameter.
            return new object[1];
        }
        
        private object[] AllocateOutputs()
        {
            return Array.Empty<object>();
        }

        internal static void RegisterOperationInvoker()
        {
            // The key must match the operation's full signature text exactly, or the registration
            // will not be found for this method.
            DispatchOperationRuntimeHelpers.RegisterOperationInvoker("Share3DPreviewUploadTool.ScanImport01.ServiceModel.IShare3DPreviewService.Share3DPreview(Share3DPreviewUploadTool.Common.DataContracts.UploadFileToiTeroRequest)", new Share3DPreviewOperationInvoker());
        }
    }
}
