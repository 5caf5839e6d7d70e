/*
 * Lets CloudApi callers pass an optional correlation id and timeout to the iikoTransport call
 * settings.
 */
using System;

namespace Brarovo.Front.Api.CloudApi.Client.Contracts
{
    public class CallSettings : iikoTransport.Contracts.CallSettings
    {
        public CallSettings(Guid? correlationId = null, TimeSpan? timeout = null) : base(correlationId, timeout)
        {
        }
    }
}
