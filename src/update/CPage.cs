/*
 * Downloads one web page over HTTP by GET or by form-encoded POST, keeps the body as raw bytes and
 * as UTF-8 text, and can pull link and resource URLs out of that text or write the bytes to disk.
 * Each request is built from the constructor's user agent, cookies and optional proxy. Load and
 * PostAndLoad share the same reading path through ReadFully, which raises size and progress events
 * as bytes arrive. Both record the outcome in LastStatusOnEvent and return it. GetAllLinks and
 * SaveBinary only give meaningful results after a successful load, since they read Contents and
 * ContentsBinary.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace update
{
    /// <summary>
    /// Numbering starts at 1, so a CustomError field that was never assigned holds 0, which matches
    /// no named member.
    /// </summary>
    public enum CustomError
    {
        None = 1,
        Undefined,
        CantFindSignature,
        UnknownExceptionThrown,
        NoLangpairsFound,
        FailedToLoadPage,
        NoPagesInInBuffer,
        IncorrectLinkFound,
        HTTP404,
        HTTP301,
        HTTP302,
        HTTPError,
        ConnectFailed,
        ReadBufferOverflowException,
        OutOfMemory,
        AuthentificationFailure,
        ProxyAuthentificationFailure,
        BadGateway,
        Forbidden,
        RequestTooBig,
        Timeout,
        ProtocolViolation,
        TrustFailure
    }
    class CPage
    {
        private Uri _url;
        private bool _isLoaded;
        private string _contents = null;
        private byte[] _contentsBinary = null;
        public string parserUserAgent = "";
        /// <summary>
        /// Set only from a positive Content-Length header, so it keeps its old value when the
        /// server sends none.
        /// </summary>
        private long _contentsEstimatedSize;
        /// <summary>
        /// Count of bytes read so far, updated by ReadFully after each chunk.
        /// </summary>
        private long _contentsProgressSize;
        CookieCollection _savedCookies = new CookieCollection();
        /// <summary>
        /// Cookies sent with every request; the constructor replaces null with an empty collection,
        /// and cookies received into _savedCookies are not added back here.
        /// </summary>
        private readonly CookieCollection cookies2use = null;
        private readonly string ProxyHostPort = "";

        /// <summary>
        /// Keeps callers from creating a page without a URL.
        /// </summary>
        private CPage() { }
        public Uri URL
        {
            get { return this._url; }
        }
        public bool IsLoaded
        {
            get { return this._isLoaded; }
        }
        public string Contents
        {
            get { return this._contents; }
        }
        public byte[] ContentsBinary
        {
            get { return this._contentsBinary; }
        }
        internal long ContentsEstimatedSize
        {
            get { return this._contentsEstimatedSize; }
        }
        internal long ContentsProgressSize
        {
            get { return this._contentsProgressSize; }
        }
        internal CookieCollection SavedCookies
        {
            get { return _savedCookies; }
        }
        #region Events
        public event EventHandler PageLoadedSuccessfully;
        public event EventHandler PageLoadFailed;
        public event EventHandler ContentsSizeEstimated;
        public event EventHandler ContentsProgressChanged;
        #endregion
        #region Status codes
        /// <summary>
        /// Written by Load and PostAndLoad before any load event fires, so handlers can read the
        /// outcome from it.
        /// </summary>
        internal CustomError LastStatusOnEvent;

        #endregion
        public CPage(Uri URL, string parserUserAgent, CookieCollection cookies2use, string ProxyHostPort)
        {
            this._url = URL;
            this.parserUserAgent = parserUserAgent;
            this.cookies2use = cookies2use;
            if (this.cookies2use == null) this.cookies2use = new CookieCollection();
            this.ProxyHostPort = ProxyHostPort;
        }
        /// <summary>
        /// Returns CustomError.None on success. ConnectFailure maps to ConnectFailed, any HTTP
        /// error status such as 404 maps to HTTPError, and every other WebException status,
        /// including a timeout after 30 s, maps to UnknownExceptionThrown. Exceptions other than
        /// the three caught types propagate to the caller. The size and progress events fire even
        /// when fireEvents is false.
        /// </summary>
        public CustomError Load(bool fireEvents, bool AllowAutoRedirect)
        {
            // Contents reads "" after a failure, but ContentsBinary and IsLoaded keep whatever the
            // last successful load left.
            this._contents = "";
            HttpWebResponse response = null;
            try
            {
                response = (HttpWebResponse)GetHttpWebGetRequest(this.URL, AllowAutoRedirect).GetResponse();
                Stream receiveStream = response.GetResponseStream();

                if (response.ContentLength > 0)
                {
                    _contentsEstimatedSize = response.ContentLength;
                    if (ContentsSizeEstimated != null)
                        ContentsSizeEstimated(this, new EventArgs());
                }

                // 32 KB is only the starting buffer; ReadFully grows it for larger bodies.
                this._contentsBinary = this.ReadFully(receiveStream, 32 * 1024);
                this._contents = Encoding.UTF8.GetString(this._contentsBinary);

                receiveStream.Close();
                response.Close();
                this._savedCookies = response.Cookies;

                this._isLoaded = true;
                this.LastStatusOnEvent = CustomError.None;

                if (fireEvents && this.PageLoadedSuccessfully != null)
                    this.PageLoadedSuccessfully(this, new EventArgs());
            }
            catch (WebException ex)
            {
                if (ex.Response != null) ex.Response.Close();
                switch (ex.Status)
                {
                    case WebExceptionStatus.ConnectFailure:
                        this.LastStatusOnEvent = CustomError.ConnectFailed;
                        break;
                    case WebExceptionStatus.ProtocolError:
                        this.LastStatusOnEvent = CustomError.HTTPError;
                        break;
                    default:
                        this.LastStatusOnEvent = CustomError.UnknownExceptionThrown;
                        break;
                }
                if (fireEvents && this.PageLoadFailed != null)
                    this.PageLoadFailed(this, new EventArgs());
            }
            catch (IOException)
            {
                this.LastStatusOnEvent = CustomError.FailedToLoadPage;
                if (fireEvents && this.PageLoadFailed != null)
                    this.PageLoadFailed(this, new EventArgs());
            }
            catch (NotSupportedException)
            {
                this.LastStatusOnEvent = CustomError.UnknownExceptionThrown;
                if (fireEvents && this.PageLoadFailed != null)
                    this.PageLoadFailed(this, new EventArgs());
            }
            finally
            {
                if (response != null) response.Close();
            }

            return this.LastStatusOnEvent;
        }
        /// <summary>
        /// Same result handling, events and error mapping as Load, but the request is a POST whose
        /// body is built from postData. A null value in postData throws from ToString, which none
        /// of the catch blocks handles.
        /// </summary>
        public CustomError PostAndLoad(Hashtable postData, bool fireEvents, bool AllowAutoRedirect)
        {
            this._contents = "";
            HttpWebResponse response = null;
            try
            {
                string rawPostData = "";
                // Each pair is escaped and prefixed with "&". For example, {a: 1, b: "x y"}
                // becomes "&a=1&b=x%20y"; pair order follows Hashtable enumeration and is not
                // fixed.
                foreach (string key in postData.Keys)
                    rawPostData += "&" + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(postData[key].ToString());
                // Escaping leaves only ASCII characters, so the byte count equals the character
                // count and can be declared as Content-Length before writing.
                byte[] postDataBytes = Encoding.ASCII.GetBytes(rawPostData);
                HttpWebRequest request = GetHttpWebPostRequest(this.URL, postDataBytes.Length, AllowAutoRedirect);
                // The request stream must be written and closed before GetResponse sends the
                // request.
                using (Stream dataStream = request.GetRequestStream())
                    dataStream.Write(postDataBytes, 0, postDataBytes.Length);
                response = (HttpWebResponse)request.GetResponse();
                Stream receiveStream = response.GetResponseStream();

                if (response.ContentLength > 0)
                {
                    _contentsEstimatedSize = response.ContentLength;
                    if (ContentsSizeEstimated != null)
                        ContentsSizeEstimated(this, new EventArgs());
                }

                this._contentsBinary = this.ReadFully(receiveStream, 32 * 1024);
                this._contents = Encoding.UTF8.GetString(this._contentsBinary);
                receiveStream.Close();
                response.Close();
                this._savedCookies = response.Cookies;

                this._isLoaded = true;
                this.LastStatusOnEvent = CustomError.None;

                if (fireEvents && this.PageLoadedSuccessfully != null)
                    this.PageLoadedSuccessfully(this, new EventArgs());
            }
            catch (WebException ex)
            {
                if (ex.Response != null) ex.Response.Close();
                switch (ex.Status)
                {
                    case WebExceptionStatus.ConnectFailure:
                        this.LastStatusOnEvent = CustomError.ConnectFailed;
                        break;
                    case WebExceptionStatus.ProtocolError:
                        this.LastStatusOnEvent = CustomError.HTTPError;
                        break;
                    default:
                        this.LastStatusOnEvent = CustomError.UnknownExceptionThrown;
                        break;
                }
                if (fireEvents && this.PageLoadFailed != null)
                    this.PageLoadFailed(this, new EventArgs());
            }
            catch (IOException)
            {
                this.LastStatusOnEvent = CustomError.FailedToLoadPage;
                if (fireEvents && this.PageLoadFailed != null)
                    this.PageLoadFailed(this, new EventArgs());
            }
            catch (NotSupportedException)
            {
                this.LastStatusOnEvent = CustomError.UnknownExceptionThrown;
                if (fireEvents && this.PageLoadFailed != null)
                    this.PageLoadFailed(this, new EventArgs());
            }
            finally
            {
                if (response != null) response.Close();
            }

            return this.LastStatusOnEvent;
        }
        /// <summary>
        /// Builds a fresh request with a new CookieContainer, so cookies never carry over between
        /// requests except through cookies2use. The 30000 ms timeout covers getting the response
        /// and the request stream. A null ProxyHostPort throws here; an empty one sets Proxy to
        /// null, so no proxy is used at all.
        /// </summary>
        private HttpWebRequest GetHttpWebGetRequest(Uri URL, bool AllowAutoRedirect)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
            req.Timeout = 30000;
            req.CookieContainer = new CookieContainer();
            req.CookieContainer.Add(cookies2use);
            req.UserAgent = parserUserAgent;
            req.Accept = "text/html, application/xml;q=0.9, application/xhtml+xml, image/png, image/jpeg, image/gif, image/x-xbitmap, */*;q=0.1";
            req.Headers.Add("Accept-Language", "ru-en");
            req.AllowAutoRedirect = AllowAutoRedirect;
            if (ProxyHostPort.Length > 0) req.Proxy = new WebProxy(ProxyHostPort);
            else req.Proxy = null;
            return req;
        }
        /// <summary>
        /// Reuses all GET settings and only switches method, content type and length; the length
        /// must match the bytes PostAndLoad writes.
        /// </summary>
        private HttpWebRequest GetHttpWebPostRequest(Uri URL, int postDataSize, bool AllowAutoRedirect)
        {
            HttpWebRequest req = GetHttpWebGetRequest(URL, AllowAutoRedirect);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.ContentLength = postDataSize;
            return req;
        }
        /// <summary>
        /// The regex captures the href value made of the listed characters up to the first
        /// whitespace or quote. For example, &lt;a href="/news/"&gt; yields "/news/", which is then
        /// made absolute. The duplicate check runs on the absolute form, and the result keeps
        /// first-seen order.
        /// </summary>
        public ArrayList GetAllLinks(bool CurrentDomainOnly)
        {
            ArrayList links = new ArrayList();

            Regex aTags = new Regex("<a[^>]*?href=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>", RegexOptions.Singleline);
            foreach (Match m in aTags.Matches(this.Contents))
            {
                string link = m.Groups[1].ToString();

                link = MakeLinkAbsolute(link);
                if (!links.Contains(link)) //no double values, please
                    if (!CurrentDomainOnly || this.LinkBelongsToCurrentDomain(link))
                        links.Add(link);
            }
            return links;
        }
        /// <summary>
        /// Runs five patterns in list order and dedupes across all of them, so a URL found by
        /// several patterns keeps the position of the first one that matched it.
        /// </summary>
        private ArrayList GetAllFiles(bool CurrentDomainOnly)
        {
            ArrayList files = new ArrayList();

            Regex imgTags = new Regex("<img[^>]*?src=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>", RegexOptions.Singleline);
            // Matches CSS @import url(...) text anywhere in the page, with or without quotes.
            Regex cssMedia = new Regex("import\\s*?url\\(\\s*?[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\"']*?\\s*?\\)", RegexOptions.Singleline);
            Regex searchLinkTags = new Regex("<link[^>]*?href=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>", RegexOptions.Singleline);
            Regex scriptFiles = new Regex("<script[^>]*?src=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>", RegexOptions.Singleline);
            // Catches a background attribute on any tag, not only body or table.
            Regex background = new Regex("<[^>]*?background=[\"']*?([a-zA-Z0-9;&%?=,./:\\-_]+?)[\\s\"']+.*?>", RegexOptions.Singleline);
            ArrayList files2find = new ArrayList();
            files2find.Add(imgTags);
            files2find.Add(cssMedia);
            files2find.Add(scriptFiles);
            files2find.Add(background);
            files2find.Add(searchLinkTags); //should be the last item to prevent stupidness

            foreach (Regex searchRegex in files2find)
                foreach (Match m in searchRegex.Matches(this.Contents))
                {
                    string link = m.Groups[1].ToString();
                    link = MakeLinkAbsolute(link);
                    if (!files.Contains(link))
                        if (!CurrentDomainOnly || this.LinkBelongsToCurrentDomain(link))
                            files.Add(link);
                }
            return files;
        }
        private bool LinkBelongsToCurrentDomain(string absoluteLink)
        {
            try
            {
                Uri URLToTest = new Uri(absoluteLink);
                Uri baseDomain = new Uri(this.GetDomainUrl());
                if (URLToTest.Host == baseDomain.Host || URLToTest.Host.EndsWith("." + baseDomain.Host) || baseDomain.Host.EndsWith("." + URLToTest.Host))
                    return true;
            }
            catch (UriFormatException)
            {
                //probably malformed link
                //just ignore it and proceed
                return false;
            }
            return false;
        }
        private string MakeLinkAbsolute(string relativeLink)
        {
            if (relativeLink.Contains("://"))
                return relativeLink;
            string baseUrl = this.GetDomainUrl();
            if (!LinkPointsToFile(relativeLink) && !relativeLink.EndsWith("/") && relativeLink.IndexOf('?') < 0)
                relativeLink += "/";
            Uri absoluteLink;
            return Uri.TryCreate(new Uri(baseUrl + this.URL.AbsolutePath), relativeLink, out absoluteLink) ? absoluteLink.AbsoluteUri : relativeLink;
        }
        /// <summary>
        /// Scans backwards and decides on whichever comes first from the end, '.' or '/'. So
        /// "a/b.c" is true, "a.b/c" is false, and "abc" is false.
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
        private string GetDomainUrl()
        {
            return this.URL.Scheme + "://" + this.URL.Host;
        }
        /// <summary>
        /// Grows the buffer by doubling. When the buffer is exactly full, one extra byte is read to
        /// tell end-of-stream from more data. Example with a 32768-byte buffer and a 40000-byte
        /// body: the buffer fills, the probe byte exists, the buffer doubles to 65536 with read at
        /// 32769, reading continues to 40000, and the result is trimmed to that length.
        /// </summary>
        private byte[] ReadFully(Stream stream, int initialLength)
        {
            if (initialLength < 1)
                initialLength = 32 * 1024;
            byte[] buffer = new byte[initialLength];
            int read = 0;
            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                if (read == buffer.Length)
                {
                    int nextByte = stream.ReadByte();
                    // At end-of-stream the full buffer is already the exact body, so it is
                    // returned without a copy.
                    if (nextByte == -1)
                        return buffer;
                    byte[] newbuf = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newbuf, buffer.Length);
                    newbuf[read] = (byte)nextByte;
                    buffer = newbuf;
                    read++;
                }
                // Raised once per chunk, so the number of events depends on how the stream splits
                // the data.
                _contentsProgressSize = read;
                if (ContentsProgressChanged != null)
                    ContentsProgressChanged(this, new EventArgs());
            }
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }
        /// <summary>
        /// Creates any missing directories and overwrites an existing file. Any exception returns
        /// false, including a null ContentsBinary on a page that never loaded.
        /// </summary>
        public bool SaveBinary(string SaveFileName)
        {
            try
            {
                FileInfo dirInfo = new FileInfo(SaveFileName);
                if (!Directory.Exists(dirInfo.DirectoryName))
                    Directory.CreateDirectory(dirInfo.DirectoryName);
                using (Stream saveStream = File.Create(SaveFileName))
                {
                    saveStream.Write(this.ContentsBinary, 0, ContentsBinary.Length);
                    saveStream.Flush();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        //exceptions:
        //	System.Net.WebException
        //	System.NotSupportedException
        //	System.IO.IOException

    }
}
