/*
 * Calls three Weibo HTTP endpoints with one access token: read the current uid, read a user's
 * screen name, and post a status with or without a picture. Each public call resets the error
 * state, stores its callback and action kind in instance fields, and starts an async request.
 * POSTs go through WriteRequest and then GetResponse, while GETs go straight to GetResponse. Every
 * path, including early failures, ends in EndAny. EndAny pulls the wanted value out of the raw
 * body with a regex and invokes the callback. Because the request, body and result live in shared
 * fields, each instance should run one call at a time.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace NewsLive
{
    public class xWeibo
    {
        /// <summary>
        /// Authorization page address asking for a token response (response_type=token) rather than
        /// a code, with the mobile display.
        /// </summary>
        public const string WEIBO_GET_AUTH_URL = @"https://api.t.sina.com.cn/oauth2/authorize?client_id=YOUR_WEIBO_APP_KEY&display=mobile&redirect_uri=http%3A%2F%2Fwww.brarenia.com/blank.php%2F%23weibo_back&response_type=token";

        /// <summary>
        /// The request in flight; each public call overwrites it, and GetResponse and WriteRequest
        /// read it back from here instead of from the async state.
        /// </summary>
        private HttpWebRequest _request;
        private string WeiboAccessToken;
        /// <summary>
        /// Invoked by EndAny after both success and failure; callers check ErrorType to tell the
        /// two apart.
        /// </summary>
        private Action _Callback;
        /// <summary>
        /// The whole body is buffered here first, because the request stream is only available
        /// later, in WriteRequest.
        /// </summary>
        private MemoryStream postStream;

        private enum ACTION_TYPE
        {
            STATUSES_UPLOAD,
            USERS_SHOW,
            ACCOUNT_GET_UID
        }

        private ACTION_TYPE currentAction;
        /// <summary>
        /// Only StatusesUpload sets this; it tells WriteRequest to copy postStream into the
        /// request.
        /// </summary>
        private bool HasPost;

        private string responseOriginal;

        /// <summary>
        /// Filled only when the call succeeds and the regex matches; the public calls do not reset
        /// them, so they keep any earlier value otherwise.
        /// </summary>
        public string responseUid;
        public string responseScreenName;

        public enum ERROR_TYPE_ENUM
        {
            NONE,
            UNKNOW,
            ERROR_AUTH_FAILD,
            ERROR_REPEAT_CONTENT,
            ERROR_EXPIRED_TOKEN
        }

        public ERROR_TYPE_ENUM ErrorType { get; private set; }
        public string ErrorMessage { get; private set; }

        public xWeibo(string Token)
        {
            WeiboAccessToken = Token;
            ErrorType = ERROR_TYPE_ENUM.NONE;
            ErrorMessage = string.Empty;

            responseOriginal = "";
        }

        /// <summary>
        /// GETs account/get_uid; on success EndAny stores the digits after "uid": in responseUid as
        /// a string.
        /// </summary>
        public void UsersGetUid(Action callback)
        {
            _Callback = callback;
            currentAction = ACTION_TYPE.ACCOUNT_GET_UID;
            ErrorType = ERROR_TYPE_ENUM.NONE;
            ErrorMessage = string.Empty;
            HasPost = false;

            try
            {
                _request = WebRequest.Create(new Uri("https://api.weibo.com/2/account/get_uid.json?access_token=" + WeiboAccessToken)) as HttpWebRequest;
            }
            catch
            {
                // A failure here runs EndAny at once, so the callback fires before this method
                // returns.
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
                return;
            }

            _request.Method = "GET";

            try
            {
                _request.BeginGetResponse(GetResponse, _request);
            }
            catch
            {
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
            }
        }

        /// <summary>
        /// GETs users/show for the given uid; EndAny then stores screen_name in responseScreenName.
        /// </summary>
        public void UsersShow(long uid, Action callback)
        {
            _Callback = callback;
            currentAction = ACTION_TYPE.USERS_SHOW;
            ErrorType = ERROR_TYPE_ENUM.NONE;
            ErrorMessage = string.Empty;
            HasPost = false;

            try
            {
                _request = WebRequest.Create(new Uri("https://api.weibo.com/2/users/show.json?access_token=" + WeiboAccessToken + "&uid=" + uid.ToString())) as HttpWebRequest;
            }
            catch
            {
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
                return;
            }

            _request.Method = "GET";

            try
            {
                _request.BeginGetResponse(GetResponse, _request);
            }
            catch
            {
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
            }
        }

        /// <summary>
        /// A null upload posts a form-encoded update; a picture switches to upload.json with a
        /// multipart body carrying the token, the status and the bytes.
        /// </summary>
        public void StatusesUpload(string status, byte[] upload, Action callback)
        {
            _Callback = callback;
            currentAction = ACTION_TYPE.STATUSES_UPLOAD;
            ErrorType = ERROR_TYPE_ENUM.NONE;
            ErrorMessage = string.Empty;
            HasPost = true;

            try
            {
                if (upload == null)
                {
                    _request = WebRequest.Create(new Uri("https://api.weibo.com/2/statuses/update.json")) as HttpWebRequest;
                }
                else
                {
                    _request = WebRequest.Create(new Uri("https://api.weibo.com/2/statuses/upload.json")) as HttpWebRequest;
                }
            }
            catch
            {
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
                return;
            }

            _request.Method = "POST";
            _request.Headers["Host"] = "api.weibo.com";
            _request.Headers["Connection"] = "keep-alive";
            _request.AllowReadStreamBuffering = true;
            postStream = new MemoryStream();

            // The status is percent-escaped before either body is built, so the multipart status
            // field also carries escaped text.
            status = System.Uri.EscapeDataString(status);

            if (upload != null)
            {
                // The boundary is "----" plus the current tick count in hex, which also closes the
                // body as "--" + boundary + "--".
                string boundary = "----" + DateTime.Now.Ticks.ToString("x");
                _request.ContentType = "multipart/form-data; boundary=" + boundary;

                Dictionary<string, object> postData = new Dictionary<string, object>();
                postData.Add("access_token", WeiboAccessToken);
                postData.Add("status", status);
                postData.Add("pic", upload);

                writeMultipartObject(postStream, postData, boundary);
            }
            else
            {
                _request.ContentType = "application/x-www-form-urlencoded";

                // For status "a b" the body ends "&status=a%20b", sent as UTF-8 bytes.
                string postData = "access_token=" + WeiboAccessToken;
                postData += "&" + "status=" + status;

                byte[] _data = Encoding.UTF8.GetBytes(postData);
                postStream.Write(_data, 0, _data.Length);
            }

            try
            {
                // The body goes out in WriteRequest, which then starts the response read.
                _request.BeginGetRequestStream(WriteRequest, _request);
            }
            catch
            {
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
            }
        }

        private void WriteRequest(IAsyncResult result)
        {
            try
            {
                if (HasPost)
                {
                    Stream postStreamReq = _request.EndGetRequestStream(result);
                    // Copies the buffered body in one go, then closes both streams; postStream
                    // cannot be reused after this.
                    postStream.WriteTo(postStreamReq);
                    postStreamReq.Close();
                    postStream.Close();
                }

                _request.BeginGetResponse(GetResponse, _request);
            }
            catch
            {
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
            }
        }

        private void GetResponse(IAsyncResult result)
        {
            HttpWebResponse response;

            try
            {
                // Error statuses surface as a WebException that still carries the server's
                // response, handled below.
                response = _request.EndGetResponse(result) as HttpWebResponse;
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                    EndAny();
                    return;
                }
                StreamReader _sr = new StreamReader(response.GetResponseStream());
                string _data = _sr.ReadToEnd();
                responseOriginal = _data;
                // Takes the first "error":"..." string value. Example: a body with
                // "error":"expired_token" gives ERROR_EXPIRED_TOKEN, with ErrorMessage
                // "expired_token".
                Regex reg = new Regex(@"""error"":""(.*?)""");

                Match _match = reg.Match(_data);
                if (_match.Success)
                {
                    string _errorMsg = _match.Groups[1].Value;

                    switch (_errorMsg)
                    {
                        case "auth faild!":
                            ErrorType = ERROR_TYPE_ENUM.ERROR_AUTH_FAILD;
                            break;

                        case "repeat content!":
                            ErrorType = ERROR_TYPE_ENUM.ERROR_REPEAT_CONTENT;
                            break;

                        case "expired_token":
                            ErrorType = ERROR_TYPE_ENUM.ERROR_EXPIRED_TOKEN;
                            break;

                        default:
                            ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                            break;
                    }

                    ErrorMessage = _errorMsg;
                }
                else
                {
                    // With no error field the whole body becomes ErrorMessage, so callers still
                    // see what the server sent.
                    ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                    ErrorMessage = _data;
                }

                EndAny();
                return;
            }
            catch
            {
                ErrorType = ERROR_TYPE_ENUM.UNKNOW;
                EndAny();
                return;
            }

            StreamReader sr = new StreamReader(response.GetResponseStream());
            string data = sr.ReadToEnd();
            responseOriginal = data;
            sr.Close();
            response.Close();
            // Only the success path clears the request field before EndAny.
            _request = null;
            EndAny();
        }

        private void EndAny()
        {
            // Parsing runs only when no error was recorded. Example: a body containing "uid":12345
            // sets responseUid to "12345"; the pattern needs no space after the colon.
            if (ErrorType == ERROR_TYPE_ENUM.NONE)
            {
                Regex reg;
                Match _match;
                switch (currentAction)
                {
                    case ACTION_TYPE.ACCOUNT_GET_UID:
                        reg = new Regex(@"""uid"":(\d+)");
                        _match = reg.Match(responseOriginal);
                        if (_match.Success)
                        {
                            responseUid = _match.Groups[1].Value;
                        }
                        break;

                    case ACTION_TYPE.USERS_SHOW:
                        reg = new Regex(@"""screen_name"":""(.*?)""");
                        _match = reg.Match(responseOriginal);
                        if (_match.Success)
                        {
                            responseScreenName = _match.Groups[1].Value;
                        }
                        break;
                }
            }
            if (_Callback != null)
            {
                // The callback is handed to UIThreadInvoke rather than called directly from the
                // network callback thread.
                _Callback.UIThreadInvoke();
            }
        }

        /// <summary>
        /// data must be a Dictionary&lt;string, object&gt;; each entry is written as a part, then
        /// the closing boundary. Flush matters because the writer is left open so postStream stays
        /// usable.
        /// </summary>
        public void writeMultipartObject(Stream stream, object data, string boundary)
        {
            StreamWriter writer = new StreamWriter(stream);
            if (data != null)
            {
                foreach (var entry in data as Dictionary<string, object>)
                {
                    WriteEntry(writer, entry.Key, entry.Value, boundary);
                }
            }
            writer.Write("--");
            writer.Write(boundary);
            writer.WriteLine("--");
            writer.Flush();
        }

        /// <summary>
        /// Null values write nothing, not even a boundary. A byte[] becomes a file part named
        /// sentPhoto.jpg; any other value is written as text via ToString.
        /// </summary>
        private void WriteEntry(StreamWriter writer, string key, object value, string boundary)
        {
            if (value != null)
            {
                writer.Write("--");
                writer.WriteLine(boundary);

                if (value is byte[])
                {
                    byte[] val = value as byte[];
                    writer.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", key, "sentPhoto.jpg");
                    writer.WriteLine("Content-Type: application/octet-stream");
                    writer.WriteLine("Content-Length: " + val.Length);
                    writer.WriteLine();
                    // The headers must be flushed before raw bytes go to BaseStream, or the
                    // buffered text would land after the picture.
                    writer.Flush();

                    Stream stream = writer.BaseStream;
                    stream.Write(val, 0, val.Length);
                    stream.Flush();
                    writer.WriteLine();
                }
                else
                {
                    writer.WriteLine("Content-Disposition: form-data; name=\"{0}\"", key);
                    writer.WriteLine();
                    writer.WriteLine(value.ToString());
                }
            }
        }
    }
}
