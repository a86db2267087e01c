using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.IO;
using update;

namespace zaltetro.Network {
    /// <summary>
    /// CPage - старая версия реализации HTTP-клиента поверх PageNG.
    /// 
    /// NB: в стадии <b>ACTUALLY</b> deprecation.
    /// </summary>
    [Obsolete("Использовать PageNG")]
    public class CPage
    {
        /// <summary>
        /// Внутреннее хранилище PageNG
        /// </summary>
        public readonly PageNG Page;

        /// <summary>
        /// This is fixed at construction. Every Load, PostAndLoad and UploadFiles call targets this
        /// address, while ResponseURL may differ after redirects.
        /// </summary>
        public readonly Uri URL;

        /// <summary>
        /// Ответ сервера в текстовом представлении. Заполняется только после успешного вызова <see cref="Load(bool)"/>.
        /// </summary>
        public String Contents { get { return Page.Contents; } }
        /// <summary>
        /// Ответ сервера в бинарном представлении. Заполняется только после успешного вызова <see cref="Load(bool)"/>.
        /// </summary>
        public Byte[] ContentsBinary { get { return Page.ContentsBinary; } }


        /// <summary>
        /// Время выполнения последнего запроса.
        /// </summary>
        public TimeSpan LastResponseTime { get { return Page.LastResponseTime; } }

        /// <summary>
        /// Итоговый URL, с учетом переадресаций.
        /// </summary>
        public Uri ResponseURL { get { return Page.ResponseURL; } }

        /// <summary>
        /// Таймаут при выполнении запросов - максимальное время, которое мы ждем, прежде чем обрываем связь и бросаем исключение.
        /// </summary>
        public int TimeoutSeconds { get { return Page.TimeoutSeconds; } set { Page.TimeoutSeconds = value; } }

        /// <summary>
        /// Параметр, указывающий, нужно ли отслеживать переадресации. 
        /// </summary>
        public bool AutoRedirect { get { return Page.AutoRedirect; } set { Page.AutoRedirect = value; } }

        /// <summary>
        /// @copy PageNG.SavedCookies
        /// </summary>
        public CookieCollection SavedCookies { get { return Page.SavedCookies; } }

        /// <summary>
        /// Заголовок Referer
        /// </summary>
        public String Referer { get { return Page.Referer; } set { Page.Referer = value; } }

        /// <summary>
        /// Событие, вызываемое при получении значения размера содержимого ответа (<see cref="ContentsEstimatedSize"/>).
        /// </summary>
        public event EventHandler ContentsSizeEstimated;

        /// <summary>
        /// Событие, вызываемое при изменении текущего размера содержимого ответа (<see cref="ContentsProgressSize"/>).
        /// </summary>
        public event EventHandler ContentsProgressChanged;

        /// <summary>
        /// @copy PageNG.LastStatusOnEvent
        /// </summary>
        public CustomError LastStatusOnEvent { get { return Page.LastStatusOnEvent;  } }

        /// <summary>
        /// Внешние обертки для PageNG
        /// </summary>
        private CPage()
        { }

        /// <summary>
        /// Создать новый экземпляр соединения с веб-сервером 
        /// </summary>
        /// <param name="URL">Адрес страницы, которую мы хотим получить</param>
        /// <param name="parserUserAgent">User-Agent, под которым мы хотим себя идентифицировать</param>
        /// <param name="cookies2use">[optional] коллекция cookies, которые мы желаем использовать в начале соединения</param>
        /// <param name="forceIPv4EndPoint">[optional] IPv4 - конечная точка сетевого подключения (используемый IP адрес и порт)</param>
        public CPage(Uri URL, String parserUserAgent, CookieCollection cookies2use, IPEndPoint forceIPv4EndPoint) :
            this(URL, parserUserAgent, cookies2use, new CProxyInfo(), forceIPv4EndPoint, SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12)
        { }

