/*
 * Wraps the transport client's web call so that callers see CloudApi exception types instead of
 * iikoTransport ones. Errors that are not matched below propagate unchanged.
 */
using System;
using iikoTransport.Utils;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions;
using Brarovo.Front.Api.iikoTransport.Client;
using CallSettings = Brarovo.Front.Api.CloudApi.Client.Contracts.CallSettings;
using ConnectionNotInitializedException = Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions.ConnectionNotInitializedException;
using ExchangeDisabledException = Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions.ExchangeDisabledException;

namespace Brarovo.Front.Api.CloudApi.Client
{
    public class CloudApiClient : IikoTransportClient
    {
        public void CallWeb<TRequest>(string apiRoute, TRequest request, CallSettings callSettings = null)
            where TRequest : class
        {
            try
            {
                CallIikoWeb(apiRoute, request, callSettings);
            }
            catch (InvalidOperationException ex) when (ex.Message.Contains("ExceptionType: \"iikoTransport.ServiceClient.HttpUnsuccessfulStatusCodeException"))
            {
                // An HTTP failure arrives as an InvalidOperationException whose message ends in
                // the body text. For a message ending with ExceptionBody: "{"StatusCode":404}"],
                // the body starts after the pattern and stops two characters before the end, which
                // drops the closing quote and bracket. That text is then deserialized as the
                // thrown exception.
                const string pattern = "ExceptionBody: \"";
                // -1 if pattern don't enter into string
                var patternIndex = ex.Message.IndexOf(pattern, StringComparison.Ordinal);
                if (patternIndex < 0)
                {
                    // Without the pattern there is no body to extract, so the original exception
                    // is rethrown with its stack intact.
                    throw;
                }
                var startIndex = patternIndex + pattern.Length;
                const string endString = "\"]";
                throw ex.Message.Substring(startIndex, ex.Message.Length - startIndex - endString.Length)
                           .FromJson<HttpUnsuccessfulStatusCodeException>();
            }
            catch (iikoTransport.Contracts.Exceptions.ConnectionNotInitializedException ex)
            {
                // Only the message carries over to the CloudApi exception.
                throw new ConnectionNotInitializedException(ex.Message);
            }
            catch (iikoTransport.Contracts.Exceptions.ExchangeDisabledException ex)
            {
                throw new ExchangeDisabledException(ex.Message);
            }
        }
    }
}
