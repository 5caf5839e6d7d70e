// Stand-in for the point-of-sale front host that loads the plugins: its plugin context, operation
// service, terminals and exceptions. It holds no licence, so every licensed call is refused.
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;
using Brarovo.Front.Api.iikoTransport.Client;
using Brarovo.Front.Api.iikoTransport.Contracts;

namespace Brarovo.Front.Api
{
    public static class PluginContext
    {
        /// <summary>
        /// The host's data folder, holding plugins.json and cloud.json. While it is null the host
        /// has no main terminal and the transport's operation is not there.
        /// </summary>
        public static string DataFolder { get; set; }

        public static OperationService Operations { get; } = new OperationService();
    }

    public sealed class OperationService
    {
        private readonly Dictionary<(string Plugin, string Operation), Func<object, object>> operations = new()
        {
            [("iikoTransport", "Call")] = request => TransportService.Call((Request)request)
        };

        public ITerminalsGroup GetHostTerminalsGroup()
            => new TerminalsGroup(PluginContext.DataFolder == null ? null : new HostTerminal());

        public TResponse CallExternalOperation<TRequest, TResponse>(int licenseModuleId, string pluginName, string operationName, TRequest request, ITerminal terminal, object context, object state)
        {
            if (licenseModuleId != 0)
            {
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.AccessDenied, $"This host holds no licence for module {licenseModuleId}.");
            }

            if (PluginContext.DataFolder == null || !operations.TryGetValue((pluginName, operationName), out var operation))
            {
                throw new ExternalOperationFailedException($"Operation '{operationName}' of plugin '{pluginName}' is not available.");
            }

            // This stub registers only the transport's Call operation, so a call to an operation
            // of any other plugin fails as not available.
            return (TResponse)operation(request);
        }

        private sealed record TerminalsGroup(ITerminal MainTerminal) : ITerminalsGroup;

        private sealed class HostTerminal : ITerminal
        {
        }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ITerminal
    {
    }

    public interface ITerminalsGroup
    {
        ITerminal MainTerminal { get; }
    }
}

namespace Brarovo.Front.Api.Exceptions
{
    public enum ExternalOperationCallingExceptionReason
    {
        AccessDenied
    }

    public class ExternalOperationCallingException : Exception
    {
        public ExternalOperationCallingException(ExternalOperationCallingExceptionReason reason, string message)
            : base(message)
        {
            Reason = reason;
        }

        public ExternalOperationCallingExceptionReason Reason { get; }
    }

    public class ExternalOperationFailedException : Exception
    {
        public ExternalOperationFailedException(string message)
            : base(message)
        {
        }
    }
}