        /// <summary>
        /// Создать новый экземпляр соединения с веб-сервером через заданный прокси-сервер
        /// </summary>
        /// <param name="URL">Адрес страницы, которую мы хотим получить</param>
        /// <param name="parserUserAgent">User-Agent, под которым мы хотим себя идентифицировать</param>
        /// <param name="cookies2use">[optional] коллекция cookies, которые мы желаем использовать в начале соединения</param>
        /// <param name="proxy2use">[optional] Класс с данными прокси-сервера, который мы желаем использовать для соединения с сетью</param>
        /// <param name="forceIPv4EndPoint">[optional] IPv4 - конечная точка сетевого подключения (используемый IP адрес и порт)</param>
        /// <param name="SecurityProtocol">[optional] Использовать для соединения указанные версии протоколов. Без этого аргумента, по умолчанию, пробует версии протоколов Tls | Tls11 | Tls12.</param>
        public CPage(Uri URL, String parserUserAgent, CookieCollection cookies2use, CProxyInfo proxy2use, IPEndPoint forceIPv4EndPoint, SecurityProtocolType SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12)
        {
            // The PageNG must exist before the event handlers below are attached to it.
            this.Page = new PageNG(parserUserAgent, cookies2use, proxy2use, forceIPv4EndPoint, SecurityProtocol);

            // пересылаем события внутреннего PageNG в события этого класса
            this.Page.ContentsSizeEstimated += new EventHandler(Page_ContentsSizeEstimated);
            // The handlers re-raise with this CPage as sender, so subscribers never see the inner
            // PageNG.
            this.Page.ContentsProgressChanged += new EventHandler(Page_ContentsProgressChanged);

            // Пусть такой и остается непривязанной к внутреннему PageNG объектом
            this.URL = URL;

            // ServicePointManager settings are static for the whole process. Every construction of
            // a CPage changes them for all HTTP requests in the application, and the most recently
            // constructed instance decides them. With Expect100Continue off, POST bodies are sent
            // at once instead of waiting for a 100-Continue reply.
            ServicePointManager.Expect100Continue = false;
            // This overwrites the protocol set chosen by any earlier CPage or other code.
            // Constructing a CPage with a narrower set narrows it for everyone.
            ServicePointManager.SecurityProtocol = SecurityProtocol;
        }

        /// <summary>
        /// Конвертация события из (типа) <c>Page</c> в тип класса, т.к. события - они, всета-таки, другие...
        /// </summary>
        private void Page_ContentsProgressChanged(object sender, EventArgs e)
        {
            // The event is raised only when something has subscribed. With no subscribers the
            // notification from PageNG is dropped.
            if (this.ContentsProgressChanged != null)
                this.ContentsProgressChanged(this, e);
        }

        /// <summary>
        /// Конвертация события из (типа) <c>Page</c> в тип класса, т.к. события - они, всета-таки, другие...
        /// </summary>
        private void Page_ContentsSizeEstimated(object sender, EventArgs e)
        {
            // The event is raised only when something has subscribed. With no subscribers the
            // notification from PageNG is dropped.
            if (this.ContentsSizeEstimated != null)
                this.ContentsSizeEstimated(this, e);
        }

        /// <summary>
        /// @see PageNG.ResponseHeaders
        /// </summary>
        public WebHeaderCollection ResponseHeaders { get { return Page.ResponseHeaders; } }

        /// <summary>
        /// @see PageNG.ResponseHTTPCode
        /// </summary>
        public HttpStatusCode ResponseHTTPCode { get { return Page.ResponseHTTPCode; } }

        /// <summary>
        /// @see PageNG.ResponseHTTPExplain
        /// </summary>
        public String ResponseHTTPExplain { get { return Page.ResponseHTTPExplain; } }

        /// <summary>
        /// Предположительный размер содержимого страницы.
        /// </summary>
        public long? ContentsEstimatedSize { get { return Page.ContentsEstimatedSize; } }

        /// <summary>
        /// Фактический размер в байтах полученных на данный момент данных
        /// </summary>
        public long ContentsProgressSize { get { return Page.ContentsProgressSize; } }

        /// <summary>
        /// Получить содержимое страницы с сервера <c>$URL</c>
        /// </summary>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError Load(bool fireEvents)
        {
            // Defaults: no size limit, UTF-8 decoding, no extra request headers.
            return Load(fireEvents, 0, Encoding.UTF8, null);
        }

        /// <summary>
        /// </summary>
        /// <seealso cref="Load(bool)"/>
        /// <param name="decode">Используемая кодировка текста в ответе сервера.</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError Load(bool fireEvents, Encoding decode)
        {
            // No size limit and no extra headers.
            return Load(fireEvents, 0, decode, null);
        }

        /// <summary>
        /// </summary>
        /// <seealso cref="Load(bool)"/>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError Load(bool fireEvents, Encoding decode, Dictionary<string, string> getHeaders)
        {
            // No size limit; the headers dictionary is passed through unchanged.
            return Load(fireEvents, 0, decode, getHeaders);
        }

        /// <summary>
        /// </summary>
        /// <seealso cref="Load(bool)"/>
        /// <param name="readLimitBytes">Максимальный размер ответа от сервера для принятия. <c>0</c> - отключить ограничения на размер ответа.</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError Load(bool fireEvents, int readLimitBytes, Dictionary<string, string> getHeaders)
        {
            // UTF-8 decoding is assumed.
            return Load(fireEvents, readLimitBytes, Encoding.UTF8, getHeaders);
        }

