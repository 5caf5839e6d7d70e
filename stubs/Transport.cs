// Stand-in for the cloud transport client library: its contracts, JSON helpers, cloud context
// and client, and the ("iikoTransport", "Call") operation that carries calls to the cloud
// configuration service.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Brarovo.Front.Api.iikoTransport.Contracts;
using Brarovo.Front.Api.iikoTransport.Contracts.Exceptions;
using iikoTransport.Utils;
using Newtonsoft.Json;

namespace Brarovo.Front.Api.iikoTransport.Contracts
{
    public class CallSettings
    {
        public CallSettings(Guid? correlationId, TimeSpan? timeout)
        {
            CorrelationId = correlationId;
            Timeout = timeout;
        }

        public Guid? CorrelationId { get; }

        public TimeSpan? Timeout { get; }
    }

    public class Request
    {
        public Request(CallSettings callSettings, string route, string body)
        {
            CallSettings = callSettings;
            Route = route;
            Body = body;
        }

        public CallSettings CallSettings { get; }

        public string Route { get; }

        public string Body { get; }
    }

    public class Response
    {
        public Response(string body, string exceptionType)
        {
            Body = body;
            ExceptionType = exceptionType;
        }

        public string Body { get; }

        public string ExceptionType { get; }
    }
}

namespace Brarovo.Front.Api.iikoTransport.Contracts.Exceptions
{
    public class ConnectionNotInitializedException : Exception
    {
        public ConnectionNotInitializedException(string message)
            : base(message)
        {
        }
    }

    public class ExchangeDisabledException : Exception
    {
        public ExchangeDisabledException(string message)
            : base(message)
        {
        }
    }
}

namespace iikoTransport.Utils
{
    public static class JsonExtensions
    {
        public static T FromJson<T>(this string json) => JsonConvert.DeserializeObject<T>(json);

        public static object FromJson(this string json, Type type) => JsonConvert.DeserializeObject(json, type);

        public static string ToJson(this object value) => JsonConvert.SerializeObject(value);
    }
}

namespace Brarovo.Front.Api.iikoTransport.Client
{
    /// <summary>
    /// Marks the assembly whose cloud services a CloudContext connects.
    /// </summary>
    public interface ICloudServiceFactory
    {
    }

    /// <summary>
    /// Marks a method that the cloud may call.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CloudOperationAttribute : Attribute
    {
    }

    /// <summary>
    /// Connects the cloud operations of a factory's assembly until disposed.
    /// </summary>
    public class CloudContext : IDisposable
    {
        private const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        private static readonly ConcurrentDictionary<CloudContext, List<(object Target, MethodInfo Method)>> Connected = new();

        internal static bool IsConnected => !Connected.IsEmpty;

        public void Register(ICloudServiceFactory factory)
        {
            Connected[this] = factory.GetType().Assembly.GetTypes()
                                     .SelectMany(type => type.GetMethods(AllMembers))
                                     .Where(method => method.IsDefined(typeof(CloudOperationAttribute)))
                                     .Select(method => (method.IsStatic ? null : GetService(method.DeclaringType), method))
                                     .ToList();
        }

        /// <summary>
        /// Calls every connected cloud operation of that name with the JSON body as its argument.
        /// </summary>
        internal static void Call(string operation, string body)
        {
            foreach (var (target, method) in Connected.Values.SelectMany(o => o).Where(o => o.Method.Name == operation).ToList())
            {
                method.Invoke(target, new[] { body.FromJson(method.GetParameters()[0].ParameterType) });
            }
        }

        public void Dispose() => Connected.TryRemove(this, out _);

        private static object GetService(Type type)
            => type.GetField("Instance", AllMembers)?.GetValue(null) ?? Activator.CreateInstance(type, true);
    }

    public class IikoTransportClient
    {
        public void CallIikoWeb<TRequest>(string route, TRequest request, CallSettings callSettings)
        {
            if (!CloudContext.IsConnected)
            {
                throw new ConnectionNotInitializedException("The transport client is not initialized.");
            }

            var operations = PluginContext.Operations;
            // In this stub the call never leaves the process: the host operation hands it straight
            // to the local configuration service, which keeps its state in cloud.json.
            var response = operations.CallExternalOperation<Request, Response>(
                0, "iikoTransport", "Call", new Request(callSettings, route, request.ToJson()), operations.GetHostTerminalsGroup().MainTerminal, null, null);
            if (string.IsNullOrEmpty(response.ExceptionType))
            {
                return;
            }

            var type = Type.GetType(response.ExceptionType);
            if (type != null && typeof(Exception).IsAssignableFrom(type))
            {
                throw (Exception)response.Body.FromJson(type);
            }

            throw new InvalidOperationException($"The cloud call failed: [ExceptionType: \"{response.ExceptionType}\", ExceptionBody: \"{response.Body}\"]");
        }
    }

    /// <summary>
    /// The transport's ("iikoTransport", "Call") operation of the host.
    /// </summary>
    internal static class TransportService
    {
        public static Response Call(Request request)
        {
            try
            {
                return CloudConfigurationService.Handle(request.Route, request.Body);
            }
            catch (Exception e)
            {
                // A failure of the service is reported under the service's own type name.
                return new Response(new { e.Message }.ToJson(), e.GetType().FullName);
            }
        }
    }
}
