/*
 * Sends CloudApi requests through the iikoTransport "Call" external operation on the main terminal
 * of the host terminals group. The reply either becomes a Response or is turned into an exception
 * and thrown. DeserializeException maps the reply's exception type name to a local exception type.
 * GetHttpException is the first check it makes.
 */
using System;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Exceptions;
using iikoTransport.Utils;
using ConnectionNotInitializedException = Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions.ConnectionNotInitializedException;
using ExchangeDisabledException = Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions.ExchangeDisabledException;
using ExternalOperationCallingException = Brarovo.Front.Api.Exceptions.ExternalOperationCallingException;

namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Доступ к cloud api
    /// </summary>
    public static class CloudApiHelper
    {
        private const int CloudApiConnectorLicense = 21035801;  // Only for communication with CloudApiConnector

        /// <summary>
        /// Calling CloudConnector. Firstly tries to call with oldest license module id. If the module id denied then try to call without license.
        /// </summary>
        public static Response CallCloudConnector(Request request)
        {
            if (request== null)
            {
                throw new ArgumentNullException(nameof(request));
            }
            // Both license attempts below use the same terminal, so it is looked up once.
            var mainTerminal = PluginContext.Operations.GetHostTerminalsGroup().MainTerminal;

            // Returns null only when the host denies access for the given module id, which lets
            // the caller try the next id. Any other failure propagates.
            Api.iikoTransport.Contracts.Response Call(int licenceModuleId)
            {
                try
                {
                    // Builds the transport contract from the CloudApi request, copying the
                    // correlation id, timeout, route and body.
                    var transportRequest = new Api.iikoTransport.Contracts.Request(new iikoTransport.Contracts.CallSettings(request.CallSettings.CorrelationId, request.CallSettings.Timeout), request.Route, request.Body);
                    return PluginContext.Operations.CallExternalOperation<Api.iikoTransport.Contracts.Request, Api.iikoTransport.Contracts.Response>(licenceModuleId, "iikoTransport", "Call", transportRequest, mainTerminal, null, null);
                }
                catch (ExternalOperationCallingException ex) when (ex.Reason== ExternalOperationCallingExceptionReason.AccessDenied)
                {
                }

                return null;
            }

            // Tries the fixed module id first, then 0. For example, if the first call is denied
            // and the second returns a reply, that reply is used. If both are denied, AccessDenied
            // is thrown with both ids in the message.
            var result =
                Call(CloudApiConnectorLicense) ?? 
                Call(0) ??
                throw new ExternalOperationCallingException(ExternalOperationCallingExceptionReason.AccessDenied, $"Unable to call CloudConnector with both 0 and {CloudApiConnectorLicense} license modules.");
            // A null or empty ExceptionType means success. Otherwise the exception built from the
            // reply is thrown here, because DeserializeException only returns it.
            return string.IsNullOrEmpty(result.ExceptionType) ? new Response(result.Body, result.ExceptionType) : throw DeserializeException(result);
        }

        /// <summary>
        /// Returns rather than throws the exception it rebuilds. It throws itself only when given a
        /// null reply or a null type name.
        /// </summary>
        private static Exception DeserializeException(Api.iikoTransport.Contracts.Response response)
        {
            if (response == null)
            {
                throw new ArgumentNullException(nameof(response));
            }

            if (response.ExceptionType == null)
            {
                throw new ArgumentNullException(nameof(response.ExceptionType));
            }

            var httpException = response.GetHttpException();
            if (httpException != null)
            {
                return httpException;
            }

            // Type.GetType returns null when the name cannot be resolved, and that falls to the
            // default branch.
            var exceptionType = Type.GetType(response.ExceptionType);
            Type targetExceptionType;
            // The two transport exception types are swapped for the CloudApi subclasses of the
            // same name. Any other resolved type that derives from Exception is used as is.
            // Everything else yields null.
            switch (exceptionType)
            {
                case var t when t == typeof(iikoTransport.Contracts.Exceptions.ConnectionNotInitializedException):
                    targetExceptionType = typeof(ConnectionNotInitializedException);
                    break;
                case var t when t == typeof(iikoTransport.Contracts.Exceptions.ExchangeDisabledException):
                    targetExceptionType = typeof(ExchangeDisabledException);
                    break;
                default:
                    targetExceptionType = exceptionType != null && typeof(Exception).IsAssignableFrom(exceptionType) ? exceptionType : null;
                    break;
            }

            // When no type was found, or the JSON body does not deserialize to an Exception, the
            // result is an InvalidOperationException. Its bracketed ExceptionType/ExceptionBody
            // text has the same shape that CloudApiClient.CallWeb parses.
            if (targetExceptionType == null || !(response.Body.FromJson(targetExceptionType) is Exception result))
                return new InvalidOperationException("Invalid target exception type name: [ExceptionType: \"" + response.ExceptionType + "\", ExceptionBody: \"" + response.Body + "\"]");
            return result;
        }

        /// <summary>
        /// Выдает исключение типа HttpUnsuccessfulStatusCodeException сконвертированное из исключения сервера
        /// </summary>
        public static HttpUnsuccessfulStatusCodeException GetHttpException(this Api.iikoTransport.Contracts.Response response)
        {
            // The comparison is an exact, case-sensitive match with the server's
            // assembly-qualified name. Any other type returns null, so callers go on with their
            // other checks.
            if (response.ExceptionType != HttpUnsuccessfulStatusCodeException.ServerClassName)
            {
                return null;
            }

            return response.Body.FromJson<HttpUnsuccessfulStatusCodeException>();
        }
    }
}
