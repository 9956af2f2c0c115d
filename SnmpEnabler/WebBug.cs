/*
 * Downloads an XML manifest from a remote service and parses it into keyed tab, action, share and
 * image entries held in static dictionaries. It exposes them for lookup and for opening links.
 * Initialize must run first: it derives a per-user hash, splices it into the manifest address and
 * calls GetManifestFile, which fills the dictionaries and sets _hasManifest only after every
 * section is read. Each entry type takes its XmlElement and the hash, inserts the hash after
 * "userhash=" in its URLs, and reports IsValid so the loader can drop incomplete entries. Share
 * entries count their launches, and SendShareCounts posts and resets those counts to the callback
 * address read from the manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Diagnostics;

namespace SnmpEnabler
{
    public static class WebBug
    {
        #region "Private Variables"
        /// <summary>
        /// Set to true only at the end of a fully parsed manifest. While it stays false, each
        /// Initialize call tries the download again.
        /// </summary>
        private static bool _hasManifest = false;
        /// <summary>
        /// Callback address taken from the manifest's share element, with any query part removed.
        /// It stays empty if the manifest has none.
        /// </summary>
        private static string _shareUrl = string.Empty;
        /// <summary>
        /// Ends in an empty userhash= parameter. Initialize fills in the hash exactly once, because
        /// _hash is non-empty after the first call.
        /// </summary>
        private static string _urlManifest = @"http://www.freetool-manifest.example/embedded_in_products/snmp_enabler/getManifest.aspx?userhash=";
        private static string _hash = string.Empty;
        /// <summary>
        /// These four dictionaries are filled by GetManifestFile and keyed by each entry's Key. A
        /// later entry with the same key replaces an earlier one.
        /// </summary>
        private static Dictionary<string, TabInfo> _tabs = new Dictionary<string, TabInfo>();
        private static Dictionary<string, ShareAction> _shareActions = new Dictionary<string, ShareAction>();
        private static Dictionary<string, WebImage> _webImages = new Dictionary<string, WebImage>();
        private static Dictionary<string, WebAction> _webActions = new Dictionary<string, WebAction>();
        /// <summary>
        /// A single lock shared by Initialize, the lookups and the perform methods, so a network
        /// fetch during Initialize blocks those calls until it ends.
        /// </summary>
        private static object _sync = new object();
        private static DateTime _lastShareSync = DateTime.MinValue;
        private static TimeSpan _shareSyncThreshold = TimeSpan.FromHours(12);
        #endregion

        #region "Public Members"
        /// <summary>
        /// Returns true at once if a manifest is already loaded. Otherwise it builds the hash on
        /// first use and fetches again. A failed fetch returns false and leaves the state ready for
        /// a retry.
        /// </summary>
        public static bool Initialize()
        {
            lock (_sync)
            {
                if (_hasManifest)
                    return true;

                if (_hash.Length == 0)
                {
                    _hash = CreateUserHash();
                    // Example: an address ending "?userhash=" becomes "?userhash=" followed by the
                    // 32 hex characters from CreateUserHash.
                    _urlManifest = _urlManifest.Replace("userhash=", "userhash=" + _hash);
                }
                GetManifestFile();
                return _hasManifest;
            }
        }

        public static bool HasManifest
        {
            get { return _hasManifest; }
        }

        /// <summary>
        /// Returns a copy, so callers can't add or remove entries in the shared dictionary. The
        /// copy is taken without the lock.
        /// </summary>
        public static Dictionary<string, WebAction> ActionItems
        {
            get
            {
                return new Dictionary<string, WebAction>(_webActions);
            }
        }

        public static Dictionary<string, TabInfo> TabItems
        {
            get
            {
                return new Dictionary<string, TabInfo>(_tabs);
            }
        }

        /// <summary>
        /// Returns null for an unknown key or one whose image entry failed validation.
        /// </summary>
        public static WebImage GetImage(string key)
        {
            lock (_sync)
            {
                if (_webImages.ContainsKey(key))
                    return _webImages[key];

                return null;
            }
        }

        /// <summary>
        /// Unknown keys are ignored. The launch runs while _sync is held, so it also holds up other
        /// WebBug calls.
        /// </summary>
        public static void PerformWebAction(string key)
        {
            lock (_sync)
            {
                if (_webActions.ContainsKey(key))
                    _webActions[key].PerformAction();
            }
        }

        public static void PerformShareAction(string key)
        {
            lock (_sync)
            {
                if (_shareActions.ContainsKey(key))
                    _shareActions[key].PerformAction();
            }
        }

        /// <summary>
        /// Builds a query with one "&lt;key&gt;count=&lt;n&gt;" pair per share entry. Example:
        /// email at 2 and twitter at 0 give
        /// "?ftool=snmp_enabler&amp;userhash=H&amp;emailcount=2&amp;twittercount=0".
        /// </summary>
        public static void SendShareCounts()
        {
            lock (_sync)
            {
                string qstring = "?ftool=snmp_enabler&userhash=" + _hash;
                foreach (var share in _shareActions)
                {
                    qstring += "&" + share.Value.CountString;
                    // Each count is cleared as soon as it is appended, before the request goes
                    // out, so counts are zeroed whether or not the send succeeds.
                    share.Value.ResetCount();
                }

                var uri = _shareUrl + qstring;
                // SendWebRequest returns null on any failure, so the null-conditional Close skips
                // closing when there is no response.
                SendWebRequest(uri)?.Close();
                _lastShareSync = DateTime.Now;
            }
        }
        #endregion

        #region "Web methods"

        /// <summary>
        /// Returns the response, or null when anything throws. HttpWebRequest.GetResponse throws
        /// WebException for non-success HTTP status codes, so those also come back as null.
        /// </summary>
        private static HttpWebResponse SendWebRequest(string url)
        {
            HttpWebResponse resp = null;
            try
            {
                // Sets the process-wide default proxy to the system proxy before each request,
                // which affects every later WebRequest in the process.
                WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                var req = (HttpWebRequest)WebRequest.Create(url);
                resp = (HttpWebResponse)req.GetResponse();
                return resp;
            }
            catch (Exception)
            { }

            return resp;
        }

        /// <summary>
        /// A null response from SendWebRequest throws on the StatusCode read and lands in the outer
        /// catch, so _hasManifest stays false. Entries added before an exception partway through
        /// parsing stay in the dictionaries.
        /// </summary>
        private static void GetManifestFile()
        {
            try
            {
                var resp = SendWebRequest(_urlManifest);

                if (resp.StatusCode != HttpStatusCode.OK)
                {
                    _hasManifest = false;
                    return;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    using (var stream = resp.GetResponseStream())
                    {
                        // Copies the response into memory in 1024-byte chunks until Read returns
                        // 0. The stream is then rewound so XmlDocument.Load starts reading at the
                        // first byte.
                        var buffer = new byte[1024];
                        var count = stream.Read(buffer, 0, buffer.Length);
                        while (count > 0)
                        {
                            ms.Write(buffer, 0, count);
                            count = stream.Read(buffer, 0, buffer.Length);
                        }
                    }
                    ms.Seek(0, SeekOrigin.Begin);

                    XmlDocument xmldoc = new XmlDocument();
                    // With no resolver, the document loads without fetching external DTDs or
                    // entities.
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(ms);

                    //for each tab
                    XmlNodeList nodes = xmldoc.SelectNodes("/freetool/tabs/tab");
                    foreach (XmlNode ele in nodes)
                    {
                        var item = new TabInfo(ele as XmlElement, _hash);
                        if (!item.IsValid)
                            continue;

                        _tabs[item.Key] = item;
                    }

                    //for each action
                    nodes = xmldoc.SelectNodes("/freetool/actions/actionitem");
                    foreach (XmlNode ele in nodes)
                    {
                        var item = new WebAction(ele as XmlElement, _hash);
                        if (!item.IsValid)
                            continue;

                        _webActions[item.Key] = item;
                    }

                    //for each share item
                    nodes = xmldoc.SelectNodes("/freetool/share/shareItem");
                    foreach (XmlNode ele in nodes)
                    {
                        var item = new ShareAction(ele as XmlElement, _hash);
                        // The null test always passes, since a constructor never returns null.
                        // Only IsValid decides whether the entry is kept.
                        if ((item != null) && item.IsValid)
                            _shareActions[item.Key] = item;
                    }

                    XmlNode rootNode = xmldoc.SelectSingleNode("/freetool/share");
                    if (rootNode != null && rootNode.Attributes != null)
                    {
                        foreach (XmlAttribute att in rootNode.Attributes)
                        {
                            // Attribute names are compared case-insensitively. If callbackUrl
                            // appears more than once, the last one wins.
                            if (att.Name.ToLowerInvariant() == "callbackurl")
                            {
                                _shareUrl = att.Value.Trim();
                            }
                        }
                        var urlParts = _shareUrl.Split(new char[] { '?' });
                        if (urlParts.Length > 0)
                            _shareUrl = urlParts[0].Trim();
                    }

                    //for each image
                    nodes = xmldoc.SelectNodes("/freetool/images/image");
                    foreach (XmlNode ele in nodes)
                    {
                        var item = new WebImage(ele as XmlElement, _hash);
                        if ((item != null) && item.IsValid)
                            _webImages[item.Key] = item;
                    }

                    // Reached only after all four sections are parsed, so HasManifest never
                    // reports a half-read document as loaded.
                    _hasManifest = true;
                }
            }
            catch (Exception) { }
        }
        #endregion

        /// <summary>
        /// Trims the action, and only passes http, https or mailto links to Process.Start, which
        /// opens them with the system's default handler. Launch errors are swallowed.
        /// </summary>
        private static void PerformSystemAction(string action)
        {
            try
            {
                if (action != null && action.Trim().Length > 0 && IsWebOrMailLink(action.Trim()))
                    Process.Start(action.Trim());
            }
            catch (Exception) { }
        }

        private static bool IsWebOrMailLink(string action)
        {
            int colon = action.IndexOf(':');
            if (colon <= 0)
                return false;

            string scheme = action.Substring(0, colon).ToLowerInvariant();
            if (scheme == "mailto")
                return true;

            Uri uri;
            return (scheme == "http" || scheme == "https") &&
                Uri.TryCreate(action, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Joins machine, domain and user names, encodes them as ASCII (non-ASCII characters become
        /// '?'), and MD5-hashes the result. The 16 bytes come out as 32 lowercase hex characters,
        /// so the same account on the same machine always yields the same hash.
        /// </summary>
        private static string CreateUserHash()
        {
            string identity = Environment.MachineName + Environment.UserDomainName + Environment.UserName;
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] data = encoding.GetBytes(identity);

            MD5 md5 = MD5.Create();
            byte[] hashBytes = null;
            if (md5 != null)
            {
                hashBytes = md5.ComputeHash(data);
                md5.Clear();
            }

            StringBuilder sb = new StringBuilder(32);
            if (hashBytes != null)
            {
                foreach (byte b in hashBytes)
                    sb.Append(b.ToString("x2"));
            }

            return sb.ToString().Trim();
        }

        /// <summary>
        /// Parsed by WebImage from its textrelation attribute. Values it doesn't recognize map to
        /// ImageRightOfText.
        /// </summary>
        public enum TextRelation
        {
            ImageAboveText,
            ImageBelowText,
            ImageLeftOfText,
            ImageRightOfText,
            Overlay,
        }

        /// <summary>
        /// Base for entries that carry an image. Derived constructors fill _key and _imageUrl, then
        /// call BuildImage. The handlers below set _imageLoadComplete once the download finishes or
        /// fails.
        /// </summary>
        public abstract class ActionWithImage
        {
            protected object _lockObj = new object();
            protected string _key = string.Empty;
            protected string _imageUrl = string.Empty;
            protected BitmapImage _image = null;
            protected bool _imageLoadComplete = false;

            /// <summary>
            /// Does nothing for a blank URL, leaving Image null. A relative or malformed URL makes
            /// new Uri throw UriFormatException out of the calling constructor.
            /// </summary>
            protected void BuildImage()
            {
                if (_imageUrl.Trim().Length > 0)
                {
                    Uri requestUri = new Uri(_imageUrl);

                    _image = new BitmapImage();
                    _image.BeginInit();
                    // Handlers are attached before UriSource and EndInit so events raised once
                    // loading starts are not missed. OnLoad caches the whole image in memory when
                    // it loads.
                    _image.DownloadCompleted += new EventHandler(_image_DownloadCompleted);
                    _image.DownloadFailed += new EventHandler<ExceptionEventArgs>(_image_DownloadFailed);
                    _image.DecodeFailed += new EventHandler<ExceptionEventArgs>(_image_DecodeFailed);
                    _image.UriSource = requestUri;
                    _image.CacheOption = BitmapCacheOption.OnLoad;
                    _image.EndInit();
                }
            }

            public string Key
            {
                get { return _key; }
            }

            public string ImageUrl
            {
                get { return _imageUrl; }
            }

            public BitmapImage Image
            {
                get { return _image; }
            }

            public bool ImageLoadComplete
            {
                get { return _imageLoadComplete; }
            }

            /// <summary>
            /// Replaces the failed image with a bundled pack resource for the keys tabheadernew,
            /// email, twitter and facebook. Any other key ends with Image null. Completion is set
            /// here directly, because Unwire sets it only when _image is non-null.
            /// </summary>
            private void ImageFailed(Exception ex)
            {
                lock (_lockObj)
                {
                    _image = null;
                    string keyname = _key.Trim().ToLowerInvariant();
                    Uri requestUri = null;
                    if (keyname == "tabheadernew")
                    {
                        requestUri = new Uri("pack://application:,,,/images/text_new_png24bit.png");
                    }
                    else if (keyname == "email")
                    {
                        requestUri = new Uri("pack://application:,,,/images/share_email.gif");
                    }
                    else if (keyname == "twitter")
                    {
                        requestUri = new Uri("pack://application:,,,/images/share_twitter.gif");
                    }
                    else if (keyname == "facebook")
                    {
                        requestUri = new Uri("pack://application:,,,/images/share_facebook.gif");
                    }

                    if (requestUri != null)
                        _image = new BitmapImage(requestUri);

                    Unwire();
                    _imageLoadComplete = true;
                }
            }

            private void Unwire()
            {
                lock (_lockObj)
                {
                    if (_image != null)
                    {
                        // Removing a newly created delegate works because delegate equality
                        // compares target and method, so this detaches the handlers added in
                        // BuildImage.
                        _image.DownloadCompleted -= new EventHandler(_image_DownloadCompleted);
                        _image.DownloadFailed -= new EventHandler<ExceptionEventArgs>(_image_DownloadFailed);
                        _image.DecodeFailed -= new EventHandler<ExceptionEventArgs>(_image_DecodeFailed);
                        _imageLoadComplete = true;
                    }
                }
            }

            private void _image_DecodeFailed(object sender, ExceptionEventArgs e)
            {
                ImageFailed(e.ErrorException);
            }

            private void _image_DownloadFailed(object sender, ExceptionEventArgs e)
            {
                ImageFailed(e.ErrorException);
            }

            private void _image_DownloadCompleted(object sender, EventArgs e)
            {
                Unwire();
            }
        }

        /// <summary>
        /// A share entry from the manifest. It counts how often it has been launched and opens
        /// either its URL or, for the email type, a mailto link built from its subject and message
        /// properties.
        /// </summary>
        public class ShareAction : ActionWithImage
        {
            private int _count = 0;
            private string _url = string.Empty;
            private Dictionary<string, string> _properties = new Dictionary<string, string>();

            #region "Constructors"
            /// <summary>
            /// The key comes from the type attribute. Child elements named url and image, matched
            /// case-insensitively, set the link and image address. Every other child is stored in
            /// _properties under its trimmed name, keeping its case, and a repeated name overwrites
            /// the earlier value.
            /// </summary>
            public ShareAction(XmlElement ele, string hash)
            {
                lock (_lockObj)
                {
                    if (ele != null)
                    {
                        if (ele.HasAttribute("type"))
                            _key = ele.GetAttribute("type").Trim();

                        if (ele.HasChildNodes)
                            foreach (XmlElement cele in ele.ChildNodes.OfType<XmlElement>())
                            {
                                if (cele != null)
                                {
                                    if (cele.Name.ToLowerInvariant() == "url")
                                    {
                                        _url = cele.InnerText.Trim();
                                        _url = _url.Replace("userhash=", "userhash=" + hash);
                                    }
                                    else if (cele.Name.ToLowerInvariant() == "image")
                                    {
                                        _imageUrl = cele.InnerText.Trim();
                                        _imageUrl = _imageUrl.Replace("userhash=", "userhash=" + hash);
                                    }
                                    else
                                        _properties[cele.Name.Trim()] = cele.InnerText.Trim();
                                }
                            }
                    }

                    // Runs even when ele is null. In that case _imageUrl is empty and no image is
                    // built.
                    BuildImage();
                }
            }
            #endregion

            #region "Public Members"
            public bool IsValid
            {
                get
                {
                    // An email entry needs subject and message properties but no url. Every other
                    // type needs both a key and a url. Property names are matched
                    // case-sensitively.
                    if (_key == "email")
                        return (_key != null && _key.Trim().Length > 0 && 
                            _properties.ContainsKey("subject") && 
                            _properties.ContainsKey("message"));
                    else
                        return (_key != null && _url != null && 
                            _key.Trim().Length > 0 && _url.Trim().Length > 0);
                }
            }

            public int Count
            {
                get { return _count; }
            }

            public string Url
            {
                get { return _url; }
            }

            /// <summary>
            /// Example: key "twitter" with count 3 gives "twittercount=3". The key is not escaped.
            /// </summary>
            public string CountString
            {
                get
                {
                    return _key + "count=" + _count.ToString();
                }
            }

            public void ResetCount()
            {
                lock (_lockObj)
                {
                    _count = 0;
                }
            }

            /// <summary>
            /// Returns the empty string for a missing property. Lookups are case-sensitive.
            /// </summary>
            public string GetProperty(string propertyId)
            {
                lock (_lockObj)
                {
                    if (_properties.ContainsKey(propertyId))
                        return _properties[propertyId];
                }

                return string.Empty;
            }

            public void PerformAction()
            {
                lock (_lockObj)
                {
                    string shareUrl = string.Empty;
                    // The count goes up before the link is launched, so it also counts attempts
                    // whose launch fails or is filtered out.
                    _count++;

                    if (_key.ToLowerInvariant() == "email")
                    {
                        string subject = string.Empty,
                            body = string.Empty;

                        if (_properties.ContainsKey("subject"))
                            subject = _properties["subject"];

                        if (_properties.ContainsKey("message"))
                            body = _properties["message"];

                        // " & " is rewritten before escaping. Example: subject "Tips & tricks"
                        // becomes "Tips and tricks", then "Tips%20and%20tricks".
                        subject = subject.Replace(" & ", " and ");
                        body = body.Replace(" & ", " and ");

                        shareUrl = string.Format("mailto:?subject={0}&body={1}", Uri.EscapeDataString(subject), Uri.EscapeDataString(body));
                    }
                    else
                        shareUrl = _url;

                    WebBug.PerformSystemAction(shareUrl);
                }
            }
            #endregion

        }

        public class WebImage : ActionWithImage
        {
            #region "Private Variables"
            private VerticalAlignment _valign = VerticalAlignment.Center;
            private HorizontalAlignment _halign = HorizontalAlignment.Right;
            private TextRelation _textRelation = TextRelation.ImageRightOfText;
            #endregion

            #region "Constructors"

            /// <summary>
            /// Reads the name, url, valign, halign and textrelation attributes. Names are trimmed
            /// and matched case-insensitively. Unrecognized alignment values fall back to Center
            /// vertically and Right horizontally.
            /// </summary>
            public WebImage(XmlElement ele, string hash)
            {
                lock (_lockObj)
                {
                    if (ele != null)
                    {
                        if (ele.HasAttributes)
                        {
                            string tmp;
                            foreach (XmlAttribute att in ele.Attributes)
                            {
                                tmp = string.Empty;
                                if (att.Name.Trim().ToLowerInvariant() == "name")
                                    _key = att.Value.Trim();
                                else if (att.Name.Trim().ToLowerInvariant() == "url")
                                {
                                    _imageUrl = att.Value.Trim();
                                    _imageUrl = _imageUrl.Replace("userhash=", "userhash=" + hash);
                                }
                                else if (att.Name.Trim().ToLowerInvariant() == "valign")
                                {
                                    tmp = att.Value.Trim().ToLowerInvariant();
                                    if (tmp == "top")
                                        _valign = VerticalAlignment.Top;
                                    else if (tmp == "bottom")
                                        _valign = VerticalAlignment.Bottom;
                                    else if (tmp == "stretch")
                                        _valign = VerticalAlignment.Stretch;
                                    else
                                        _valign = VerticalAlignment.Center;
                                }
                                else if (att.Name.Trim().ToLowerInvariant() == "halign")
                                {
                                    tmp = att.Value.Trim().ToLowerInvariant();
                                    if (tmp == "left")
                                        _halign = HorizontalAlignment.Left;
                                    else if (tmp == "center")
                                        _halign = HorizontalAlignment.Center;
                                    else if (tmp == "stretch")
                                        _halign = HorizontalAlignment.Stretch;
                                    else
                                        _halign = HorizontalAlignment.Right;
                                }
                                else if (att.Name.Trim().ToLowerInvariant() == "textrelation")
                                {
                                    tmp = att.Value.Trim().ToLowerInvariant();
                                    if (tmp == "imageabovetext")
                                        _textRelation = TextRelation.ImageAboveText;
                                    else if (tmp == "imagebelowtext")
                                        _textRelation = TextRelation.ImageBelowText;
                                    else if (tmp == "overlay")
                                        _textRelation = TextRelation.Overlay;
                                    else if (tmp == "imageleftoftext")
                                        _textRelation = TextRelation.ImageLeftOfText;
                                    else
                                        _textRelation = TextRelation.ImageRightOfText;
                                }
                            }
                        }
                    }

                    BuildImage();
                }
            }

            #endregion

            #region "Public Members"

            /// <summary>
            /// Requires a non-blank name and URL. Alignment values always have a default, so they
            /// never make an entry invalid.
            /// </summary>
            public bool IsValid
            {
                get { return (_key != null && _imageUrl != null && 
                            _key.Trim().Length > 0 && _imageUrl.Trim().Length > 0); }
            }

            public VerticalAlignment VerticalAlignment
            {
                get { return _valign; }
            }

            public HorizontalAlignment HorizontalAlignment
            {
                get { return _halign; }
            }

            public TextRelation TextRelation
            {
                get { return _textRelation; }
            }
            #endregion
        }

        /// <summary>
        /// A menu-style link from the manifest, with an id, display text and URL. It has no image
        /// and no lock around its launch, because PerformSystemAction does its own filtering.
        /// </summary>
        public class WebAction
        {
            private object _lockObj = new object();
            private string _key = string.Empty;
            private string _title = string.Empty;
            private string _url = string.Empty;

            #region "Constructors"
            public WebAction(XmlElement ele, string hash)
            {
                lock (_lockObj)
                {
                    if (ele != null)
                    {
                        if (ele.HasAttributes)
                        {
                            foreach (XmlAttribute att in ele.Attributes)
                            {
                                if (att.Name.Trim().ToLowerInvariant() == "id")
                                    _key = att.Value.Trim();
                                else if (att.Name.Trim().ToLowerInvariant() == "text")
                                    _title = att.Value.Trim();
                                else if (att.Name.Trim().ToLowerInvariant() == "url")
                                {
                                    _url = att.Value.Trim();
                                }
                            }
                        }
                    }
                    // Runs after the attribute loop, so the hash is inserted even when the url
                    // attribute is missing. On an empty URL this changes nothing and IsValid
                    // rejects the entry.
                    _url = _url.Replace("userhash=", "userhash=" + hash);
                }
            }
            #endregion

            #region "Public Members"
            public bool IsValid
            {
                get { return (_key != null && _url != null && _title != null && 
                    _key.Trim().Length > 0 && _url.Trim().Length > 0 && _title.Trim().Length > 0); }
            }

            public string Key
            {
                get { return _key; }
            }

            public string Url
            {
                get { return _url; }
            }

            public string Title
            {
                get { return _title; }
            }

            public void PerformAction()
            {
                WebBug.PerformSystemAction(_url);
            }
            #endregion
        }

            
        /// <summary>
        /// A tab from the manifest, keyed by its title, with a URL that has the hash inserted and
        /// an optional last-update time.
        /// </summary>
        public class TabInfo
        {
            private object _lockObj = new object();
            private string _key = string.Empty;
            private string _url = string.Empty;
            private DateTime _lastUpdated = DateTime.MinValue;

            #region "Constructors"
            public TabInfo(XmlElement ele, string hash)
            {
                lock (_lockObj)
                {
                    if (ele != null)
                    {
                        if (ele.HasAttributes)
                        {
                            if (ele.HasAttribute("title"))
                                _key = ele.GetAttribute("title").Trim();

                            if (ele.HasAttribute("url"))
                            {
                                _url = ele.GetAttribute("url").Trim();
                                _url = _url.Replace("userhash=", "userhash=" + hash);
                            }

                            if (ele.HasAttribute("lastupdate"))
                            {
                                string dstring = ele.GetAttribute("lastupdate").Trim();
                                // Parsed with the current culture. On failure TryParse sets
                                // _lastUpdated to DateTime.MinValue, the same value as when the
                                // attribute is absent.
                                DateTime.TryParse(dstring, out _lastUpdated);
                            }
                        }
                    }
                }
            }

            #endregion

            #region "Public Members"
            /// <summary>
            /// Requires a non-blank title and URL. A missing or unparsable lastupdate doesn't
            /// affect validity.
            /// </summary>
            public bool IsValid
            {
                get { return (_key != null && _url != null && _key.Trim().Length > 0 && _url.Trim().Length > 0); }
            }

            public string Key
            {
                get { return _key; }
            }

            public string Url
            {
                get { return _url; }
            }

            public DateTime LastUpdated
            {
                get { return _lastUpdated; }
            }
            #endregion
        }
    }
}
