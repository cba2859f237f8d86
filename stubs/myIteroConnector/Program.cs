/*
 * Stand-in for the myiTero Connector program, which the upload tool starts and which uploads to the
 * cloud. It reads the local config from the folder it is given, serves the Share3DPreview SOAP
 * endpoint on localhost, reports its process id and port through the connector storage, and runs
 * until it is stopped. Each call is dispatched through the invoker that the tool's
 * WcfServiceModel.cs registers.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using CoreWCF.Dispatcher;
using myIteroConnector.Common;
using Share3DPreviewUploadTool.ScanImport01.ServiceModel;
using Welnodor.ThirdPartyConnector.Common.Wcf;

namespace myIteroConnector
{
    internal static class Program
    {
        /// <param name="args">The config folder, the language id and the trace id.</param>
        private static async Task Main(string[] args)
        {
            var storage = new MyiTeroConnectorStorage(args[0]);
            var config = storage.LoadOrCreateLocalConfig();
            var port = config.Port;
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            storage.SaveConnectorInfo(new ThirdPartyConnectorInfo { ProcessId = Environment.ProcessId, Port = port });

            var service = new Share3DPreviewService(config);
            while (true)
            {
                await HandleAsync(await listener.GetContextAsync(), service);
            }
        }

        /// <summary>
        /// Answers one SOAP 1.1 call: the SOAPAction names the operation, whose parameters are read
        /// from the body with DataContractSerializer. A fault goes back with HTTP 500.
        /// </summary>
        private static async Task HandleAsync(HttpListenerContext context, IShare3DPreviewService service)
        {
            var contract = typeof(IShare3DPreviewService);
            var ns = contract.GetCustomAttribute<ServiceContractAttribute>()!.Namespace;
            var action = context.Request.Headers["SOAPAction"]?.Trim('"') ?? "";
            Message reply;
            try
            {
                var method = contract.GetMethod(action.Substring(action.LastIndexOf('/') + 1))
                    ?? throw new FaultException($"Unknown action \"{action}\".");
                var parameters = method.GetParameters();
                var key = $"{contract.FullName}.{method.Name}({string.Join(",", parameters.Select(p => p.ParameterType.FullName))})";
                var invoker = DispatchOperationRuntimeHelpers.GetOperationInvoker(key)!;
                var inputs = invoker.AllocateInputs();

                using var request = Message.CreateMessage(XmlReader.Create(context.Request.InputStream), int.MaxValue, MessageVersion.Soap11);
                using var body = request.GetReaderAtBodyContents();
                body.ReadStartElement(method.Name, ns);
                for (var i = 0; i < parameters.Length; i++)
                {
                    inputs[i] = new DataContractSerializer(parameters[i].ParameterType, parameters[i].Name!, ns).ReadObject(body)!;
                }

                await invoker.InvokeAsync(service, inputs);
                reply = Message.CreateMessage(MessageVersion.Soap11, action + "Response", new XElement(XName.Get(method.Name + "Response", ns)).CreateReader());
            }
            catch (Exception ex)
            {
                // A typed fault carries its detail, which DataContractSerializer writes.
                var fault = ex as FaultException ?? new FaultException(ex.Message);
                var detail = fault.GetType().GetProperty("Detail")?.GetValue(fault);
                reply = detail == null
                    ? Message.CreateMessage(MessageVersion.Soap11, fault.Code, fault.Message, fault.Action)
                    : Message.CreateMessage(MessageVersion.Soap11, fault.Code, fault.Message, detail, fault.Action);
                context.Response.StatusCode = 500;
            }

            context.Response.ContentType = "text/xml; charset=utf-8";
            using (var writer = XmlDictionaryWriter.CreateTextWriter(context.Response.OutputStream))
            {
                // Over HTTP the action travels in the SOAPAction header, not in the envelope.
                reply.Headers.Action = null;
                reply.WriteMessage(writer);
            }

            context.Response.Close();
        }
    }
}