        /// <summary>
        /// </summary>
        /// <seealso cref="Load(bool)"/>
        /// <param name="readLimitBytes">Максимальный размер ответа от сервера для принятия. <c>0</c> - отключить ограничения на размер ответа.</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError Load(bool fireEvents, int readLimitBytes, Encoding decode) {
            // No extra request headers are sent.
            return Load(fireEvents, readLimitBytes, decode, null);
        }

        /// <summary>
        /// </summary>
        /// <seealso cref="Load(bool)"/>
        /// <param name="readLimitBytes">Максимальный размер ответа от сервера для принятия. <c>0</c> - отключить ограничения на размер ответа.</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError Load(bool fireEvents, int readLimitBytes, Encoding decode, Dictionary<string, string> getHeaders)
        {
            // A limit of zero or below becomes null, meaning no cap. For example 0 or -5 reads the
            // whole response, while 1024 passes a cap of 1024 bytes.
            return Page.GET(URL, getHeaders, (readLimitBytes <= 0 ? (int?) null : readLimitBytes), decode);
        }

        /// <summary>
        /// Размести POST-данные (пары ключ-значения) в содержимом запроса, загрузи ответ.
        /// </summary>
        /// <seealso cref="Load(bool)"/>
        /// <returns>Статус выполнения запроса</returns>
        /// <param name="postData">Пары ключ-значения для передачи серверу</param>
        public CustomError PostAndLoad(Hashtable postData, bool fireEvents)
        {
            // UTF-8 is used both to send the pairs and to decode the reply.
            return PostAndLoad(postData, fireEvents, Encoding.UTF8);
        }

        /// <param name="encode_n_decode">Используемая кодировка для кодирования/отправки параметров (пары ключ-значения)</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError PostAndLoad(Hashtable postData, bool fireEvents, Encoding encode_n_decode)
        {
            // The same encoding serves for the request body and for decoding the response.
            return PostAndLoad(postData, fireEvents, encode_n_decode, encode_n_decode);
        }

        /// <param name="encode">Используемая кодировка для кодирования/отправки параметров (пары ключ-значения)</param>
        /// <param name="decode">Основная кодировка для распознавания получаемой от удаленного сервера страницы.</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError PostAndLoad(Hashtable postData, bool fireEvents, Encoding encode, Encoding decode)
        {
            // Sent as an ordinary form post, not flagged as XMLHttpRequest.
            return PostAndLoad(postData, fireEvents, encode, decode, false);
        }
        /// <param name="encode">Используемая кодировка для кодирования/отправки параметров (пары ключ-значения)</param>
        /// <param name="decode">Основная кодировка для распознавания получаемой от удаленного сервера страницы.</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError PostAndLoad(Hashtable postData, bool fireEvents, Encoding encode, Encoding decode, bool isXMLHttpRequest)
        {
            // The loop puts "&" before every pair, including the first. For example {a:1, b:"x y"}
            // gives "&a=1&b=x%20y", with the pair order set by Hashtable enumeration. An empty
            // table gives an empty body.
            String postBody = "";
            // Every key must be a String or the cast throws. A null value throws at ToString().
            // Both key and value are percent-escaped, so the body is plain ASCII whatever encoding
            // is passed on.
            foreach (String key in postData.Keys)
                postBody += "&" + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(postData[key].ToString());

            // The form-encoded string goes through the same path as raw POST text.
            return PostAndLoad(postBody, fireEvents, encode, decode, isXMLHttpRequest);
        }

        /// <summary>
        /// Совершить POST-запрос по адресу <c>$URL</c>, передавая произвольный текст в качестве тела POST-запроса
        /// </summary>
        /// <param name="postText">Данные, которые мы отправляем серверу как тело запроса</param>
        /// <returns>Статус выполнения запроса</returns>
        public CustomError PostAndLoad(String postText, bool fireEvents)
        {
            // Raw text goes out as ASCII by default, unlike the Hashtable overloads, which default
            // to UTF-8. Text with non-ASCII characters needs an overload with an explicit
            // encoding.
            return PostAndLoad(postText, fireEvents, Encoding.ASCII, Encoding.UTF8);
        }

        /// <param name="encode_n_decode">Используемая кодировка для кодирования/отправки параметров (пары ключ-значения)</param>
        public CustomError PostAndLoad(String postText, bool fireEvents, Encoding encode_n_decode)
        {
            // The same encoding serves for the request body and for decoding the response.
            return PostAndLoad(postText, fireEvents, encode_n_decode, encode_n_decode);
        }

