// Stand-in of Weibo's sign-in page and API (api.weibo.com, api.t.sina.com.cn): the calls xWeibo
// and ItemPage make, with the error bodies xWeibo maps ("error":"..." read by a regex).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SkiaSharp;

namespace NewsLive.StubServer
{
    public class WeiboPost
    {
        public string Token, Text;
        public byte[] Pic;
    }

    public class Weibo
    {
        public const long Uid = 123456;
        public const string ScreenName = "新闻直播用户";
        public int ExpiresIn = 86400;

        /// <summary>Tokens given by the sign-in page, with the time each one expires.</summary>
        public readonly Dictionary<string, DateTime> Tokens = new Dictionary<string, DateTime>();
        public readonly List<WeiboPost> Posts = new List<WeiboPost>();

        public Reply Handle(string path, Dictionary<string, string> query, string contentType, byte[] body)
        {
            // The real authorize page shows a sign-in and consent form and checks client_id. Here
            // no form is shown and client_id is ignored. A token is minted at once and returned by
            // a 302 straight to redirect_uri, in the fragment. The only error is the one for a
            // missing redirect_uri.
            if (path == "/oauth2/authorize")
            {
                if (!query.TryGetValue("redirect_uri", out string back)) return Error("redirect_uri_mismatch", 21322);
                string token = "2.00" + Guid.NewGuid().ToString("N");
                Tokens[token] = DateTime.Now.AddSeconds(ExpiresIn);
                return new Reply() { Status = 302, Type = "text/html", Location = back + "#access_token=" + token + "&expires_in=" + ExpiresIn + "&" };
            }

            Dictionary<string, string> form = query;
            byte[] pic = null;
            if (contentType != null && contentType.StartsWith("multipart/form-data"))
            {
                form = Multipart(body, contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"'), out pic);
                if (form.ContainsKey("status")) form["status"] = Uri.UnescapeDataString(form["status"]);
            }
            else if (body.Length > 0)
            {
                form = Server.Form(Encoding.UTF8.GetString(body));
            }

            // The token is read only from the access_token field, taken from the query string, a
            // url-encoded body or a multipart field. A token sent in an Authorization header is
            // not looked at here, so such a request is answered with the "auth faild!" error.
            if (!form.TryGetValue("access_token", out string tok) || tok.Length == 0) return Error("auth faild!", 21301);
            if (!Tokens.TryGetValue(tok, out DateTime expires) || expires < DateTime.Now) return Error("expired_token", 21327);

            switch (path)
            {
                case "/2/account/get_uid.json":
                    return Json(200, "{\"uid\":" + Uid + "}");
                case "/2/users/show.json":
                    return Json(200, "{\"id\":" + Uid + ",\"screen_name\":" + Quote(ScreenName) + ",\"name\":" + Quote(ScreenName) + "}");
                case "/2/statuses/update.json":
                case "/2/statuses/upload.json":
                    string text = form.GetValueOrDefault("status") ?? "";
                    if (text.Length == 0) return Error("content is null!", 20008);
                    if (path.EndsWith("upload.json"))
                    {
                        if (!Decodable(pic)) return Error("unsupported image type, only suport JPG, GIF, PNG!", 20005);
                    }
                    if (Posts.Any(p => p.Token == tok && p.Text == text)) return Error("repeat content!", 20019);
                    Posts.Add(new WeiboPost() { Token = tok, Text = text, Pic = pic });
                    return Json(200, "{\"id\":" + (3500000000L + Posts.Count) + ",\"text\":" + Quote(text) +
                        ",\"user\":{\"id\":" + Uid + "}}");
            }
            return Json(404, "{\"error\":\"api not found\",\"error_code\":10014}");
        }

        private static bool Decodable(byte[] pic)
        {
            try
            {
                using (var bitmap = SKBitmap.Decode(pic))
                {
                    return bitmap != null;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>A JSON string, other characters than quote and backslash left as they are.</summary>
        private static string Quote(string s)
        {
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static Reply Error(string error, int code)
        {
            return Json(400, "{\"error\":" + Quote(error) + ",\"error_code\":" + code + "}");
        }

        private static Reply Json(int status, string json)
        {
            return Reply.Text(status, "application/json; charset=utf-8", json);
        }

        /// <summary>
        /// The text fields of a multipart body, and the bytes of its "pic" part. Lines may end in
        /// CRLF or, as xWeibo writes them on Linux, in LF alone.
        /// </summary>
        private static Dictionary<string, string> Multipart(byte[] body, string boundary, out byte[] pic)
        {
            var form = new Dictionary<string, string>();
            pic = null;
            byte[] mark = Encoding.ASCII.GetBytes("--" + boundary);
            int at = IndexOf(body, mark, 0);
            while (at >= 0)
            {
                int start = at + mark.Length;
                if (start + 1 < body.Length && body[start] == '-' && body[start + 1] == '-') break;
                int next = IndexOf(body, mark, start);
                if (next < 0) break;
                start = Array.IndexOf(body, (byte)'\n', start) + 1;
                int end = next;
                if (end > start && body[end - 1] == '\n') end--;
                if (end > start && body[end - 1] == '\r') end--;
                int blank = IndexOf(body, new byte[] { (byte)'\n', (byte)'\n' }, start);
                int blankCr = IndexOf(body, new byte[] { (byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n' }, start);
                int headEnd = blankCr >= 0 && (blank < 0 || blankCr < blank) ? blankCr + 4 : blank + 2;
                if (headEnd >= 2 && headEnd <= end)
                {
                    string head = Encoding.UTF8.GetString(body, start, headEnd - start);
                    int n = head.IndexOf("name=\"");
                    string name = n < 0 ? "" : head.Substring(n + 6, head.IndexOf('"', n + 6) - n - 6);
                    if (name == "pic")
                        pic = body.Skip(headEnd).Take(end - headEnd).ToArray();
                    else
                        form[name] = Encoding.UTF8.GetString(body, headEnd, end - headEnd);
                }
                at = next;
            }
            return form;
        }

        private static int IndexOf(byte[] data, byte[] what, int from)
        {
            for (int i = from; i <= data.Length - what.Length; i++)
            {
                int j = 0;
                while (j < what.Length && data[i + j] == what[j]) j++;
                if (j == what.Length) return i;
            }
            return -1;
        }
    }
}
