namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>
    /// Marks the assembly whose cloud services a cloud context connects.
    /// </summary>
    public interface ICloudServiceFactory : iikoTransport.Client.ICloudServiceFactory
    {
    }
}
