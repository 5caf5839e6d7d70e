/*
 * Contract for creating a configuration service client asynchronously, with optional cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Brarovo.Front.ConfigManagement.Common
{
   public interface IConfigurationServiceClientFactory
   {
      Task<IConfigurationServiceClient> CreateClientAsync(CancellationToken token = default);
   }
}