        /// <param name="encode">Используемая кодировка для кодирования/отправки параметров (пары ключ-значения)</param>
        /// <param name="decode">Основная кодировка для распознавания получаемой от удаленного сервера страницы.</param>
        public CustomError PostAndLoad(String postText, bool fireEvents, Encoding encode, Encoding decode)
        {
            // Sent as an ordinary POST, not flagged as XMLHttpRequest.
            return PostAndLoad(postText, fireEvents, encode, decode, false);
        }

        /// <param name="encode">Используемая кодировка для кодирования/отправки параметров (пары ключ-значения)</param>
        /// <param name="decode">Основная кодировка для распознавания получаемой от удаленного сервера страницы.</param>
        public CustomError PostAndLoad(String postText, bool fireEvents, Encoding encode, Encoding decode, bool isXMLHttpRequest)
        {
            return this.Page.POST(URL, postText, encode, decode, isXMLHttpRequest);
        }

        /// <summary>
        /// Загрузить некоторое кол-во файлов и выполнить многочастный POST запрос на заданный адрес данных
        /// </summary>
        public CustomError UploadFiles(IEnumerable<UploadFile> files, NameValueCollection values, Encoding outEncoding)
        {
            // The files go to the URL fixed at construction, not to a per-call address.
            return this.Page.UploadFiles(URL, files, values, outEncoding);
        }
        /// <summary>
        /// This is static, so an error can be explained without a CPage instance.
        /// </summary>
        public static string ExplainError(CustomError customError) {
            return PageNG.ExplainError(customError);
        }
    }


    /// <summary>
    /// Операции в рамках HTTP-клиента
    /// </summary>
    internal static class PageExtensions
    {
        /// <summary>
        /// Экспорт коллекций пар ключ-значение NameValueCollection в строку (находит применение при отладке модулей)
        /// </summary>
        public static string Dump(this NameValueCollection collection, string title)
        {
            // The readable debug format is always used here.
            return collection.Dump(false, title);
        }
        /// <summary> Экспорт коллекций пар ключ-значение NameValueCollection в строку (находит применение при отладке модулей) </summary>
        /// <param name="pureHTTPFormatting">формат дампа: если false - делаем форматированный, читаемый вывод коллекции для нужд отладки, иначе возвращаем голый HTTP-формат заголовка (x: xyx\r\nxx: yy\r\n)</param>
        public static string Dump(this NameValueCollection collection, bool pureHTTPFormatting)
        {
            // In readable format the title is empty, so the output starts with " (N шт.)".
            return collection.Dump(pureHTTPFormatting, "");
        }
        /// <summary>
        /// Экспорт коллекций пар ключ-значение NameValueCollection в строку (находит применение при отладке модулей)
        /// </summary>
        public static string Dump(this NameValueCollection collection, bool pureHTTPFormatting, string title)
        {
            // Readable format, e.g. title "H" with {A:1}: "H (1 шт.)\r\n`A`==`1`". HTTP format for
            // the same data: "A: 1\r\n".
            String buf = "";
            if (!pureHTTPFormatting)
                buf = title + " (" + collection.Keys.Count + " шт.)";
            // The readable form puts the line break before each pair, so there is no trailing
            // newline. The HTTP form ends every pair with "\r\n", including the last.
            if (!pureHTTPFormatting)
                foreach (string key in collection.Keys)
                    buf += "\r\n`" + key + "`==`" + collection[key] + "`";
            else
                foreach (string key in collection.Keys)
                    buf += key + ": " + collection[key] + "\r\n";
            // An empty collection gives "" in HTTP format and only the title with "(0 шт.)" in
            // readable format. A key with several values appears once, with its values joined by
            // the indexer.
            return buf;
        }
    }

    /// <summary>
    /// Ошибка переполнения буфера чтения тела ответа сервера
    /// </summary>
    class ReadBufferOverflowException : Exception
    {
        public ReadBufferOverflowException() { }
    }

	/// <summary>
	/// UploadFile is a struct, so copies share the same Stream reference. Reading from one copy
	/// advances the position seen by all of them.
	/// </summary>
	public struct UploadFile {
        /// <summary>
		/// Имя загружаемого файла
		/// </summary>
        public string Name { get; set; }
        /// <summary>
		/// Имя файла для передачи серверу
		/// </summary>
        public string Filename { get; set; }
        /// <summary>
		/// MIME-тип содержимого загружаемого файла
		/// </summary>
		public string ContentType { get; set; }
		/// <summary>
		/// Поток с содержимым отсылаемого файла
		/// </summary>
        public Stream Stream { get; set; }
	}
}
