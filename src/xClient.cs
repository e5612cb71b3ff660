/*
 * Sends XML requests to one HTTP endpoint and turns the XML replies into result properties. Each
 * Begin method returns at once if a request is already open. Otherwise it records the request kind
 * and callback, builds a Request document that starts with Header and DevID elements, and calls
 * OpenRequest. The request then passes through WriteRequest and GetResponse. GetResponse checks
 * the reply's Header, stores the document and calls the End method for the recorded kind. EndAny
 * then runs the callback on the UI thread and clears Connecting, so each instance handles only one
 * request at a time.
 */
using System;
using System.Net;
using System.Xml.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Phone.Info;
using System.IO;

namespace NewsLive
{
    /// <summary>
    /// The instance fields hold state for one request at a time. A Begin method must not be called
    /// again until the callback has run, or the shared fields are overwritten.
    /// </summary>
    public class xClient
    {
        /// <summary>
        /// Records which request is in flight, so GetResponse knows which End method should read
        /// the reply. PUSH has no case in that switch, so a push reply only goes through the
        /// success check.
        /// </summary>
        private enum ConectionHeader
        {
            GET,
            COUNT,
            CATEGORY,
            SYNC,
            PUSH,
            CONTENT,
            FAVORITE,
            FAVORITE_URL,
        }

        #region Data
        /// <summary>
        /// Set once per process by the static constructor, and sent as DevID in every request.
        /// </summary>
        private static string _uniqueID;

        public static string UniqueID { get { return xClient._uniqueID; } }

        /// <summary>
        /// Written by each Begin method before OpenRequest and read by GetResponse on the response
        /// callback.
        /// </summary>
        ConectionHeader _Header;

        /// <summary>
        /// Shared by OpenRequest, WriteRequest and GetResponse, because the asynchronous steps
        /// reach the request through this field and not through the IAsyncResult state.
        /// </summary>
        HttpWebRequest _request;
        /// <summary>
        /// Built by a Begin method, serialized by WriteRequest, then set to null there.
        /// </summary>
        XDocument _postXML;

        /// <summary>
        /// Run through EndAny when a request finishes, whether it succeeded or failed. It is not
        /// run when a Begin call returns early.
        /// </summary>
        Action _CallbackAction;


        /// <summary>
        /// Reset to null by OpenRequest and set only after a reply passes the Header check, so End
        /// methods see only successful replies.
        /// </summary>
        private XDocument _XmlResult;

        private XDocument XmlResult {
            get {
                return this._XmlResult;
            }
        }

        /// <summary>
        /// True from OpenRequest until EndAny. Each Begin method checks it and silently ignores the
        /// call while it is true.
        /// </summary>
        public bool Connecting { get; private set; }

        public DataInformaton.CategoryInformation[] responseCategory { get; private set; }
        public DataInformaton.CategoryInformation[] responseSubscribe { get; private set; }
        public DataInformaton.ItemInformation[] responseItem { get; private set; }
        public XDocument responseContent { get; private set; }
        public int responseCount { get; private set; }
        public string responseFavoriteURL { get; private set; }

        /// <summary>
        /// Holds a snapshot of the unsynced entries taken when the favorite request was built.
        /// EndFavorite reads this snapshot and not the live collection.
        /// </summary>
        IEnumerable<DataInformaton.FavoritesInformation> requestFavorite;

        /// <summary>
        /// Cleared at the start of each request. It is set by any transport failure, by a
        /// non-success Header, or by an End method that cannot read its element.
        /// </summary>
        private bool _ActionError;
        public bool ActionError { get { return this._ActionError; } }

        /// <summary>
        /// Runs before any member is first used, so UniqueID is ready for every request.
        /// </summary>
        static xClient()
        {
            // BitConverter gives hyphen-separated hex, which is then joined; for example, bytes
            // 0x0A,0xFF become "0A-FF" and then "0AFF".
            byte[] did = (byte[])DeviceExtendedProperties.GetValue("DeviceUniqueId");
            _uniqueID = BitConverter.ToString(did).Replace("-", "");

        }
        #endregion

        public xClient()
        {
            Connecting = false;
        }

