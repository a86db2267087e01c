using System;
using System.Net;

namespace zaltetro.Network
{
    /// <summary>
    /// Данные прокси-сервера для соединения с сетью. Пустой экземпляр (<c>new CProxyInfo()</c>) означает соединение без прокси.
    /// </summary>
    public class CProxyInfo
    {
        /// <summary>
        /// Адрес прокси-сервера
        /// </summary>
        public String Host { get; set; }

        /// <summary>
        /// Порт прокси-сервера
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// Имя пользователя для авторизации на прокси-сервере
        /// </summary>
        public String User { get; set; }

        /// <summary>
        /// Пароль для авторизации на прокси-сервере
        /// </summary>
        public String Password { get; set; }

        /// <summary>
        /// Прокси-сервер задан
        /// </summary>
        public bool IsNotNull { get { return !String.IsNullOrEmpty(Host); } }

        /// <summary>
        /// Прокси-сервер требует авторизации
        /// </summary>
        public bool HasAuth { get { return !String.IsNullOrEmpty(User); } }

        /// <summary>
        /// Прокси для запроса, либо null, если прокси не задан (соединение напрямую)
        /// </summary>
        public WebProxy ToWebProxy()
        {
            return IsNotNull ? new WebProxy(Host, Port) : null;
        }
    }
}
