/*
 * CloudApi response that carries a body and an optional exception type name to the transport base.
 */
namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
    public class Response : iikoTransport.Contracts.Response
    {
        public Response(string body, string exceptionType = null) : base(body, exceptionType)
        {
        }
    }
}
