/*
 * Checks CloudApiHelper.CallCloudConnector and CloudApiClient.CallWeb against the cloud store in
 * the test folder: a plain answer, answers that must become exceptions, and calls made before the
 * transport is connected. Error answers are expected as this assembly's exception types, with HTTP
 * failures carrying their status code and response body.
 */
using System;
using System.Net;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.CloudApi.Client.Contracts;
using Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions;
using Xunit;

namespace Brarovo.Front.Tests
{
    public class CloudApiTests : HostTest
    {
        /// <summary>
        /// The default body names a module id that is not a number.
        /// </summary>
        private static Request Request(string route, string body = "{\"ModuleId\":\"startup\"}")
            => new Request(new CallSettings(), route, body);

        [Fact]
        public void CallCloudConnectorFallsBackToLicenceZero()
        {
            var response = CloudApiHelper.CallCloudConnector(Request("/api/v1/front-plugins/get-settings"));

            Assert.Equal(string.Empty, response.Body);
            Assert.Null(response.ExceptionType);
        }

        [Fact]
        public void CallCloudConnectorTurnsErrorAnswersIntoExceptions()
        {
            var http = Assert.Throws<HttpUnsuccessfulStatusCodeException>(() => CloudApiHelper.CallCloudConnector(Request("/unknown")));
            Assert.Equal(HttpStatusCode.NotFound, http.StatusCode);
            Assert.Contains("/unknown", http.ResponseBody);

            // A body that is not JSON makes the service fail with its parser exception; the test
            // expects that type's name quoted in an InvalidOperationException message instead.
            var unknown = Assert.Throws<InvalidOperationException>(() => CloudApiHelper.CallCloudConnector(Request("/unknown", "not json")));
            Assert.Contains("ExceptionType: \"Newtonsoft.Json.JsonReaderException\"", unknown.Message);

            Assert.Throws<ArgumentNullException>(() => CloudApiHelper.CallCloudConnector(null));

            EditCloud(cloud => cloud["ExchangeDisabled"] = true);
            Assert.Throws<ExchangeDisabledException>(() => CloudApiHelper.CallCloudConnector(Request("/api/v1/front-plugins/get-settings")));
        }

        [Fact]
        public void CallWebThrowsThisAssemblysExceptions()
        {
            var client = new CloudApiClient();
            // No cloud context is registered yet, so the call is expected to fail before reaching
            // the service.
            Assert.Throws<ConnectionNotInitializedException>(() => client.CallWeb("/unknown", new { ModuleId = 1 }));

            // Registering any factory connects the transport until the context is disposed at the
            // end of the block.
            using (var context = new Api.iikoTransport.Client.CloudContext())
            {
                context.Register(new ServiceFactory());
                var http = Assert.Throws<HttpUnsuccessfulStatusCodeException>(() => client.CallWeb("/unknown", new { ModuleId = 1 }));
                Assert.Equal(HttpStatusCode.NotFound, http.StatusCode);
                Assert.Contains("/unknown", http.ResponseBody);

                EditCloud(cloud => cloud["ExchangeDisabled"] = true);
                Assert.Throws<ExchangeDisabledException>(() => client.CallWeb("/unknown", new { ModuleId = 1 }));
            }
        }

        private sealed class ServiceFactory : ICloudServiceFactory
        {
        }
    }
}
