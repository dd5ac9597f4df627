// Stand-in for the vendor's RalsaRix HRMS server (not the real one). It answers the NorviRo app's calls on
// http://127.0.0.1:<port>/ from a small data file, keeps punches in memory and computes every answer from the
// request and what it holds. Any path but its own pages (/Login, /Page) is the API, chosen by the query keys.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalsaRixServer
{
    public sealed class Server : IDisposable
    {
        /// <summary>The 15 bytes the app puts between the punch snap and the odometer snap.</summary>
        public static readonly byte[] SnapSeparator = { 0x00, 0x01, 0x02, 0x78, 0x65, 0x98, 0x23, 0x67, 0xA0, 0xB7, 0xD0, 0xFC, 0xBB, 0x9A, 0x56 };
        public const string FormPrefix = "kdkddkmdmdklm";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        readonly object sync = new object(), logSync = new object();
        readonly DataFile data;
        readonly HttpListener listener = new HttpListener();
        readonly Thread loop;
        readonly TextWriter log;
        readonly List<Punch> punches = new List<Punch>();
        int nextPunchId = 1;

        public string Url { get; }
        /// <summary>A copy of the punches recorded so far, oldest first.</summary>
        public List<Punch> Punches { get { lock (sync) return new List<Punch>(punches); } }

        public Server(string dataFile, int port, TextWriter log)
        {
            this.log = log ?? TextWriter.Null;
            data = JsonConvert.DeserializeObject<DataFile>(File.ReadAllText(dataFile),
                new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            Url = "http://127.0.0.1:" + port.ToString(Inv);
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            loop = new Thread(Accept) { IsBackground = true, Name = "RalsaRixServer" };
            loop.Start();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (ObjectDisposedException) { }
            loop.Join(2000);
        }

        void Log(string line) { lock (logSync) { log.WriteLine(line); log.Flush(); } }

        void Accept()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        sealed class Reply { public int Status = 200; public string ContentType = "application/json; charset=utf-8"; public string Body; public string Location; }

        void Handle(HttpListenerContext ctx)
        {
            Reply reply;
            try
            {
                string raw = ctx.Request.RawUrl ?? "/";
                int qm = raw.IndexOf('?');
                var q = Http.ParseQuery(qm < 0 ? "" : raw.Substring(qm + 1));
                var parts = Http.ReadParts(ctx.Request);
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                bool login = path.Equals("/Login", StringComparison.OrdinalIgnoreCase);
                bool page = path.Equals("/Page", StringComparison.OrdinalIgnoreCase);
                Log(ctx.Request.HttpMethod + " " + (login ? "Login page" : page ? "Button page" : CallName(q)) + ": "
                    + string.Join(" ", q.Where(k => k.Key != "Version").Select(k => k.Key + "=" + Short(k.Value)))
                    + (parts.Count == 0 ? "" : "  parts: " + string.Join(", ", parts.Select(p => DescribePart(p.Key, p.Value)))));
                lock (sync)
                    reply = login ? LoginPage(q) : page ? ButtonPage(q, parts) : Api(q, parts);
            }
            catch (Exception e)
            {
                Log("  failed: " + e);
                reply = new Reply { Status = 500, ContentType = "text/plain", Body = e.Message };
            }
            try
            {
                var resp = ctx.Response;
                resp.StatusCode = reply.Status;
                if (reply.Location != null) resp.RedirectLocation = reply.Location;
                byte[] body = Encoding.UTF8.GetBytes(reply.Body ?? "");
                resp.ContentType = reply.ContentType;
                resp.ContentLength64 = body.Length;
                resp.OutputStream.Write(body, 0, body.Length);
                resp.Close();
            }
            catch (Exception e) { Log("  could not answer: " + e.Message); }
        }

        static string CallName(Dictionary<string, string> q) =>
            q.ContainsKey("PostAttendance") ? "PostAttendance" : q.ContainsKey("ValidateEmployee") ? "ValidateEmployee"
            : q.ContainsKey("SendOTP") ? "SendOTP" : q.ContainsKey("ValidateCompanyUrl") ? "ValidateCompanyUrl"
            : q.ContainsKey("ValidateEmployeeCode") ? "RegisterWithOTP" : "Unknown call";

        static string Short(string v) => v.Length > 80 ? v.Substring(0, 77) + "..." : v;

        static string DescribePart(string name, byte[] bytes)
        {
            if (name == "PunchSnap")
            {
                var pics = SplitSnap(bytes);
                return "PunchSnap " + pics.Count + " picture(s) (" + string.Join(" + ", pics.Select(p => p.Length + " bytes")) + ")";
            }
            return name + " " + Encoding.UTF8.GetString(bytes).Length + " chars";
        }

        static Reply Json(object o) => new Reply { Body = JsonConvert.SerializeObject(o) };
        static Reply Error(string message, bool? retry = null) =>
            Json(retry == null ? (object)new { Error = message } : new { Error = message, retryPostAttendance = retry.Value });
        static Reply Html(string title, string body, int status = 200) => new Reply
        {
            Status = status, ContentType = "text/html; charset=utf-8",
            Body = "<!DOCTYPE html><html><head><meta name=\"viewport\" content=\"width=device-width\"><title>" + H(title)
                + "</title></head><body><h2>" + H(title) + "</h2>" + body + "</body></html>"
        };
        static string H(string s) => WebUtility.HtmlEncode(s ?? "");
        static string F(double d) => d.ToString("0.######", Inv);

        // ---------- lookups ----------
        Company CompanyById(string id) => data.Companies.Find(c => c.CompanyId.ToString(Inv) == id);
        Company CompanyByUrl(string url) => data.Companies.Find(c => NormalizeUrl(c.CompanyUrl) == NormalizeUrl(url));
        static Employee ByStaffId(Company c, string staffId) =>
            c?.Employees.Find(e => string.Equals(e.StaffId, (staffId ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        (Company, Employee) FindStaff(string staffId)
        {
            foreach (var c in data.Companies) { var e = ByStaffId(c, staffId); if (e != null) return (c, e); }
            return (null, null);
        }
        static string NormalizeUrl(string url)
        {
            string u = (url ?? "").Trim().ToLowerInvariant();
            u = Regex.Replace(u, "^[a-z]+://", "");
            return u.TrimEnd('/');
        }
        string LoginUrl(Company c) => Url + "/Login?Company=" + Uri.EscapeDataString(c.CompanyUrl);
        DateTime CompanyNow(Company c) => DateTime.SpecifyKind(DateTime.UtcNow.AddMinutes(c.UtcOffsetMinutes), DateTimeKind.Unspecified);

        string Authenticate(Dictionary<string, string> q, out Company c, out Employee e)
        {
            c = CompanyById(Get(q, "CompanyId"));
            string id = Get(q, "EmployeeId");
            e = c?.Employees.Find(x => x.EmployeeId.ToString(Inv) == id);
            if (e == null) return "Unknown employee " + id + " of company " + Get(q, "CompanyId") + ". Please register again.";
            if (e.AccessToken != Get(q, "AccessToken")) return "Invalid access token. Please register again.";
            return null;
        }

        static string Get(Dictionary<string, string> q, string key) => q.TryGetValue(key, out var v) ? v : null;

        // ---------- the API ----------
        Reply Api(Dictionary<string, string> q, Dictionary<string, byte[]> parts)
        {
            if (q.ContainsKey("PostAttendance")) return PostAttendance(q, parts);
            if (q.ContainsKey("ValidateEmployee"))
            {
                string err = Authenticate(q, out var c, out var e);
                if (err != null) return Error(err);
                int.TryParse(Get(q, "CallReason") ?? "0", out int reason);
                var ud = BuildUserData(c, e, reason, Get(q, "IndividualEmployeeId"), out err);
                return err != null ? Error(err) : Json(ud);
            }
            if (q.ContainsKey("ValidateEmployeeCode")) return RegisterWithOTP(Get(q, "ValidateEmployeeCode"), Get(q, "ValidateOTP"));
            if (q.ContainsKey("SendOTP")) return SendOTP(Get(q, "StaffId"), Get(q, "SendOTP"), Get(q, "CountryId"));
            if (q.ContainsKey("ValidateCompanyUrl"))
            {
                var c = CompanyByUrl(Get(q, "ValidateCompanyUrl"));
                if (c == null) return Error("Unknown company URL " + Get(q, "ValidateCompanyUrl"));
                Log("  company " + c.CompanyName + ": login page " + LoginUrl(c));
                return Json(new { RedirectURL = LoginUrl(c) });
            }
            return Error("Unknown request");
        }

        Reply RegisterWithOTP(string staffId, string otp)
        {
            var (c, e) = FindStaff(staffId);
            if (e == null) return Error("Invalid Employee Code " + staffId);
            otp = (otp ?? "").Trim();
            if (otp.Length == 0 || (otp != e.OTP && otp != e.SentOTP)) return Error("Invalid OTP for " + e.StaffId);
            Log("  registered " + e.StaffId + " " + e.EmployeeName + " (" + c.CompanyName + ")");
            return Json(BuildUserData(c, e, 0, null, out _));
        }

        Reply SendOTP(string staffId, string phone, string countryId)
        {
            var (c, e) = FindStaff(staffId);
            if (e == null) return Error("Unknown Staff Id " + staffId);
            if (!int.TryParse(countryId, out int cid) || cid != e.CountryId || !SamePhone(phone, e.Phone, cid))
                return Error("The phone number and country do not match Staff Id " + e.StaffId);
            e.SentOTP = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6", Inv);
            Log("SMS to +" + cid + " " + Digits(e.Phone).TrimStart('0') + ": Your RalsaRix OTP is " + e.SentOTP);
            return Json(new { StaffId = e.StaffId });
        }

        static string Digits(string s) => new string((s ?? "").Where(char.IsDigit).ToArray());
        static bool SamePhone(string given, string stored, int countryId)
        {
            string a = Digits(given).TrimStart('0'), b = Digits(stored).TrimStart('0'), cc = countryId.ToString(Inv);
            return a.Length > 0 && (a == b || a == cc + b || cc + a == b);
        }

        // ---------- punches ----------
        static readonly int[] Kinds = { 0, 1, 2, 4, 100, 101, 102 };
        static string KindName(int io) => io switch
        {
            1 => "Check In", 0 => "Check Out", 2 => "Work Punch", 4 => "Way point",
            100 => "Tracking stopped", 101 => "Tracking permission error", _ => "Location not found"
        };

        Reply PostAttendance(Dictionary<string, string> q, Dictionary<string, byte[]> parts)
        {
            var p = Record(q, parts, out string error, out bool retry, out var c, out var e);
            if (p == null) return Error(error, retry ? (bool?)null : false);
            return Json(new { p.Message, validateURLResponse = BuildUserData(c, e, 0, null, out _) });
        }

        Punch Record(Dictionary<string, string> q, Dictionary<string, byte[]> parts, out string error, out bool retry, out Company c, out Employee e)
        {
            retry = false;
            error = Authenticate(q, out c, out e);
            if (error != null) return null;
            string timeText = Get(q, "Time") ?? "";
            if (!DateTime.TryParseExact(timeText, "yyyy-MM-dd HH:mm:ss", Inv, DateTimeStyles.None, out DateTime time))
            {
                retry = true;   // no retryPostAttendance in the answer: the app keeps the punch and retries
                error = "Could not read the punch Time '" + timeText + "'";
                return null;
            }
            if (!int.TryParse(Get(q, "InOut"), out int io) || !Kinds.Contains(io))
            {
                error = "Unknown InOut '" + Get(q, "InOut") + "'";
                return null;
            }
            if (!double.TryParse(Get(q, "Latitude"), NumberStyles.Float, Inv, out double lat)
                || !double.TryParse(Get(q, "Longitude"), NumberStyles.Float, Inv, out double lon))
            {
                error = "Could not read the punch position";
                return null;
            }
            var p = new Punch
            {
                Id = nextPunchId++, EmployeeId = e.EmployeeId, StaffId = e.StaffId, InOut = io, Latitude = lat, Longitude = lon,
                Time = time, Address = Get(q, "Address"), GroupPunch = q.ContainsKey("GroupPunch"),
                GeoFenceRemarks = Get(q, "GeoFenceRemarks"), TaskId = Get(q, "TaskId"),
                DistanceInMts = int.TryParse(Get(q, "DistanceInMts"), out int d) ? d : (int?)null,
                DeviceTime = long.TryParse(Get(q, "DeviceTime"), out long dt) ? dt : (long?)null,
            };
            if (parts.TryGetValue("PunchSnap", out var snap)) p.PunchSnap = SplitSnap(snap);
            p.WorkPunchRemarks = parts.TryGetValue("WorkPunchRemarks", out var rem) ? Encoding.UTF8.GetString(rem) : Get(q, "WorkPunchRemarks");

            string who = e.StaffId + " " + e.EmployeeName;
            Log("  punch #" + p.Id + ": " + KindName(io) + " by " + who + " at " + time.ToString("yyyy-MM-dd HH:mm:ss", Inv)
                + " (" + F(lat) + "," + F(lon) + ")" + (p.Address != null ? " address: " + p.Address : "")
                + (p.GroupPunch ? " [group punch]" : "") + (p.DistanceInMts != null ? " " + p.DistanceInMts + " m from nearest location" : "")
                + (p.GeoFenceRemarks != null ? " geo-fence remarks: " + p.GeoFenceRemarks : "") + (p.TaskId != null ? " task " + p.TaskId : ""));
            if (p.PunchSnap.Count > 0)
                Log("  snap: " + p.PunchSnap.Count + " picture(s): " + string.Join(", ", p.PunchSnap.Select((b, i) => (i == 0 ? "punch snap " : "odometer snap ") + b.Length + " bytes")));
            if (p.WorkPunchRemarks != null && p.WorkPunchRemarks.StartsWith(FormPrefix))
                ReadForm(p.WorkPunchRemarks.Substring(FormPrefix.Length), p.FormValues);
            else if (p.WorkPunchRemarks != null)
                Log("  remarks: " + p.WorkPunchRemarks);

            // the new state: in/out and last position
            if (io == 0 || io == 1) e.InOutStatus = io;
            if (io < 100 && (lat != 0 || lon != 0))
            {
                e.LastLat = lat; e.LastLon = lon; e.LastTime = time; e.LastPunchId = p.Id; e.LastKind = KindName(io);
            }
            p.Message = KindName(io) + " recorded at " + time.ToString("HH:mm", Inv) + Place(c, e, lat, lon, io)
                + (p.GroupPunch ? " (Group Punch for " + e.GroupPunch + ")" : "");
            Log("  " + p.Message);
            punches.Add(p);
            return p;
        }


        string Place(Company c, Employee e, double lat, double lon, int io)
        {
            if (io >= 100 || (lat == 0 && lon == 0)) return "";
            var near = Nearest(c, lat, lon, out double m);
            if (near == null) return "";
            return m <= (e.GeoFenseInMeters ?? 100) ? " at " + near.locationName : " (" + Distance(m) + " from " + near.locationName + ")";
        }

        static LocationDetail Nearest(Company c, double lat, double lon, out double meters)
        {
            LocationDetail best = null; meters = double.MaxValue;
            foreach (var l in c.Locations)
            {
                if (!TryPos(l.locationCoordinates, out var pos)) continue;
                double m = Meters(lat, lon, pos.lat, pos.lon);
                if (m < meters) { meters = m; best = l; }
            }
            return best;
        }

        static string Distance(double m) => m >= 1000 ? (m / 1000).ToString("0.0", Inv) + " km" : Math.Round(m).ToString(Inv) + " m";

        public static double Meters(double lat1, double lon1, double lat2, double lon2)
        {
            double r = Math.PI / 180, dLat = (lat2 - lat1) * r, dLon = (lon2 - lon1) * r;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1 * r) * Math.Cos(lat2 * r) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        static bool TryPos(string s, out (double lat, double lon) pos)
        {
            pos = default;
            var bits = (s ?? "").Split(',');
            return bits.Length == 2 && double.TryParse(bits[0], NumberStyles.Float, Inv, out pos.lat)
                && double.TryParse(bits[1], NumberStyles.Float, Inv, out pos.lon);
        }

        public static List<byte[]> SplitSnap(byte[] bytes)
        {
            var list = new List<byte[]>();
            int start = 0;
            while (true)
            {
                int i = bytes.AsSpan(start).IndexOf(SnapSeparator);
                if (i < 0) { list.Add(bytes[start..]); return list; }
                list.Add(bytes[start..(start + i)]);
                start += i + SnapSeparator.Length;
            }
        }

        /// <summary>Prints (and keeps) the names and values that the filled work punch form carries.</summary>
        void ReadForm(string json, Dictionary<string, string> values)
        {
            JObject form;
            try { form = JObject.Parse(json); }
            catch (JsonException ex) { Log("  work punch form: unreadable JSON: " + ex.Message); return; }
            Log("  work punch form \"" + (string)form["formName"] + "\":");
            foreach (var f in (form["workPunchFields"] as JArray ?? new JArray()).OfType<JObject>())
            {
                string name = (string)f["fieldName"] ?? ("#" + (string)f["componentId"]);
                string v = FieldValue(f, (string)f["Value"]);
                values[name] = v;
                Log("    " + name + " = " + v + ((bool?)f["readonlyField"] == true ? " (read-only)" : ""));
            }
        }

        static string FieldValue(JObject f, string v)
        {
            switch ((int?)f["fieldType"] ?? 0)
            {
                case 3:
                case 17:
                    var opt = (f["pickoneDetails"]?["options"] as JArray)?.FirstOrDefault(o => (string)o["Id"] == v);
                    return v == null ? "" : (string)opt?["Value"] ?? v;
                case 6:
                    return long.TryParse(v, out long t) && t >= 0 && t <= DateTime.MaxValue.Ticks ? new DateTime(t).ToString("yyyy-MM-dd", Inv) : v ?? "";
                case 12:
                    string b64 = (string)f["fileDetails"]?["imageBytes"];
                    return b64 == null ? "" : "picture, " + Convert.FromBase64String(b64).Length + " bytes";
                case 11:
                    var subs = (f["gridDetails"]?["gridFields"] as JArray ?? new JArray()).OfType<JObject>().ToList();
                    var rows = (f["gridDetails"]?["Values"] as JArray ?? new JArray()).OfType<JArray>();
                    return string.Join(", ", rows.Select(row => "[" + string.Join("; ", row.Select((cell, i) => i < subs.Count
                        ? (string)subs[i]["fieldName"] + "=" + FieldValue(subs[i], (string)cell) : (string)cell)) + "]"));
                default:
                    return v ?? "";
            }
        }

        // ---------- the user data ----------
        UserData BuildUserData(Company c, Employee e, int reason, string individualId, out string error)
        {
            error = null;
            if (reason != 0 && !e.CanTrackWorkforce) { error = "You are not allowed to track the workforce."; return null; }
            DateTime utcNow = DateTime.UtcNow;
            bool isIn = e.InOutStatus == 1;
            var ud = new UserData
            {
                CompanyId = c.CompanyId, EmployeeId = e.EmployeeId, RedirectURL = LoginUrl(c), InOutStatus = e.InOutStatus,
                AccessToken = e.AccessToken, CompanyName = c.CompanyName, EmployeeName = e.EmployeeName, StaffId = e.StaffId,
                MobileAppFlags = e.MobileAppFlags, InOut = isIn, InOutDisplay = isIn ? "Check Out" : "Check In",
                InOutDisplayColor = isIn ? "#DC3545" : "#28A745", GeoFenseInMeters = e.GeoFenseInMeters, GroupPunch = e.GroupPunch,
                BrandButtonColor = c.BrandButtonColor, BrandColor = c.BrandColor, PlaceRadius = 100,
                wayPointsFrequencyInSeconds = e.WayPointsFrequencyInSeconds,
                locationDetails = c.Locations.Select(l => new LocationDetail { locationId = l.locationId, locationName = l.locationName, locationCoordinates = l.locationCoordinates }).ToList(),
                WorkforceLocations = e.CanTrackWorkforce ? new List<WorkforceLocation>() : null,
            };
            ud.buttonDetails = e.Buttons.Select(b =>
            {
                var expiry = utcNow.AddSeconds(b.LifeSeconds ?? 3600);
                string until = expiry.AddMinutes(c.UtcOffsetMinutes).ToString("HH:mm:ss", Inv);
                return new ButtonDetails
                {
                    Id = b.Id, ButtonName = b.ButtonName, ButtonLogo = b.ButtonLogo, ButtonGroup = b.ButtonGroup,
                    ButtonHelp = b.ButtonHelp + (b.LifeSeconds != null ? " (valid until " + until + ")" : ""),
                    ButtonUrl = Url + "/Page?Name=" + Uri.EscapeDataString(b.Page ?? b.ButtonName) + "&StaffId=" + Uri.EscapeDataString(e.StaffId)
                        + (b.LifeSeconds != null ? "&ValidUntil=" + until : ""),
                    ButtonExpiry = expiry, UseWebView = b.UseWebView, RefreshUIOnClose = b.RefreshUIOnClose,
                };
            }).ToList();
            if (e.AutoLiveTrackingStart != null && e.AutoLiveTrackingEnd != null)
                ud.autoLiveTrackingData = new AutoLiveTrackingData
                {
                    startTime = DateTime.Today.Add(TimeSpan.Parse(e.AutoLiveTrackingStart, Inv)),
                    endTime = DateTime.Today.Add(TimeSpan.Parse(e.AutoLiveTrackingEnd, Inv)),
                };
            if (e.WorkPunchForm != null)
            {
                ud.workPunchForm = JsonConvert.DeserializeObject<WorkPunchForm>(JsonConvert.SerializeObject(e.WorkPunchForm));
                foreach (var f in ud.workPunchForm.workPunchFields.Concat(ud.workPunchForm.workPunchFields.SelectMany(f => f.gridDetails.gridFields)))
                    if (f.InitialValue == "today") f.InitialValue = DateTime.Today.Ticks.ToString(Inv);
            }
            if (reason == 1 || reason == 3)
            {
                ud.WorkforceLocations = c.Employees.Where(x => x != e).Select(x => Locate(c, x)).Where(x => x != null).ToList();
                ud.TrackingInfo = "<html><body><h3>Workforce</h3><ul>" + string.Concat(ud.WorkforceLocations.Select(w => "<li>" + H(w.Info) + "</li>")) + "</ul></body></html>";
            }
            if (reason == 2)
            {
                var x = c.Employees.Find(y => y.EmployeeId.ToString(Inv) == individualId || string.Equals(y.StaffId, individualId, StringComparison.OrdinalIgnoreCase));
                if (x == null) { error = "Unknown employee " + individualId; return null; }
                Route(c, x, ud);
            }
            return ud;
        }

        WorkforceLocation Locate(Company c, Employee x)
        {
            double lat, lon;
            if (x.LastLat != null) { lat = x.LastLat.Value; lon = x.LastLon.Value; }
            else if (TryPos(x.Position, out var pos)) { lat = pos.lat; lon = pos.lon; }
            else return null;
            var near = Nearest(c, lat, lon, out double m);
            string[] names = x.EmployeeName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return new WorkforceLocation
            {
                latitude = lat, longitude = lon, EmployeeName = x.EmployeeName, EmployeeId = x.EmployeeId.ToString(Inv), StaffId = x.StaffId,
                Label = names[0] + (names.Length > 1 ? " " + names[^1][0] : ""),
                Info = x.StaffId + " " + x.EmployeeName + ": " + (x.InOutStatus == 1 ? "checked in" : x.InOutStatus == 0 ? "checked out" : "no punch yet")
                    + (x.LastTime != null ? ", " + x.LastKind + " at " + x.LastTime.Value.ToString("HH:mm", Inv) : "")
                    + (near != null ? ", " + Distance(m) + " from " + near.locationName : ""),
                BackgroundColor = x.InOutStatus == 1 ? "#28A745" : "#6C757D",
                time = x.LastTime, punchId = x.LastPunchId ?? 1000000 + x.EmployeeId,
            };
        }

        /// <summary>CallReason 2: the employee's last position carrying the day's way points as a polyline, then the day's punches.</summary>
        void Route(Company c, Employee x, UserData ud)
        {
            var recorded = punches.Where(p => p.EmployeeId == x.EmployeeId && p.InOut == 4 && (p.Latitude != 0 || p.Longitude != 0)).ToList();
            DateTime? day = recorded.Count > 0 ? recorded[^1].Time.Date : x.LastTime?.Date;
            var points = new List<(double lat, double lon, DateTime? time)>();
            if (recorded.Count > 0)
                points.AddRange(recorded.Where(p => p.Time.Date == day).OrderBy(p => p.Time).Select(p => (p.Latitude, p.Longitude, (DateTime?)p.Time)));
            else
                foreach (var s in x.Route) if (TryPos(s, out var pos)) points.Add((pos.lat, pos.lon, null));
            var first = Locate(c, x) ?? (points.Count > 0 ? new WorkforceLocation { latitude = points[^1].lat, longitude = points[^1].lon, Label = x.StaffId, EmployeeName = x.EmployeeName, EmployeeId = x.EmployeeId.ToString(Inv), StaffId = x.StaffId, BackgroundColor = "#6C757D", punchId = 1000000 + x.EmployeeId } : null);
            ud.IndividualRoute = new List<WorkforceLocation>();
            if (first != null)
            {
                first.positions = points.Count > 0 ? EncodePolyline(points.Select(p => (p.lat, p.lon))) : null;
                ud.IndividualRoute.Add(first);
            }
            foreach (var p in punches.Where(p => p.EmployeeId == x.EmployeeId && p.InOut <= 2 && p.Time.Date == day && p.Id != first?.punchId && (p.Latitude != 0 || p.Longitude != 0)))
                ud.IndividualRoute.Add(new WorkforceLocation
                {
                    latitude = p.Latitude, longitude = p.Longitude, Label = p.InOut == 1 ? "In" : p.InOut == 0 ? "Out" : "Work",
                    Info = KindName(p.InOut) + " at " + p.Time.ToString("HH:mm", Inv) + (p.Address != null ? ", " + p.Address : ""),
                    EmployeeName = x.EmployeeName, EmployeeId = x.EmployeeId.ToString(Inv), StaffId = x.StaffId,
                    BackgroundColor = p.InOut == 1 ? "#28A745" : p.InOut == 0 ? "#DC3545" : "#007BFF", time = p.Time, punchId = p.Id,
                });
            ud.IndividualEmployeeId = x.EmployeeId.ToString(Inv);
            ud.TrackingMarkers = points.Count > 0 ? string.Join("|", points.Select(p => F(p.lat) + "," + F(p.lon))) : null;
            double meters = 0;
            for (int i = 1; i < points.Count; i++) meters += Meters(points[i - 1].lat, points[i - 1].lon, points[i].lat, points[i].lon);
            var sb = new StringBuilder("<html><body><h3>" + H(x.StaffId + " " + x.EmployeeName) + "</h3><p>");
            sb.Append(points.Count == 0 ? "No way points." : points.Count + (recorded.Count > 0 ? " way points recorded on " + day.Value.ToString("yyyy-MM-dd", Inv) : " planned way points (none recorded yet)")
                + ", " + Distance(meters) + (recorded.Count > 0 ? ", " + points[0].time.Value.ToString("HH:mm", Inv) + " to " + points[^1].time.Value.ToString("HH:mm", Inv) : ""));
            sb.Append("</p><table border=\"1\"><tr><th>#</th><th>Time</th><th>Position</th></tr>");
            for (int i = 0; i < points.Count; i++)
                sb.Append("<tr><td>" + (i + 1) + "</td><td>" + (points[i].time?.ToString("HH:mm:ss", Inv) ?? "-") + "</td><td>" + F(points[i].lat) + ", " + F(points[i].lon) + "</td></tr>");
            ud.TrackingInfo = sb.Append("</table></body></html>").ToString();
        }

        /// <summary>Google's encoded polyline algorithm (5 decimal places).</summary>
        public static string EncodePolyline(IEnumerable<(double lat, double lon)> points)
        {
            var sb = new StringBuilder();
            long prevLat = 0, prevLon = 0;
            void Put(long v)
            {
                v = v < 0 ? ~(v << 1) : v << 1;
                while (v >= 0x20) { sb.Append((char)((0x20 | (v & 0x1f)) + 63)); v >>= 5; }
                sb.Append((char)(v + 63));
            }
            foreach (var (lat, lon) in points)
            {
                long a = (long)Math.Round(lat * 1e5, MidpointRounding.AwayFromZero), b = (long)Math.Round(lon * 1e5, MidpointRounding.AwayFromZero);
                Put(a - prevLat); Put(b - prevLon);
                prevLat = a; prevLon = b;
            }
            return sb.ToString();
        }

        // ---------- own pages ----------
        Reply LoginPage(Dictionary<string, string> q)
        {
            var c = CompanyByUrl(Get(q, "Company"));
            if (c == null) return Html("RalsaRix Login", "<p>Unknown company " + H(Get(q, "Company")) + ".</p>", 404);
            string ourl = Get(q, "ourl"), staff = Get(q, "StaffId"), otp = Get(q, "OTP");
            if (string.IsNullOrEmpty(ourl)) return Html(c.CompanyName + " Login", "<p>The link has no ourl to return to.</p>", 400);
            string msg = null;
            if (staff != null || otp != null)
            {
                var e = ByStaffId(c, staff);
                otp = (otp ?? "").Trim();
                if (e != null && otp.Length > 0 && (otp == e.OTP || otp == e.SentOTP))
                {
                    string link = ourl.Replace("%EmployeeId%", e.EmployeeId.ToString(Inv)).Replace("%CompanyId%", c.CompanyId.ToString(Inv))
                        .Replace("%AccessToken%", e.AccessToken);
                    Log("  login of " + e.StaffId + " " + e.EmployeeName + ": redirect to " + link);
                    var r = Html(c.CompanyName + " Login", "<p>Signed in as " + H(e.StaffId + " " + e.EmployeeName) + ". Open this link in the app:</p><p><a id=\"link\" href=\""
                        + H(link) + "\">" + H(link) + "</a></p>", 302);
                    r.Location = link;
                    return r;
                }
                msg = "Wrong Staff Id or OTP.";
                Log("  login refused: " + msg);
            }
            return Html(c.CompanyName + " Login", (msg != null ? "<p style=\"color:#dc3545\" id=\"error\">" + H(msg) + "</p>" : "")
                + "<form method=\"get\" action=\"/Login\"><input type=\"hidden\" name=\"Company\" value=\"" + H(c.CompanyUrl) + "\">"
                + "<input type=\"hidden\" name=\"ourl\" value=\"" + H(ourl) + "\">"
                + "<p><label>Staff Id <input name=\"StaffId\" value=\"" + H(staff) + "\"></label></p>"
                + "<p><label>OTP <input name=\"OTP\" inputmode=\"numeric\" maxlength=\"6\"></label></p>"
                + "<p><button type=\"submit\">Login</button></p></form>");
        }

        Reply ButtonPage(Dictionary<string, string> q, Dictionary<string, byte[]> parts)
        {
            string name = Get(q, "Name") ?? "Page";
            var (co, emp) = FindStaff(Get(q, "StaffId"));
            string title = emp?.Buttons.Find(b => b.Page == name)?.ButtonName ?? name;
            var body = new StringBuilder("<p>" + H(emp != null ? emp.StaffId + " " + emp.EmployeeName + ", " + co.CompanyName : "Unknown employee") + "</p>");
            if (q.ContainsKey("ValidUntil")) body.Append("<p>This link is valid until " + H(Get(q, "ValidUntil")) + ".</p>");
            return Html(title, body.ToString());
        }
    }
}