        #region Count
        /// <summary>
        /// Asks for the number of items published between the two dates, with no category filter.
        /// EndCount stores the answer in responseCount.
        /// </summary>
        public void BeginCount(DateTime pubDate_Begin, DateTime pubDate_End, Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.COUNT;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "count"),
                new XElement("DevID", UniqueID),
                new XElement("pubDate",
                    new XElement("Begin", pubDate_Begin),
                    new XElement("End", pubDate_End)));

            OpenRequest();
        }
        /// <summary>
        /// Same as the unfiltered count, but narrowed to one category unless that category's
        /// DisplayIndex is -1.
        /// </summary>
        public void BeginCount(DateTime pubDate_Begin, DateTime pubDate_End, DataInformaton.CategoryInformation c, Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.COUNT;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "count"),
                new XElement("DevID", UniqueID),
                new XElement("pubDate",
                    new XElement("Begin", pubDate_Begin),
                    new XElement("End", pubDate_End)));

            // A category with DisplayIndex -1 adds no Category element, so the request is the same
            // as the unfiltered overload.
            if (c.DisplayIndex != -1)
            {
                _postXML.Root.Add(new XElement("Category", new XElement("Name", c.Name)));
            }

            OpenRequest();
        }

        /// <summary>
        /// Counts the items for one source. The source's parent category gives the Category name.
        /// </summary>
        public void BeginCount(DateTime pubDate_Begin, DateTime pubDate_End, DataInformaton.SourceInformation s, Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.COUNT;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "count"),
                new XElement("DevID", UniqueID),
                new XElement("pubDate",
                    new XElement("Begin", pubDate_Begin),
                    new XElement("End", pubDate_End)));

            // If a source has the same name as its parent category, it is sent as the category
            // alone. For example, source "Sports" under "Sports" sends only Name, while "Reuters"
            // under "World" also adds a Source element.
            if (s.Name == s.parent.Name)
                _postXML.Root.Add(new XElement("Category", new XElement("Name", s.parent.Name)));
            else
                _postXML.Root.Add(new XElement("Category",
                    new XElement("Name", s.parent.Name),
                    new XElement("Source", new XElement("Name", s.Name))));

            OpenRequest();
        }

        /// <summary>
        /// Falls back to 0 when the reply has no Count element. Convert.ToInt32 throws on text that
        /// is not numeric, and that exception is not caught here.
        /// </summary>
        private void EndCount()
        {
            if (this.XmlResult != null && this.XmlResult.Root.Element("Count") != null)
            {
                this.responseCount = Convert.ToInt32(this.XmlResult.Root.Element("Count").Value);
            }
            else
            {
                this.responseCount = 0;
            }
        }
        #endregion
        #region Get
        /// <summary>
        /// Fetches the items between the two dates, with no Limit element. EndGet puts the parsed
        /// items into responseItem.
        /// </summary>
        public void BeginGet(DateTime pubDate_Begin, DateTime pubDate_End, Action callback, bool WithContent = false)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.GET;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "get"),
                new XElement("DevID", UniqueID),
                new XElement("pubDate",
                    new XElement("Begin", pubDate_Begin),
                    new XElement("End", pubDate_End)));
            // WithContent is sent only when true. When it is false the element is left out rather
            // than sent as "false".
            if (WithContent)
            {
                _postXML.Root.Add(new XElement("WithContent","true")); 
            }

            OpenRequest();
        }
        /// <summary>
        /// Like BeginGet, but always asks for at most 10 items and may filter by category, as
        /// BeginCount does.
        /// </summary>
        public void BeginGetCategory(DateTime pubDate_Begin, DateTime pubDate_End, DataInformaton.CategoryInformation cate, Action callback, bool WithContent = false)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.GET;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "get"),
                new XElement("DevID", UniqueID),
                new XElement("Limit", 10),
                new XElement("pubDate",
                    new XElement("Begin", pubDate_Begin),
                    new XElement("End", pubDate_End)));

            if (cate.DisplayIndex != -1)
            {
                _postXML.Root.Add(new XElement("Category", new XElement("Name", cate.Name)));
            }
            if (WithContent)
            {
                _postXML.Root.Add(new XElement("WithContent", "true"));
            }

            OpenRequest();
        }
        /// <summary>
        /// Fetches at most 10 items for one source. The Category and Source elements are built by
        /// the same rule as the source overload of BeginCount.
        /// </summary>
        public void BeginGetCategorySource(DateTime pubDate_Begin, DateTime pubDate_End, DataInformaton.SourceInformation s, Action callback, bool WithContent = false)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.GET;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "get"),
                new XElement("DevID", UniqueID),
                new XElement("Limit", 10),
                new XElement("pubDate",
                    new XElement("Begin", pubDate_Begin),
                    new XElement("End", pubDate_End)));

            if (s.Name == s.parent.Name)
                _postXML.Root.Add(new XElement("Category", new XElement("Name", s.parent.Name)));
            else
                _postXML.Root.Add(new XElement("Category",
                    new XElement("Name", s.parent.Name),
                    new XElement("Source", new XElement("Name", s.Name))));


            if (WithContent)
            {
                _postXML.Root.Add(new XElement("WithContent", "true"));
            }

            OpenRequest();
        }

        /// <summary>
        /// Asks for items ordered by Hit, limited to the hours since xSetting.LastRuntime. This
        /// request sends no pubDate element.
        /// </summary>
        public void BeginGetHot(Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.GET;
            _CallbackAction = callback;

            Int32 Limit;
            var dt = DateTime.Now;
            var timespan = dt.Subtract(xSetting.LastRuntime);

            // Convert.ToInt32 rounds the hours to the nearest whole number, then the result is
            // clamped to 3 through 48. For example, 10.4 hours gives 10, 1 hour gives 3, and 100
            // hours gives 48.
            Limit = Convert.ToInt32(timespan.TotalHours);
            if (Limit < 3) Limit = 3;
            if (Limit > 48) Limit = 48;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "get"),
                new XElement("DevID", UniqueID),
                new XElement("OrderBy", 
                    new XElement("Hit"), 
                    new XElement("LimitHour", Limit))
                );

            OpenRequest();
        }

        /// <summary>
        /// A reply without a Content element gives an empty array rather than null, so callers can
        /// loop over responseItem without a check.
        /// </summary>
        private void EndGet()
        {
            if (this.XmlResult != null && this.XmlResult.Root.Element("Content") != null)
            {
                this.responseItem = this.XmlResult.Root.Element("Content").Elements("Item").Select(
                        query => new DataInformaton.ItemInformation(query)).ToArray();
            }
            else
            {
                this.responseItem = new DataInformaton.ItemInformation[0];
            }
        }
        #endregion
        #region Content
        /// <summary>
        /// Asks for the content of one item, found by its link. EndContent parses the reply into
        /// responseContent.
        /// </summary>
        public void BeginContent(Uri ItemLink, Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.CONTENT;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "content"),
                new XElement("DevID", UniqueID),
                new XElement("ItemLink", ItemLink)
            );

            OpenRequest();
        }
        private void EndContent()
        {
            // XmlResult is never null here, because GetResponse sets it before the switch. If
            // Content is missing, nothing is set and responseContent keeps its value from an
            // earlier request.
            if (this.XmlResult.Root.Element("Content") != null)
            {
                try
                {
                    // The Content element's text is itself an XML document. If that text does not
                    // parse, ActionError is set instead of an exception.
                    this.responseContent = XDocument.Parse(this.XmlResult.Root.Element("Content").Value);
                }
                catch
                {
                    this._ActionError = true;
                }
            }
        }
        #endregion
        #region Favorite
        /// <summary>
        /// Sends only the entries whose Sync flag is false. Each one becomes a FavoriteLink with
        /// Add or Sub, the link, and its time.
        /// </summary>
        public void BeginFavorite(IEnumerable<DataInformaton.FavoritesInformation> favs, Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.FAVORITE;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "favorite"),
                new XElement("DevID", UniqueID),
                favs.Where(q => !q.Sync).Select(q => new XElement("FavoriteLink",
                    new XElement("Action", q.IsAdd ? "Add" : "Sub"),
                    new XElement("Link", q.Link),
                    new XElement("Time", q.addTime.ToXString())))
            );

            // The entries sent are kept so they can be marked as synced once the server reports
            // success; a change made meanwhile is not among them and waits for the next request.
            this.requestFavorite = favs.Where(q => !q.Sync).ToArray();

            OpenRequest();
        }

        /// <summary>
        /// This runs only after a successful reply. It marks the entries that the request sent.
        /// </summary>
        public void EndFavorite()
        {
            foreach (var q in this.requestFavorite.Where(w=>!w.Sync))
            {
                q.Sync = true;
            }
        }
        #endregion
        #region FavoriteURL
        /// <summary>
        /// Asks the server for a favorites URL. The reply is read by EndFavoriteURL.
        /// </summary>
        public void BeginFavoriteURL(Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.FAVORITE_URL;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "favorite_url"),
                new XElement("DevID", UniqueID)
            );

            OpenRequest();
        }

        /// <summary>
        /// A reply without FavoriteURL is reported through ActionError.
        /// </summary>
        public void EndFavoriteURL()
        {
            if (this.XmlResult.Root.Element("FavoriteURL") != null)
                this.responseFavoriteURL = this.XmlResult.Root.Element("FavoriteURL").Value;
            else
                this._ActionError = true;
        }
        #endregion

        #region Category
        /// <summary>
        /// Asks for the category list. EndCategory puts the parsed categories into
        /// responseCategory.
        /// </summary>
        public void BeginCategory(Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.CATEGORY;
            _CallbackAction = callback;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "category"),
                new XElement("DevID", _uniqueID));

            OpenRequest();
        }
        /// <summary>
        /// If the reply has no Categories element, responseCategory keeps its earlier value and no
        /// error is set.
        /// </summary>
        private void EndCategory()
        {
            if (this.XmlResult.Root.Element("Categories") != null)
            {
                this.responseCategory = this.XmlResult.Root.Element("Categories").Elements("Category").Select(
                        query => new DataInformaton.CategoryInformation(query)).ToArray();

            }
        }
        #endregion
        #region Sync
        /// <summary>
        /// Sends the device's push settings and, if given, its subscriptions and push categories.
        /// The reply's Categories element replaces responseCategory in EndSync.
        /// </summary>
        public void BeginSync(bool DontPush, int PushInterval, DataInformaton.CategoryInformation[] subscribe, DataInformaton.CategoryInformation[] push, Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.SYNC;
            _CallbackAction = callback;

            // When no push channel URL exists, the text "NULL" is sent in its place, so the
            // PushURL element is always present.
            string pushurl = xSetting.channelPushURL != null ? xSetting.channelPushURL.ToString() : "NULL";


            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "sync"),
                new XElement("DevID", _uniqueID),
                new XElement("VER","1.4.0.0"),
                new XElement("DontPush", (DontPush ? 1 : 0)),
                new XElement("PushInterval", PushInterval),
                new XElement("PushURL", pushurl)
                );

            // Each subscribed category carries its SubscribeSource entries as nested Source names.
            // A null array leaves out the whole Subscribe element.
            if (subscribe != null)
            {
                _postXML.Root.Add(new XElement("Subscribe",
                        subscribe.Select(q => new XElement("Category",
                            new XElement("Name", q.Name),
                            q.SubscribeSource.Select(s => new XElement("Source", new XElement("Name", s.Name)))
                        ))));
            }

            if (push != null)
            {
                _postXML.Root.Add(new XElement("Push",
                        push.Select(q => new XElement("Category", new XElement("Name", q.Name)))));
            }

            OpenRequest();
        }

        /// <summary>
        /// Parses the reply in the same way as EndCategory, so a sync reply can also refresh the
        /// category list.
        /// </summary>
        private void EndSync()
        {
            if (this.XmlResult.Root.Element("Categories") != null)
            {
                this.responseCategory = this.XmlResult.Root.Element("Categories").Elements("Category").Select(
                        query => new DataInformaton.CategoryInformation(query)).ToArray();
            }
        }
        #endregion

        #region Push
        /// <summary>
        /// Registers the current push channel URL with the server.
        /// </summary>
        public void BeginPush(Action callback)
        {
            if (Connecting)
                return;

            _Header = ConectionHeader.PUSH;
            _CallbackAction = callback;

            // This check comes after _Header and _CallbackAction are set. With no channel URL the
            // method returns without a request, and the callback is never run.
            if (xSetting.channelPushURL == null)
                return;

            _postXML = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes"),
                        new XElement("Request"));
            _postXML.Root.Add(
                new XElement("Header", "push"),
                new XElement("DevID", _uniqueID),
                new XElement("PushURL", xSetting.channelPushURL.ToString()));

            OpenRequest();

        }
        #endregion

        /// <summary>
        /// The callback is queued on the UI thread first, and the reset of Connecting is queued
        /// after it. Code in the callback therefore still sees Connecting as true, and a new Begin
        /// call made from inside the callback is ignored.
        /// </summary>
        private void EndAny()
        {
            if (this._CallbackAction != null)
            {
                // When there is no callback, Connecting is cleared directly on the current thread
                // instead.
                this._CallbackAction.UIThreadInvoke();
                Extensions.UIThreadInvoke(() => { this.Connecting = false; });
            }
            else 
            {
                this.Connecting = false;
            }
        }

        #region Request
        /// <summary>
        /// Starts the asynchronous chain. Failures while creating the request or starting the
        /// stream call are caught here and end through EndAny with ActionError set.
        /// </summary>
        private void OpenRequest()
        {
            // Clears the error and result from the previous request, so a callback reads only this
            // request's outcome.
            this._ActionError = false;
            this._XmlResult = null;

            // Set before the try, so that even an early failure has a Connecting value that EndAny
            // then clears.
            this.Connecting = true;
            try
            {
                _request = WebRequest.CreateHttp("http://api.example/Interface.php");
            }
            catch
            {
                this._ActionError = true;
                this.EndAny();
                return;
            }
            _request.Method = "POST";
            _request.ContentType = "text/xml; charset=utf-8";
            
            try
            {
                _request.BeginGetRequestStream(WriteRequest, this);
            }
            catch
            {
                this._ActionError = true;
                this.EndAny();
            }
        }

        /// <summary>
        /// Runs on a background thread. The request body is serialized into memory first, then
        /// written to the request stream in one call.
        /// </summary>
        private void WriteRequest(IAsyncResult result)
        {
            MemoryStream ms = new MemoryStream();
            this._postXML.Save(ms);
            // Clearing the document here means it cannot be sent twice. The next Begin call builds
            // a new one.
            this._postXML = null;

            byte[] buffer = ms.ToArray();
            ms.Close();
            try
            {
                using (Stream requstStream = _request.EndGetRequestStream(result))
                {
                    requstStream.Write(buffer, 0, buffer.Length);
                    requstStream.Close();
                }
                // Asks for the response only after the body has been written, because the request
                // stream must be closed first.
                _request.BeginGetResponse(GetResponse, this);
            }
            catch
            {
                this._ActionError = true;
                this.EndAny();
            }
        }

        /// <summary>
        /// Loads the reply as XML. Any network or parse error ends the request with ActionError
        /// set, and no End method runs.
        /// </summary>
        private void GetResponse(IAsyncResult result)
        {
            HttpWebResponse response;
            StreamReader reader;
            XDocument doc;

            try
            {
                response = (HttpWebResponse)_request.EndGetResponse(result);
                reader = new StreamReader(response.GetResponseStream());
                doc = XDocument.Load(reader);
            }
            catch
            {
                this._ActionError = true;
                this.EndAny();
                return;
            }
            reader.Close();
            response.Close();
            _request = null;


            // A reply with no Header element counts as a success. Only a Header whose text is not
            // "success" is treated as an error.
            var header = doc.Root.Element("Header");
            if (header != null && header.Value != "success")
            {
                this._ActionError = true;
                this.EndAny();
                return;
            }

            this._XmlResult = doc;

            // Chooses the parser from the kind recorded by the Begin method. An End method that
            // throws here would stop EndAny from running, and Connecting would stay true.
            switch (_Header)
            {
                case ConectionHeader.SYNC:
                    this.EndSync();
                    break;
                case ConectionHeader.GET:
                    this.EndGet();
                    break;
                case ConectionHeader.COUNT:
                    this.EndCount();
                    break;
                case ConectionHeader.CATEGORY:
                    this.EndCategory();
                    break;
                case ConectionHeader.CONTENT:
                    this.EndContent();
                    break;
                case ConectionHeader.FAVORITE:
                    this.EndFavorite();
                    break;
                case ConectionHeader.FAVORITE_URL:
                    this.EndFavoriteURL();
                    break;
            }

            // Runs after the matching End method, so the response properties are filled before the
            // callback is invoked.
            this.EndAny();
        }
        #endregion

    }
}
