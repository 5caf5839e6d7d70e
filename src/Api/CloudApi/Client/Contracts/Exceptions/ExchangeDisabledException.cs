namespace Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions
{
    /// <summary>
    /// Возникает при попытке выполнить запрос, когда каналы обмена масштаба Department отключены полностью
    /// </summary>
    public class ExchangeDisabledException : iikoTransport.Contracts.Exceptions.ExchangeDisabledException
    {
        /// <inheritdoc />
        public ExchangeDisabledException(string message)
            : base(message)
        {
        }
    }
}
