using System;
using System.Net;

namespace Brarovo.Front.Api.CloudApi.Client.Contracts.Exceptions
{
    /// <summary>
    /// Исключение об изначально серверном исключении
    /// </summary>
    public class HttpUnsuccessfulStatusCodeException : Exception
    {
        /// <summary>
        /// Описание серверного класса
        /// </summary>
        public const string ServerClassName = "iikoTransport.ServiceClient.HttpUnsuccessfulStatusCodeException, iikoTransport.ServiceClient";

        /// <summary>
        /// Ctr
        /// </summary>
        public HttpUnsuccessfulStatusCodeException(string responseBody, HttpStatusCode statusCode)
        {
            // Both values are kept as given; the base exception message stays empty.
            ResponseBody = responseBody;
            StatusCode = statusCode;
        }

        /// <summary>
        /// Данные пришедшие на вход
        /// </summary>
        public string ResponseBody { get; }

        /// <summary>
        /// Код состояния
        /// </summary>
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Класс в строку
        /// </summary>
        public override string ToString()
        {
            // Gives the numeric code, its name and the body, e.g. "404 NotFound" followed by the
            // body.
            return $"{(int) StatusCode} {StatusCode} {ResponseBody}";
        }
    }
}
