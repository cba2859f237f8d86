/*
 * Stand-in for the part of CoreWCF's dispatcher that src/ServiceModel/WcfServiceModel.cs uses: the
 * operation invoker interface and the registry that invokers are registered in and looked up from
 * by the operation's signature key.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace CoreWCF.Dispatcher
{
    public interface IOperationInvoker
    {
        object[] AllocateInputs();

        ValueTask<(object, object[])> InvokeAsync(object? instance, object[] inputs);
    }

    public static class DispatchOperationRuntimeHelpers
    {
        private static readonly ConcurrentDictionary<string, IOperationInvoker> _invokers = new();

        public static void RegisterOperationInvoker(string key, IOperationInvoker invoker) => _invokers[key] = invoker;

        public static IOperationInvoker? GetOperationInvoker(string key) => _invokers.TryGetValue(key, out var invoker) ? invoker : null;
    }
}
