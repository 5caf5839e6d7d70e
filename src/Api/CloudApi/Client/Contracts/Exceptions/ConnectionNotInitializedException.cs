namespace Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions
{
    /// <summary>
    /// Возникает при попытке выполнить пользовательский запрос, когда клиент не инициализирован
    /// </summary>
    public class ConnectionNotInitializedException : iikoTransport.Contracts.Exceptions.ConnectionNotInitializedException
    {
        /// <inheritdoc />
        public ConnectionNotInitializedException(string message)
            : base(message)
        {
        }
    }
}
