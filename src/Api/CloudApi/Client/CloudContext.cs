namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Cloud context
    /// </summary>
    internal class CloudContext : iikoTransport.Client.CloudContext
    {
    }
}
