// Stand-in for the vendor's RalsaRix HRMS server (not the real one): reading query strings and multipart bodies.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace RalsaRixServer
{
    static class Http
    {
        /// <summary>Keys are case-insensitive; the first of a repeated key wins; '+' is a space.</summary>
        public static Dictionary<string, string> ParseQuery(string query)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int i = pair.IndexOf('=');
                string k = Decode(i < 0 ? pair : pair.Substring(0, i)), v = i < 0 ? "" : Decode(pair.Substring(i + 1));
                if (!d.ContainsKey(k)) d[k] = v;
            }
            return d;
        }

        static string Decode(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

        /// <summary>The parts of a multipart/form-data body by name.</summary>
        public static Dictionary<string, byte[]> ReadParts(HttpListenerRequest req)
        {
            var parts = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            if (!req.HasEntityBody) return parts;
            byte[] body;
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
            string ct = req.ContentType ?? "";
            var bm = Regex.Match(ct, "boundary=\"?([^\";]+)\"?", RegexOptions.IgnoreCase);
            if (ct.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) && bm.Success)
            {
                byte[] delim = Encoding.ASCII.GetBytes("--" + bm.Groups[1].Value);
                byte[] crlf2 = Encoding.ASCII.GetBytes("\r\n\r\n");
                int pos = body.AsSpan().IndexOf(delim);
                while (pos >= 0)
                {
                    int start = pos + delim.Length;
                    if (start + 1 >= body.Length || (body[start] == '-' && body[start + 1] == '-')) break;
                    start += 2;
                    int headEnd = body.AsSpan(start).IndexOf(crlf2);
                    if (headEnd < 0) break;
                    string headers = Encoding.UTF8.GetString(body, start, headEnd);
                    int dataStart = start + headEnd + 4;
                    int next = body.AsSpan(dataStart).IndexOf(delim);
                    if (next < 0) break;
                    next += dataStart;
                    var nm = Regex.Match(headers, "(?:^|;)\\s*name=\"?([^\";\\r\\n]*)\"?", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    if (nm.Success) parts[nm.Groups[1].Value] = body[dataStart..Math.Max(dataStart, next - 2)];
                    pos = next;
                }
            }
            return parts;
        }
    }
}
