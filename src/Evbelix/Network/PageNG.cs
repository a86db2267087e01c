/*
 * Fetches web pages and submits forms over HTTP with WebRequest/HttpWebRequest, storing the
 * outcome of each call on the instance instead of returning a response object. Every GET, POST and
 * upload path builds its request through CreateGETRequest, which applies the shared settings:
 * timeout, cookies, user agent, referer, proxy and an optional forced local IPv4 endpoint. POST
 * paths then pass through CreatePOSTRequest to switch the method and add form headers. Responses
 * are drained by ReadFully into ContentsBinary, decoded into Contents, and the status is mapped to
 * a CustomError through ExplainWebException. After a load, callers read Contents, ResponseHeaders,
 * SavedCookies or ResponseHTTPCode, or extract text and links with InnerText and GetAllLinks, all
 * of which work on the most recent Contents.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using update;

namespace zaltetro.Network
    {
    /// <summary>
    /// A single instance keeps only the results of its latest call: each load overwrites Contents,
    /// ContentsBinary, headers and status, so read those properties right after a call and before
    /// starting the next one.
    /// </summary>
    public class PageNG
        {
        /// <summary>
        /// Starting size of the ReadFully buffer (32 KiB). The buffer doubles each time it fills
        /// and more data follows, so a 100 000 byte body grows it 32768 → 65536 → 131072 before it
        /// is trimmed.
        /// </summary>
        private const int bufferReadDefaultSize = 32768;

        public class GetProgress
            {
            public GetProgress()
                {
                }
            }

        private class LoadedPage
            {
            public readonly string Contents;
            public readonly string ResponseContensType;
            public CookieCollection SavedCookies;
            public readonly byte[] ContentsBinary;

            public LoadedPage()
                {
                ResponseContensType = "";
                }

            public WebHeaderCollection ResponseHeaders { get; private set; }
            public Uri ResponseURL { get; private set; }
            public TimeSpan LastResponseTime { get; private set; }
            public bool IsLoaded { get; private set; }
            public CustomError LastStatusOnEvent { get; private set; }
            }

        /// <summary>
        /// Private copy of the caller's cookies, built in the constructor. Every request gets a new
        /// CookieContainer filled from this collection, so cookies received later land in
        /// SavedCookies but are not sent on following requests.
        /// </summary>
        private readonly CookieCollection cookies2use;
        /// <summary>
        /// When set, HTTP requests bind their local socket to this endpoint for IPv4 targets. IPv6
        /// targets get an unspecified IPv6 address instead (see CreateGETRequest).
        /// </summary>
        private IPEndPoint forceIPv4EndPoint;

        // information about loaded page
        public string ResponseContensType { get; private set; } = "";
        /// <summary>
        /// Sent as the Referer header only when it is non-blank after trimming; the empty default
        /// sends no Referer.
        /// </summary>
        public string Referer { get; set; } = "";

        // these are the properties We must set before loading any page
        public int TimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// Replaced on each successful HTTP GET or POST with the cookies of that response; guarded
        /// by a lock in the SavedCookies accessor.
        /// </summary>
        private CookieCollection _savedCookies = new CookieCollection();

        /// <summary>
        /// When this is null, CreateGETRequest sets request.Proxy to null, so requests go out
        /// directly. When it is not null, it is converted with ToWebProxy.
        /// </summary>
        private CProxyInfo proxy = new CProxyInfo();
        /// <summary>
        /// POST fills this from the status description whether or not the call succeeds. GET fills
        /// it only on its WebException path, either with the status description or, when there is
        /// no HTTP response, with the exception message.
        /// </summary>
        public string ResponseHTTPExplain { get; private set; } = "";

        /// <summary>
        /// Not used by callers; every public construction goes through the constructors that set
        /// the user agent and cookies.
        /// </summary>
        private PageNG()
            {
            }


        /// <summary>
        /// Passes a newly made CProxyInfo rather than null, so CreateGETRequest takes its proxy
        /// branch, and the default security protocol set is applied.
        /// </summary>
        public PageNG(string parserUserAgent, CookieCollection cookies2use, IPEndPoint forceIPv4EndPoint)
            : this(parserUserAgent, cookies2use, new CProxyInfo(), forceIPv4EndPoint)
            {
            }

        /// <summary>
        /// The SecurityProtocol argument is written to the process-wide ServicePointManager, so
        /// creating any PageNG changes the TLS/SSL versions for every WebRequest in the process,
        /// not just this instance's.
        /// </summary>
        public PageNG(string parserUserAgent, CookieCollection cookies2use, CProxyInfo proxy2use, IPEndPoint forceIPv4EndPoint,
            SecurityProtocolType SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12)
            {
            UserAgent = parserUserAgent;
            // Copying into a fresh collection means later changes to the caller's collection do
            // not reach this instance's requests; a null argument simply leaves it empty.
            this.cookies2use = new CookieCollection();
            if (cookies2use != null) this.cookies2use.Add(cookies2use);
            proxy = proxy2use;
            this.forceIPv4EndPoint = forceIPv4EndPoint;
            // Also global: turning off Expect: 100-continue makes POST bodies go out immediately,
            // without waiting for an interim 100 response first.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocol;
            }

        /// <summary>
        /// Set to true by successful GET and POST calls; nothing here ever sets it back to false,
        /// so it stays true after a later failure.
        /// </summary>
        public bool IsLoaded { get; private set; }


        public string Contents { get; private set; }
        public byte[] ContentsBinary { get; private set; }

        /// <summary>
        /// UTF-8, used by the overloads that take no encoding and for the form values and file
        /// headers written by UploadFiles.
        /// </summary>
        private Encoding defaultEncoding = Encoding.UTF8;

        // use GetContents to get contents with another encoding
        public string GetContents(Encoding encoding)
            {
            // Re-decodes the raw bytes of the last load with another encoding, without fetching
            // the page again. If nothing has loaded yet, ContentsBinary is null and GetString
            // throws.
            return encoding.GetString(ContentsBinary);
            }

        // loading info
        public TimeSpan LastResponseTime { get; private set; }
        public Uri ResponseURL { get; private set; }

        public string UserAgent { get; set; }
        public bool AutoRedirect { get; set; }
        public DecompressionMethods AutomaticDecompression { get; set; }

        /// <summary>
        /// Returns the cookies of the most recent successful HTTP response. The setter is private,
        /// so only the load methods replace it.
        /// </summary>
        public CookieCollection SavedCookies
            {
            get
                {
                lock (_savedCookies)
                    {
                    if (_savedCookies != null) return _savedCookies;
                    else return new CookieCollection();
                    }
                }
            private set
                {
                lock (_savedCookies)
                    {
                    _savedCookies = value;
                    }
                }
            }

        public CustomError LastStatusOnEvent { get; private set; }

        public bool IgnoreSSLTLSCertificateValidationErrors { get; set; }

        public WebHeaderCollection ResponseHeaders { get; private set; }
        public HttpStatusCode ResponseHTTPCode { get; private set; }

        public event EventHandler ContentsSizeEstimated;
        public event EventHandler ContentsProgressChanged;
        public long ContentsProgressSize { get; private set; }
        /// <summary>
        /// Starts at 0. GET sets it to the Content-Length, or to null when the server sends none
        /// (ContentLength is -1). POST only updates it when the length is positive, so it may still
        /// hold an earlier value.
        /// </summary>
        public long? ContentsEstimatedSize { get; private set; } = 0;

        /// <summary>
        /// Computed on every access from the current Contents by stripping tags and entities (see
        /// GetClearedInnerText); it needs a page to have been loaded.
        /// </summary>
        public string InnerText => GetClearedInnerText(Contents);

        #region Loading pages from website

        /// <summary>
        /// The string is parsed with new Uri, so a malformed address throws UriFormatException
        /// before any request is made.
        /// </summary>
        public CustomError GET(string url)
            {
            return GET(new Uri(url));
            }

        public CustomError GET(Uri url)
            {
            return GET(url, null, null, defaultEncoding);
            }

        public CustomError GET(Uri url, Encoding encodingResponse)
            {
            return GET(url, null, null, encodingResponse);
            }

        /// <summary>
        /// All GET overloads funnel into the five-argument form below. An absent readLimitBytes
        /// means no size limit, and an absent header dictionary means only the default headers.
        /// </summary>
        public CustomError GET(Uri url, Encoding encodingResponse, Dictionary<string, string> getHeaders)
            {
            return GET(url, getHeaders, null, encodingResponse);
            }
        public CustomError GET(Uri url, int readLimitBytes, Dictionary<string, string> getHeaders)
            {
            return GET(url, getHeaders, readLimitBytes, defaultEncoding);
            }

        public CustomError GET(Uri url, int readLimitBytes, Encoding encodingResponse)
            {
            return GET(url, null, readLimitBytes, encodingResponse);
            }
        /// <summary>
        /// request page using GET method
        /// </summary>
        /// <param name="url"></param>
        /// <param name="getHeaders">
        /// Some known headers will be replaced instead of added: Accept, User-Agent
        /// </param>
        /// <param name="encodingResponse"></param>
        /// <returns></returns>

        public CustomError GET(Uri url, Dictionary<string, string> getHeaders, int? readLimitBytes, Encoding encodingResponse)
            {
            return GET(url, getHeaders, readLimitBytes, encodingResponse, null);
            }

        /// <summary>
        /// progress receives plain-text stage messages and byte counts during the read; pass null
        /// to skip reporting.
        /// </summary>
        public CustomError GET(Uri url, Dictionary<string, string> getHeaders, int? readLimitBytes, Encoding encodingResponse, IProgress<string> progress)
            {


            return GET_staticPrototype(url, getHeaders, readLimitBytes, encodingResponse, progress);
            }
        /// <summary>
        /// Returns the resulting CustomError and keeps it in LastStatusOnEvent. Unlike POST, known
        /// failures (WebException, IOException, NotSupportedException, OutOfMemoryException,
        /// read-limit overflow) are reported through the return value and are not thrown.
        /// </summary>
        public CustomError GET_staticPrototype(Uri url, Dictionary<string, string> getHeaders, int? readLimitBytes, Encoding encodingResponse, IProgress<string> progress)
            {

            // Cleared first so that a failed load leaves Contents as an empty string rather than
            // the previous page's text.
            Contents = "";
            DateTime startGetTimestamp = DateTime.Now;
            WebResponse response = null;

            try
                {
                // The inner try lets HTTP error responses be read like normal pages. Only failures
                // with no usable HTTP response, or 407/403 statuses, reach the outer WebException
                // handler.
                try
                    {
                    WebRequest request = CreateGETRequest(url, getHeaders);
                    LogPacket(request);

                    response = request.GetResponse();

                    progress?.Report("Получили ответ");
                    ResponseContensType = response.ContentType;



                    }
                catch (WebException weex)
                    {

                    // Example: a 404 page has an HttpWebResponse, so it is not rethrown. Its body
                    // is read, LastStatusOnEvent becomes None and ResponseHTTPCode becomes
                    // NotFound, so callers must check ResponseHTTPCode to tell error pages from
                    // normal ones. A non-HTTP response becomes null here and is rethrown.
                    response = weex.Response as HttpWebResponse;

                    if (response == null || (response is HttpWebResponse && ((response as HttpWebResponse).StatusCode == HttpStatusCode.ProxyAuthenticationRequired ||
                                                                                    (response as HttpWebResponse).StatusCode == HttpStatusCode.Forbidden)))
                        {
                        throw;
                        }
                    }

                Stream responseStream = response.GetResponseStream();

                // ContentLength is -1 when the server gives no length, and 0 for an empty body;
                // both cases leave the estimate as null and raise no ContentsSizeEstimated event.
                if (response.ContentLength > 0)
                    {
                    ContentsEstimatedSize = response.ContentLength;
                    ContentsSizeEstimated?.Invoke(this, new EventArgs());
                    }
                else ContentsEstimatedSize = null;

                // Progress<long> posts its handler to the synchronization context captured here,
                // or to the thread pool if there is none. The byte-count messages it relays can
                // therefore arrive on another thread, and after ReadFully has already returned.
                Progress <long> pg = new Progress<long>();
                pg.ProgressChanged += (object sender, long e) =>
                {
                    progress?.Report(string.Format("Прочитали {0} из {1} байт", e, (ContentsEstimatedSize.HasValue ? ContentsEstimatedSize.Value.ToString() : "?")));
                };

                progress?.Report("Начали читать поток");
                // With a limit, ReadFully throws ReadBufferOverflowException as soon as the bytes
                // read exceed it. That skips the rest of this block, so ContentsBinary and the
                // headers keep the previous load's values.
                ContentsBinary = ReadFully(responseStream, readLimitBytes
                    , null,
                    pg
                    );
                progress?.Report("Закончили читать поток");

                // Copied into a new collection so the headers stay available after the response is
                // closed below.
                ResponseHeaders = new WebHeaderCollection();
                ResponseHeaders.Add(response.Headers);

                ResponseURL = response.ResponseUri;

                // Decoded with the caller's encoding, whatever charset the Content-Type header
                // names.
                Contents = encodingResponse.GetString(ContentsBinary);

                // берём куки из этого запроса
                responseStream.Close();
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);

                // Cookies and status code exist only on HTTP responses; for other WebResponse
                // types both keep their earlier values.
                if (response is HttpWebResponse)
                    {
                    SavedCookies = (response as HttpWebResponse).Cookies;
                    ResponseHTTPCode = (response as HttpWebResponse).StatusCode;
                    }
                response.Close();
                IsLoaded = true;
                LastStatusOnEvent = CustomError.None;

                LogPacket(response, ContentsBinary);

                }
            catch (ReadBufferOverflowException bex)
                {
                // Reached when the readLimitBytes cap was exceeded. Contents stays empty while
                // ContentsBinary still holds the previous load.
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                LastStatusOnEvent = CustomError.ReadBufferOverflowException;
                LogPacket(bex);
                }
            catch (WebException exc)
                {
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                // The WebException is converted to a CustomError and returned; nothing is rethrown
                // on this path.
                LastStatusOnEvent = ExplainWebException(exc);

                if (exc.Response is HttpWebResponse)
                    {
                    ResponseHTTPCode = (exc.Response as HttpWebResponse).StatusCode;
                    ResponseHTTPExplain = (exc.Response as HttpWebResponse).StatusDescription;
                    }
                else ResponseHTTPExplain = exc.Message;

                LogPacket(exc);
                }
            catch (IOException ex)
                {
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                LastStatusOnEvent = CustomError.FailedToLoadPage;
                LogPacket(ex);
                }
            catch (NotSupportedException ex)
                {
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                LastStatusOnEvent = CustomError.UnknownExceptionThrown;
                LogPacket(ex);
                }
            catch (OutOfMemoryException oex)
                {
                // Only GET handles OutOfMemoryException. A huge body read without a limit reports
                // OutOfMemory here, but the same failure in POST or UploadFiles propagates.
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                LastStatusOnEvent = CustomError.OutOfMemory;
                LogPacket(oex);
                }
            catch (Exception exUnhandled)
                {
                // Any other exception is rethrown. One example is the ArgumentException ReadFully
                // raises for a readLimitBytes below 1.
                LogPacket(exUnhandled);
                throw;
                }
            finally
                {
                // Closes the response on every exit path. After the success path it was already
                // closed once, and in the rethrown-403/407 case response holds the error response.
                response?.Close();
                }

            return LastStatusOnEvent;
            }

        #endregion

        #region POST data

        /// <summary>
        /// Builds an urlencoded body with a leading separator. For example, { a: "1", b: "x y" }
        /// gives "&amp;a=1&amp;b=x%20y". The POST method that sends it trims the leading '&amp;'.
        /// An empty dictionary gives "".
        /// </summary>
        private string formatPostOldschool(Dictionary<string, string> postData)
            {
            string postDataText = "";

            foreach (string key in postData.Keys)
                {
                postDataText += string.Format("&{0}={1}", Uri.EscapeDataString(key), Uri.EscapeDataString(postData[key]));
                }
            return postDataText;
            }

        /// <summary>
        /// sample usage:
        /// var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x", System.Globalization.NumberFormatInfo.InvariantInfo);
        /// var postData = FormatPostMultipart(new Dictionary<string, string>() { { "foo", "bar" } }, boundary);

        /// var request = (HttpWebRequest)WebRequest.Create(uri);
        /// request.ContentType = "multipart/form-data; boundary=" + boundary;
        /// </summary>
        /// <param name="boundary"></param>
        /// <returns></returns>
        private string formatPostMultipart(Dictionary<string, string> postData, string boundary)
            {
            // based on: https://stackoverflow.com/questions/6377320/how-to-post-http-multipart-request-with-c-sharp

            return formatPostMultipart(
                postData.Aggregate(new NameValueCollection(),
                (seed, current) => { seed.Add(current.Key, current.Value); return seed;
                        }),
                boundary);
            }
        /// <summary>
        /// For { foo: "bar" } and boundary B, this produces "--B", the line "Content-Disposition:
        /// form-data; name=\"foo\"", a blank line, "bar", then the closing "--B--", with
        /// Environment.NewLine as the line ending. Values are written unescaped.
        /// </summary>
        private string formatPostMultipart(NameValueCollection values, string boundary)
            {
            // based on: https://stackoverflow.com/questions/6377320/how-to-post-http-multipart-request-with-c-sharp

            string requestData = "";

            // Prepare the form values that will be posted.
            foreach (string key in values.Keys)
                {
                requestData += "--" + boundary + Environment.NewLine;
                requestData += string.Format("Content-Disposition: form-data; name=\"{0}\"{1}" + "{1}", key, Environment.NewLine);
                requestData += values[key] + Environment.NewLine;
                }
            // The closing delimiter is the boundary with "--" on both sides and no trailing
            // newline.
            requestData += "--" + boundary + "--";
            return requestData;
            }

        public CustomError POST(Uri url, Dictionary<string, string> postData)
            {
            return POST(url, postData, defaultEncoding);
            }

        public CustomError POST(Uri url, Dictionary<string, string> postData, Encoding enc)
            {
            return POST(url, postData, enc, enc);
            }

        public CustomError POST(Uri url, Dictionary<string, string> postData, Encoding enc, Encoding decode)
            {
            return POST(url, postData, enc, decode, false);
            }

        public CustomError POST(Uri url, IEnumerable<KeyValuePair<string, string>> postData, Encoding encodingRequest, Encoding encodingResponse,
            bool isXMLHttpRequest)
            {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            foreach (KeyValuePair<string, string> kvp in postData)
                {
                dict[kvp.Key] = kvp.Value;
                }

            return POST(url, dict, encodingRequest, encodingResponse, isXMLHttpRequest);
            }


        /// <summary>
        /// Dictionary data is always sent urlencoded, with the Content-Type set by
        /// CreatePOSTRequest.
        /// </summary>
        public CustomError POST(Uri url, Dictionary<string, string> postData, Encoding encodingRequest, Encoding encodingResponse, bool isXMLHttpRequest)
            {
            string postText = formatPostOldschool(postData);

            return POST(url, postText, encodingRequest, encodingResponse, isXMLHttpRequest);
            }

        /// <summary>
        /// The boundary is dashes followed by the current tick count in hex, so it changes with
        /// every call. It is placed bare in the Content-Type header and with a "--" prefix in the
        /// body.
        /// </summary>
        public CustomError POSTMultipart(Uri url, Dictionary<string, string> postData, bool isXMLHttpRequest,
            NameValueCollection headers)
            {
            // based on: https://stackoverflow.com/questions/6377320/how-to-post-http-multipart-request-with-c-sharp
            var boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x", System.Globalization.NumberFormatInfo.InvariantInfo);

            var postData2send = formatPostMultipart(postData, boundary);

            string contentType = "multipart/form-data; boundary=" + boundary;



            // Passing contentType replaces the application/x-www-form-urlencoded type that
            // CreatePOSTRequest sets. The body is encoded in UTF-8 and its byte length becomes
            // Content-Length.
            return POST(url, postData2send, defaultEncoding, defaultEncoding, isXMLHttpRequest, contentType, headers);


            }


        public CustomError POST(Uri url, string postText, Encoding encodingRequest, Encoding encodingResponse, bool isXMLHttpRequest)
            {
            return POST(url, postText, encodingRequest, encodingResponse, isXMLHttpRequest, null);
            }
        public CustomError POST(Uri url, string postText, Encoding encodingRequest, Encoding encodingResponse, bool isXMLHttpRequest, string contentType)
            {
            return POST(url, postText, encodingRequest, encodingResponse, isXMLHttpRequest, contentType, null);
            }
        /// <summary>
        /// Unlike GET, every failure is rethrown after LastStatusOnEvent, ResponseHTTPCode and the
        /// timing have been updated, so callers must catch exceptions. The return value is only
        /// reached on success.
        /// </summary>
        public CustomError POST(Uri url, string postText, Encoding encodingRequest, Encoding encodingResponse, bool isXMLHttpRequest,
            string contentType, NameValueCollection headers)
            {
            Contents = "";

            DateTime startGetTimestamp = DateTime.Now;
            HttpWebResponse response = null;

            try
                {
                //fields in the field name object is separated with & sign
                if (postText.StartsWith("&")) postText = postText.TrimStart('&');

                // Content-Length is the encoded byte count, not the character count. For example,
                // "x=я" in UTF-8 is 4 bytes, so the two must be computed from the same encoding.
                byte[] postDataBytes = encodingRequest.GetBytes(postText);

                WebRequest request = CreatePOSTRequest(url, postDataBytes.Length, isXMLHttpRequest, headers);
                // Applied after CreatePOSTRequest so that a caller-supplied type (the multipart
                // one, for example) wins over the form default.
                if (contentType != null) request.ContentType = contentType;


                Stream responseStream;

                // The body has to be written and its stream disposed before GetResponse sends the
                // request.
                using (Stream requestStream = request.GetRequestStream())
                    {
                    requestStream.Write(postDataBytes, 0, postDataBytes.Length);
                    }

                LogPacket(request, postDataBytes);
                // The cast assumes an HTTP or HTTPS URL; other schemes throw InvalidCastException,
                // which the last catch rethrows.
                response = (HttpWebResponse)request.GetResponse();

                ResponseContensType = response.ContentType;

                responseStream = response.GetResponseStream();

                if (response.ContentLength > 0)
                    {
                    ContentsEstimatedSize = response.ContentLength;
                    ContentsSizeEstimated?.Invoke(this, new EventArgs());
                    }

                // POST reads without a size limit and without a progress object; only the
                // ContentsProgressChanged event reports bytes.
                ContentsBinary = ReadFully(responseStream);

                ResponseHeaders = new WebHeaderCollection();
                ResponseHeaders.Add(response.Headers);
                ResponseURL = response.ResponseUri;
                if (response != null)
                    {
                    ResponseHTTPCode = response.StatusCode;
                    ResponseHTTPExplain = response.StatusDescription;
                    }

                Contents = encodingResponse.GetString(ContentsBinary);

                // Replaces the saved cookies with those of this response only, not merged with
                // earlier ones.
                SavedCookies = response.Cookies;

                responseStream.Close();
                response.Close();

                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                IsLoaded = true;
                LastStatusOnEvent = CustomError.None;
                LogPacket(response, ContentsBinary);
                }
            catch (WebException exc)
                {
                // For an HTTP error status, the handler still captures the code, description,
                // final URL and error body into Contents before rethrowing. Callers that catch can
                // inspect the server's error page.
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                LastStatusOnEvent = ExplainWebException(exc);

                if (exc.Response is HttpWebResponse)
                    {
                    ResponseHTTPCode = (exc.Response as HttpWebResponse).StatusCode;
                    ResponseHTTPExplain = (exc.Response as HttpWebResponse).StatusDescription;

                    ResponseURL = (exc.Response as HttpWebResponse).ResponseUri;

                    // Failure to read the error body is ignored so that the original WebException
                    // is the one rethrown.
                    try
                        {
                        ContentsBinary = ReadFully(exc.Response.GetResponseStream());
                        Contents = encodingResponse.GetString(ContentsBinary);
                        }
                    catch (Exception)
                        {

                        }
                    exc.Response.Close();
                    }

                LogPacket(exc);
                throw;
                }
            catch (IOException ex)
                {
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                LastStatusOnEvent = CustomError.FailedToLoadPage;
                LogPacket(ex);
                // The status is recorded and the exception is then rethrown, as for every failure
                // in POST.
                throw;
                }
            catch (NotSupportedException ex)
                {
                LastResponseTime = DateTime.Now.Subtract(startGetTimestamp);
                LastStatusOnEvent = CustomError.UnknownExceptionThrown;
                LogPacket(ex);
                throw;
                }
            catch (Exception exUnhandled)
                {
                LogPacket(exUnhandled);
                throw;
                }
            finally
                {
                response?.Close();
                }

            return LastStatusOnEvent;
            }

        #endregion

        #region Using 'multipart/form-data' POST method

        /// <summary>
        /// uploads files and form values using 'multipart/form-data' POST method
        /// </summary>
        /// <param name="url"></param>
        /// <param name="values"></param>
        /// <param name="files"></param>
        /// <param name="outEncoding"></param>
        /// <returns></returns>
        public CustomError UploadFiles(Uri url, IEnumerable<UploadFile> files, NameValueCollection values, Encoding outEncoding)
            {
            // Writes a multipart body straight to the request stream: each form value first, then
            // each file, then the closing boundary. It returns the mapped status instead of
            // throwing for WebException, IOException and NotSupportedException.
            try
                {
                LastStatusOnEvent = CustomError.None;

                // Built through the GET factory so that cookies, proxy, timeouts and headers match
                // the other calls; only the method is switched. The as-cast gives null for
                // non-HTTP URLs.
                HttpWebRequest request = CreateGETRequest(url) as HttpWebRequest;
                request.Method = "POST";

                string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x", System.Globalization.NumberFormatInfo.InvariantInfo);
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                // The header carries the bare boundary; each part in the body must start with "--"
                // plus that boundary, so the prefix is added only after ContentType has been set.
                boundary = "--" + boundary;
                LogPacket(request, new byte[3]);
                using (Stream requestStream = request.GetRequestStream())
                    {
                    //write values
                    foreach (string key in values.Keys)
                        {
                        byte[] formitembytes = Encoding.ASCII.GetBytes(boundary + Environment.NewLine);
                        requestStream.Write(formitembytes, 0, formitembytes.Length);
                        formitembytes = Encoding.ASCII.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"{1}{1}",
                                            key, Environment.NewLine));

                        requestStream.Write(formitembytes, 0, formitembytes.Length);
                        // Field names and part headers are ASCII, but values are UTF-8, so
                        // non-ASCII text in values is kept.
                        formitembytes = defaultEncoding.GetBytes(values[key] + Environment.NewLine);
                        requestStream.Write(formitembytes, 0, formitembytes.Length);
                        }

                    //write all files
                    foreach (UploadFile file in files)
                        {
                        byte[] filebytes = Encoding.ASCII.GetBytes(boundary + Environment.NewLine);
                        requestStream.Write(filebytes, 0, filebytes.Length);

                        // The filename header is encoded as UTF-8 rather than ASCII, so non-ASCII
                        // file names keep their characters.
                        filebytes = defaultEncoding.GetBytes(string.Format("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"{2}",
                                            file.Name, file.Filename, Environment.NewLine));

                        requestStream.Write(filebytes, 0, filebytes.Length);
                        filebytes = Encoding.ASCII.GetBytes(string.Format("Content-Type: {0}{1}{1}", file.ContentType, Environment.NewLine));

                        requestStream.Write(filebytes, 0, filebytes.Length);
                        // Copies from the file stream's current position to its end. The stream is
                        // not rewound or disposed here, so its owner must position and close it.
                        file.Stream.CopyTo(requestStream);
                        filebytes = Encoding.ASCII.GetBytes(Environment.NewLine);
                        requestStream.Write(filebytes, 0, filebytes.Length);
                        }

                    //write end
                    byte[] endbytes = Encoding.ASCII.GetBytes(boundary + "--");
                    // Closing delimiter, the boundary followed by "--". Any data after it would be
                    // ignored by multipart parsers.
                    requestStream.Write(endbytes, 0, endbytes.Length);
                    }

                // The whole response is buffered in memory with no limit. ResponseHTTPCode,
                // SavedCookies, ResponseHeaders and IsLoaded are not updated by uploads.
                using (HttpWebResponse httpResponse = request.GetResponse() as HttpWebResponse)
                    {
                    using (Stream responseStream = httpResponse.GetResponseStream())
                        {
                        using (MemoryStream memStream = new MemoryStream())
                            {
                            ResponseContensType = httpResponse.ContentType;
                            responseStream.CopyTo(memStream);
                            ContentsBinary = memStream.ToArray();
                            Contents = outEncoding.GetString(ContentsBinary);
                            }
                        }
                    LogPacket(httpResponse, ContentsBinary);
                    }
                }
            catch (WebException exc)
                {
                // The error response is closed without reading its body, so Contents keeps
                // whatever the previous call left.
                LastStatusOnEvent = ExplainWebException(exc);
                exc.Response?.Close();
                LogPacket(exc);
                }
            catch (IOException ex)
                {
                LastStatusOnEvent = CustomError.FailedToLoadPage;
                LogPacket(ex);
                }
            catch (NotSupportedException ex)
                {
                LastStatusOnEvent = CustomError.UnknownExceptionThrown;
                LogPacket(ex);
                }
            catch (Exception exUnhandled)
                {
                LogPacket(exUnhandled);
                throw;
                }

            return LastStatusOnEvent;
            }
        #endregion

        #region Fabric parts for Get/Post requests

        private WebRequest CreateGETRequest(Uri URL)
            {
            return CreateGETRequest(URL, null);
            }
        /// <summary>
        /// Common factory for every request. The timeout, cookies, User-Agent, default Accept,
        /// Referer, redirect and decompression settings, the optional IPv4 binding, Accept-Language
        /// and the proxy are all set here.
        /// </summary>
        private WebRequest CreateGETRequest(Uri URL, Dictionary<string, string> getHeaders)
            {
            WebRequest request = WebRequest.Create(URL);


            request.Method = "GET";
            // request.Timeout is in milliseconds; the default 30 s becomes 30000.
            request.Timeout = TimeoutSeconds * 1000;

            if (request is HttpWebRequest)
                {
                var httprq = request as HttpWebRequest;

                if (forceIPv4EndPoint != null)
                    {
                    // ServicePoints are shared per host by ServicePointManager, so this delegate
                    // stays in effect for later requests to the same host. For IPv6 targets it
                    // returns IPv6Any with port 0, letting the system pick the local address and
                    // port.
                    httprq.ServicePoint.BindIPEndPointDelegate = new BindIPEndPoint((ServicePoint servicePoint, IPEndPoint remoteEndPoint, int retryCount) =>
                    {
                        if (remoteEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                            {
                            return new IPEndPoint(IPAddress.IPv6Any, 0);
                            }
                        else return forceIPv4EndPoint;
                    });
                    }

                if (IgnoreSSLTLSCertificateValidationErrors)
                    {
                    httprq.ServerCertificateValidationCallback += (object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
                    {
                        return true; // **** Always accept
                    };
                    }

                // The same limit applies to each read and write on the response and request
                // streams, so a slow body can time out after the connection succeeded.
                httprq.ReadWriteTimeout = request.Timeout;
                httprq.CookieContainer = new CookieContainer();
                httprq.CookieContainer.Add(cookies2use);
                httprq.UserAgent = UserAgent;
                // This default Accept value is replaced, not merged, when getHeaders contains an
                // "accept" key.
                httprq.Accept = "text/html, application/xml;q=0.9, application/xhtml+xml, image/png, image/jpeg, image/gif, image/x-xbitmap, */*;q=0.1";
                httprq.AllowAutoRedirect = AutoRedirect;
                httprq.AutomaticDecompression = AutomaticDecompression;

                if (Referer.Trim().Length > 0)
                    {
                    httprq.Referer = Referer;
                    }


                if (getHeaders != null)
                    {
                    // Keys are compared case-insensitively for Accept and User-Agent, which are
                    // set through properties. Every other key is appended through Headers.Add.
                    foreach (string key in getHeaders.Keys)
                        {
                        if (key.ToLower() == "accept") httprq.Accept = getHeaders[key];
                        else if (key.ToLower() == "user-agent") httprq.UserAgent = getHeaders[key];

                        else request.Headers.Add(key, getHeaders[key]);
                        }
                    }

                }

            // Added to every request, including POSTs and uploads, since they are built by this
            // method.
            request.Headers.Add("Accept-Language", "ru-en");

            if (proxy != null)
                {
                if (proxy.IsNotNull && proxy.HasAuth)
                    {
                    // Basic proxy credentials are sent as Base64 of "user:password" in ASCII; the
                    // header is added only when the proxy info reports both a value and
                    // credentials.
                    request.Headers.Add("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(proxy.User + ":" + proxy.Password)));
                    }
                request.Proxy = proxy.ToWebProxy();
                }
            else
                {
                request.Proxy = null;
                }

            return request;
            }


        private WebRequest CreatePOSTRequest(Uri URL, int postDataSize, bool isXMLHttpRequest)
            {
            return CreatePOSTRequest(URL, postDataSize, isXMLHttpRequest, null);
            }

        /// <summary>
        /// Builds on CreateGETRequest, so POSTs share its cookies, proxy, timeouts and headers.
        /// Content-Length must equal the number of body bytes later written to the request stream.
        /// </summary>
        private WebRequest CreatePOSTRequest(Uri URL, int postDataSize, bool isXMLHttpRequest, NameValueCollection postHeaders)
            {
            var request = CreateGETRequest(URL);

            //set additional HTTP headers
            request.Method = "POST";
            // The form default; POST overloads that pass contentType overwrite it afterwards.
            request.ContentType = "application/x-www-form-urlencoded";

            //set content-length
            request.ContentLength = postDataSize;
            //if we need to use and XMLHTTPRequest (i.e. for AJAX pages)
            if (isXMLHttpRequest) request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            // Extra headers are added after X-Requested-With. A header named the same is appended,
            // not replaced.
            if (postHeaders != null)
                {
                foreach (string headertitle in postHeaders.Keys)
                    {
                    request.Headers.Add(headertitle, postHeaders[headertitle]);
                    }
                }
            return request;
            }

        /// <summary>
        /// Turns a WebException into the CustomError codes shown by ExplainError. HTTP status codes
        /// are mapped only for ProtocolError; all other WebExceptionStatus values map by transport
        /// failure type, with UnknownExceptionThrown as the fallback.
        /// </summary>
        private CustomError ExplainWebException(WebException exc)
            {
            switch (exc.Status)
                {
                case WebExceptionStatus.ProtocolError:
                    // Example: a 401 response gives AuthentificationFailure and a 502 gives
                    // BadGateway. A 413 falls to the inner switch and gives RequestTooBig, while a
                    // 404 or 500 gives the generic HTTPError.
                    switch ((exc.Response as HttpWebResponse).StatusCode)
                        {
                        case HttpStatusCode.Unauthorized:
                            return CustomError.AuthentificationFailure;
                        case HttpStatusCode.BadGateway:
                            return CustomError.BadGateway;
                        default:
                            if (exc.Response is HttpWebResponse)
                                {
                                switch ((exc.Response as HttpWebResponse).StatusCode)
                                    {
                                    case HttpStatusCode.ProxyAuthenticationRequired:
                                        return CustomError.ProxyAuthentificationFailure;
                                    case HttpStatusCode.Forbidden:
                                        return CustomError.Forbidden;
                                    case HttpStatusCode.RequestEntityTooLarge:
                                        return CustomError.RequestTooBig;
                                    default:
                                        return CustomError.HTTPError;
                                    }
                                }
                            else return CustomError.HTTPError;
                        }

                // A timeout from either Timeout or ReadWriteTimeout arrives here as
                // WebExceptionStatus.Timeout.
                case WebExceptionStatus.Timeout:
                    return CustomError.Timeout;
                case WebExceptionStatus.ConnectFailure:
                    return CustomError.ConnectFailed;

                case WebExceptionStatus.ServerProtocolViolation:
                    return CustomError.ProtocolViolation;

                case WebExceptionStatus.TrustFailure:
                    return CustomError.TrustFailure;

                case WebExceptionStatus.ReceiveFailure:
                    return CustomError.FailedToLoadPage;
                default:
                    return CustomError.UnknownExceptionThrown;
                }
            }

        /// <summary>
        /// Reads the stream to its end into an array of exactly the number of bytes read. It raises
        /// ContentsProgressChanged and reports progress after each chunk, and throws
        /// ReadBufferOverflowException once the total read exceeds readLimitBytes.
        /// </summary>
        private byte[] ReadFully(Stream stream, int? readLimitBytes = null, int? initialLength = null, IProgress<long> progress = null)
            {
            // A limit of 0 or below is rejected up front; null means no limit.
            if (readLimitBytes != null && readLimitBytes < 1) throw new ArgumentException($"Параметр {nameof(readLimitBytes)} не может быть равен значению меньше единицы");
            // A missing or non-positive initial length falls back to 32768.
            if (initialLength == null || initialLength < 1)
                initialLength = bufferReadDefaultSize;

            byte[] buffer = new byte[initialLength.Value];

            int read = 0;
            int chunk;
            // Each Read fills the free tail of the buffer. A return of 0 means end of stream, and
            // the loop exits to the trimming step.
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
                {
                read += chunk;

                if (progress != null)
                    {
                    progress.Report(read);
                    }

                // Checked after each chunk, so the overflow is detected only after the chunk that
                // crossed the limit has been read. With a limit of 1000 and a first chunk of 1500
                // bytes, it throws right away.
                if (readLimitBytes != null && read > readLimitBytes)
                    {
                    throw new ReadBufferOverflowException();
                    }
                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if (read == buffer.Length)
                    {
                    // A full buffer may mean the body fits exactly, so one byte is probed. If it
                    // is -1, the buffer is returned as is and no copy is made.
                    int nextByte = stream.ReadByte();
                    
                    // End of stream? If so, we're done
                    if (nextByte == -1)
                        {
                        return buffer;
                        }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];

                    // Otherwise the buffer is doubled: 32768 becomes 65536, the probed byte goes
                    // to index 32768 and read becomes 32769 before the next Read.
                    Array.Copy(buffer, newBuffer, buffer.Length);

                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                    }

                // ContentsProgressSize is updated before the event is raised, so handlers can read
                // the current count from it.
                ContentsProgressSize = read;
                ContentsProgressChanged?.Invoke(this, new EventArgs());

                }

            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            // Trims the buffer to the bytes actually read; for example, 40000 bytes in a 65536
            // buffer give a 40000-element result.
            Array.Copy(buffer, ret, read);
            return ret;
            }


        /// <summary>
        /// Maps each CustomError to a Russian user message. Codes without a case, including
        /// ProtocolViolation, TrustFailure and UnknownExceptionThrown, fall to the generic
        /// unknown-network-error text.
        /// </summary>
        public static string ExplainError(CustomError customError)
            {
            switch (customError)
                {
                case CustomError.None:
                    return "ОК";
                case CustomError.AuthentificationFailure:
                    return "Ошибка авторизации";
                case CustomError.ProxyAuthentificationFailure:
                    return "Ошибка авторизации прокси";
                case CustomError.ConnectFailed:
                    return "Не удалось соединиться с удаленным сервером";
                case CustomError.HTTP301:
                    return "Возвращен 301-й редирект";
                case CustomError.HTTP302:
                    return "Возвращен 302-й редирект";
                case CustomError.HTTP404:
                    return "404 - страница не найдена";
                case CustomError.HTTPError:
                    return "Сервер сообщает об ошибке";
                case CustomError.FailedToLoadPage:
                    return "Ошибка загрузки содержимого";
                case CustomError.Timeout:
                    return "Ошибка соединения: превышен таймаут";
                case CustomError.ReadBufferOverflowException:
                    return "Превышен заданный лимит буфера чтения";
                case CustomError.BadGateway:
                    return "Ошибка сервера (плохой шлюз)";
                case CustomError.Forbidden:
                    return "Доступ запрещен (403 - Forbidden)";
                case CustomError.RequestTooBig:
                    return "Превышение допустимого размера запроса к серверу";
                case CustomError.OutOfMemory:
                    return "Размер документа превысил размер доступной оперативной памяти";
                default:
                    return "Неизвестная сетевая ошибка";
                }
            }
        #endregion

        #region debug

        /// <summary>
        /// Joins status, URL, HTTP code and description, headers and the page text into one
        /// diagnostic string for the last call; the url argument is only printed.
        /// </summary>
        public string DumpError(Uri url)
            {
            // The separator is a space, so the whole dump stays on one line.
            var br = " ";

            string ret = "";

            ret += string.Format("Статус: {0}{1}", LastStatusOnEvent.ToString(), br);
            ret += string.Format("Урл: {0}{1}", url != null ? url.ToString() : "null", br);
            ret += string.Format("Код ответа: {0} ({1}){2}", ResponseHTTPCode.ToString(), ResponseHTTPExplain, br);
            ret += ResponseHeaders != null ? ResponseHeaders.Dump("Заголовки") : "null";
            ret += br;
            // The content is wrapped in backticks so that leading or trailing whitespace in the
            // page stays visible.
            ret += string.Format("{0}`{1}", "Содержимое: `" + (Contents != null ? Contents : "null"), br);
            return ret;
            }

        #endregion

        /// <summary>
        /// The overloads below only fill the missing request, body, response or exception slots
        /// with null and forward to the five-argument overload.
        /// </summary>
        private static void LogPacket(Exception errException)
            {
            LogPacket(null, null, null, null, errException);
            }

        private static void LogPacket(WebResponse response, byte[] responseContents)
            {
            LogPacket(null, null, response, responseContents, null);
            }

        private static void LogPacket(WebResponse response, byte[] responseContents, Exception errException)
            {
            LogPacket(null, null, response, responseContents, errException);
            }

        private static void LogPacket(WebRequest request)
            {
            LogPacket(request, null);
            }

        private static void LogPacket(WebRequest request, byte[] requestContents)
            {
            LogPacket(request, requestContents, null);
            }

        private static void LogPacket(WebRequest request, byte[] requestContents, Exception errException)
            {
            LogPacket(request, requestContents, null, null, errException);
            }

        private static void LogPacket(WebRequest request, byte[] requestContents, WebResponse response, byte[] responseContents, Exception errException)
            {
            }

        /// <summary>
        /// Writes the raw bytes of the last load to the file, creating its directory first and
        /// overwriting any existing file. Every exception, including a null ContentsBinary before
        /// any load, yields false instead of being thrown.
        /// </summary>
        public bool SaveBinary(string SaveFileName)
            {
            try
                {
                FileInfo fi = new FileInfo(SaveFileName);
                if (!Directory.Exists(fi.DirectoryName))
                    {
                    Directory.CreateDirectory(fi.DirectoryName);
                    }

                using (Stream sw = File.Create(SaveFileName))
                    {
                    sw.Write(ContentsBinary, 0, ContentsBinary.Length);
                    sw.Flush();
                    }
                }
            catch (Exception)
                {
                return false;
                }
            return true;
            }


        /// <summary>
        /// Turns HTML into single-spaced plain text. For example, "&lt;p&gt;A&amp;amp;B&lt;/p&gt;
        /// &lt;b&gt;c&lt;/b&gt;" becomes "A B c": tags are replaced first, then named entities,
        /// then numeric entities like &amp;#160;, each by a space.
        /// </summary>
        private static string GetClearedInnerText(string inputString)
            {
            Regex matcherTagsIncluding = new Regex(@"<.*?>");

            inputString = matcherTagsIncluding.Replace(inputString.Trim(), " ");
            Regex matcherTags = new Regex(@"&[a-zA-Z]+;");
            inputString = matcherTags.Replace(inputString.Trim(), " ");
            Regex matcherTags1 = new Regex(@"&#[\d]+;");
            inputString = matcherTags1.Replace(inputString.Trim(), " ");

            // Splitting on spaces, tabs and line breaks with empty entries removed collapses any
            // run of whitespace into one separator.
            string[] parts = inputString.Split(" \t\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            inputString = "";

            foreach (string part in parts)
                {
                // Any '&' left after entity removal (a bare ampersand or a hex entity like &#x41;)
                // is dropped rather than replaced.
                inputString += part.Trim().Replace("&", "") + " ";
                }

            return inputString.Trim();
            }


        #region Парсинг страницы

        /// <summary>
        /// Collects resource URLs from Contents using patterns for img src, CSS import url(...),
        /// script src, any background attribute and link href. The patterns run in that order and
        /// keep the first occurrence of each absolute link.
        /// </summary>
        private ArrayList GetAllFiles(Uri url, bool CurrentDomainOnly, bool includingSubdomains, bool includePortIfNot80)
            {
            ArrayList FilesList = new ArrayList();

            Regex imgRegex = new Regex("<img[^>]*?src=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>",
                        RegexOptions.Singleline);
            Regex importRegex = new Regex("import\\s*?url\\(\\s*?[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\"']*?\\s*?\\)",
                        RegexOptions.Singleline);
            Regex linkRegex = new Regex("<link[^>]*?href=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>",
                        RegexOptions.Singleline);
            Regex jscriptRegex = new Regex("<script[^>]*?src=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>",
                        RegexOptions.Singleline);
            Regex backgroundRegex = new Regex("<[^>]*?background=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>",
                        RegexOptions.Singleline);

            ArrayList regexes = new ArrayList();
            regexes.Add(imgRegex);
            regexes.Add(importRegex);
            regexes.Add(jscriptRegex);
            regexes.Add(backgroundRegex);
            regexes.Add(linkRegex);

            foreach (Regex r in regexes)
                {
                foreach (Match m in r.Matches(Contents))
                    {
                    string link = MakeLinkAbsolute(url, m.Groups[1].ToString(), includePortIfNot80);

                    // ArrayList.Contains is a linear search, so deduplication cost grows with the
                    // number of links found.
                    if (!FilesList.Contains(link) && (!CurrentDomainOnly || LinkBelongsToCurrentDomain(url, link, includingSubdomains, includePortIfNot80)))
                        FilesList.Add(link);
                    }
                }
            return FilesList;
            }

        /// <summary>
        /// Extracts the href of every anchor tag in the last loaded Contents, makes each absolute
        /// against url, and optionally keeps only links on the same host. The set drops duplicates.
        /// </summary>
        public HashSet<string> GetAllLinks(Uri url, bool CurrentDomainOnly, bool includingSubdomains, bool includePortIfNot80)
            {
            HashSet<string> LinksList = new HashSet<string>();

            // The captured value may contain only the listed characters, including '#', and must
            // be followed by whitespace or a quote. An href with other characters is matched only
            // up to where that rule fails, or not at all.
            Regex aRegex = new Regex("<a[^>]*?href=[\"']*?([a-zA-Z0-9;#&%?=,./:\\-_]+?)[\\s\"']+.*?>",
                        RegexOptions.Singleline);

            foreach (Match m in aRegex.Matches(Contents))
                {
                string link = MakeLinkAbsolute(url, m.Groups[1].ToString(), includePortIfNot80);

                if (!LinksList.Contains(link) && (!CurrentDomainOnly || LinkBelongsToCurrentDomain(url, link, includingSubdomains, includePortIfNot80)))
                    LinksList.Add(link);
                }
            return LinksList;
            }

        /// <summary>
        /// Compares hosts only; scheme and port do not affect the result. A link that cannot be
        /// parsed as a Uri counts as outside the domain.
        /// </summary>
        private bool LinkBelongsToCurrentDomain(Uri url, string absoluteLink, bool includingSubdomains, bool includePortIfNot80)
            {
            try
                {
                var link = new Uri(absoluteLink);
                var domain = new Uri(GetDomainUrl(url, includePortIfNot80));

                if (includingSubdomains)
                    {
                    if (link.Host == domain.Host || link.Host.EndsWith("." + domain.Host) || domain.Host.EndsWith("." + link.Host))
                        {
                        return true;
                        }
                    return false;
                    }
                else
                    {
                    return link.Host == domain.Host;
                    }
                }
            catch (UriFormatException)
                {
                return false;
                }
            }

        private string MakeLinkAbsolute(Uri url, string relativeLink, bool includePortIfNot80)
            {
            // Anything containing "://" is treated as already absolute and returned unchanged,
            // even when it is a query or fragment.
            if (relativeLink.Contains("://")) return relativeLink;

            string domainUrl = GetDomainUrl(url, includePortIfNot80);

            // A trailing slash is added only when the last segment has no dot and the link has no
            // '?' or '#'; "list?p=2" is left alone.
            if (!LinkPointsToFile(relativeLink) && !relativeLink.EndsWith("/") && relativeLink.IndexOfAny(new[] { '?', '#' }) < 0) relativeLink += "/";

            // The base is rebuilt from the scheme, host and path of url, so its query and fragment
            // are dropped. If resolution fails, the possibly slash-extended relative link is
            // returned instead.
            return Uri.TryCreate(new Uri(domainUrl + url.AbsolutePath), relativeLink, out Uri absoluteLink) ? absoluteLink.AbsoluteUri : relativeLink;
            }

        /// <summary>
        /// Scans backwards from the end. A '.' seen before any '/' means the last segment looks
        /// like a file name: "a/b.html" → true, "v1.2/docs" → false, and "" → false.
        /// </summary>
        private static bool LinkPointsToFile(string relativeLink)
            {
            for (int i = relativeLink.Length - 1; i >= 0; i--)
                {
                if (relativeLink[i] == '/') return false;
                if (relativeLink[i] == '.') return true;
                }
            return false;
            }

        private string GetDomainUrl(Uri url, bool includePortIfNot80)
            {
            return string.Format("{0}://{1}{2}",
                url.Scheme,
                url.Host,
                (url.Port == 80 ? "" :
                    !includePortIfNot80 ? "" :
                    ":" + url.Port));
            }
    #endregion
    }
    }
