/*
 * CloudApi request that hands its call settings, route and body straight to the iikoTransport
 * request base.
 */
namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
    public class Request : iikoTransport.Contracts.Request
    {
        public Request(CallSettings callSettings, string route, string body) : base(callSettings, route, body)
        {
        }
    }
}
