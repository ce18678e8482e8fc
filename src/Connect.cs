using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Extensibility;
using Microsoft.Office.Core;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace ZalvaTix
{
    // The COM add-in PowerPoint creates and starts. It reads the settings, starts the editor
    // badges, lets them follow the slide show, and owns the updates. Its static members are
    // what the rest of the add-in asks of it: the log, the settings, the update pill's text,
    // the shapes' outlines and the rules of ZalvaTix links.
    [ComVisible(true)]
    [Guid("6E3C2B0A-5D1F-4A8E-9C47-2F1B8D3E7A55")]
    [ProgId("ZalvaTix.Connect")]
    public class Connect : IDTExtensibility2
    {
        private const string CONF_DIST = "zalvatix.conf-dist";
        private const string KEY_EDIT_BADGES = "edit-badges";
        private const string KEY_UPDATE_FEED = "update-feed";
        private const string DEFAULT_FEED = "https://zalvatix.com/addin/updates";

        internal static string SettingsDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalvaTix");
        internal static readonly string AddinDir = Path.GetDirectoryName(typeof(Connect).Assembly.Location);
        // Off: only "installed" shapes get badges.
        internal static bool EditBadges = true;
        // A URL or a folder, as Velopack's UpdateManager takes it.
        internal static string Feed = DEFAULT_FEED;
        // Null while zalvatix.conf has every key the shipped zalvatix.conf-dist has.
        internal static string StaleConfigFooter;
        private static UpdateController updates;
        private static readonly object logLock = new object();

        private PP.Application app;
        private bool stopped;

        internal static string SettingsFile { get { return Path.Combine(SettingsDir, "zalvatix.conf"); } }
        internal static string LogFile { get { return Path.Combine(SettingsDir, "zalvatix.log"); } }

        public void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom)
        {
            app = (PP.Application)Application;
            LogInfo("ZalvaTix " + typeof(Connect).Assembly.GetName().Version + " starting (" + ConnectMode + ") from " + AddinDir);
            LoadSettings();
            StatusCard.Logger = Log;
            Badges.Start(app);
            app.SlideShowBegin += ShowBegan;
            app.SlideShowEnd += ShowEnded;
            updates = new UpdateController(new VelopackSource(Feed));
        }

        public void OnStartupComplete(ref Array custom)
        {
            updates.Check(false);
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
            Stop();
        }

        public void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom)
        {
            Stop();
        }

        // Once, on whichever of the two shutdown calls comes first.
        private void Stop()
        {
            if (stopped) return;
            stopped = true;
            app.SlideShowBegin -= ShowBegan;
            app.SlideShowEnd -= ShowEnded;
            Badges.Stop();
            try
            {
                if (updates.ApplyOnExit()) LogInfo("updates: the agreed update installs once PowerPoint has closed");
            }
            catch (Exception e) { LogError("updates: could not hand the update to Velopack: " + e.Message); }
            LogInfo("ZalvaTix stopped");
        }

        private static void ShowBegan(PP.SlideShowWindow wn)
        {
            LogInfo("show: started");
            Badges.SetShow(wn);
        }

        private static void ShowEnded(PP.Presentation pres)
        {
            LogInfo("show: ended");
            Badges.SetShow(null);
        }

        // ------------------------------------------------------------ log

        internal static void Log(string message) { Write("DEBUG", message); }
        internal static void LogInfo(string message) { Write("INFO", message); }
        internal static void LogWarn(string message) { Write("WARN", message); }
        internal static void LogError(string message) { Write("ERROR", message); }

        // One time-stamped line appended to zalvatix.log; logging never throws.
        private static void Write(string level, string message)
        {
            try
            {
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                    + " " + level + " " + message + Environment.NewLine;
                lock (logLock)
                {
                    Directory.CreateDirectory(SettingsDir);
                    File.AppendAllText(LogFile, line);
                }
            }
            catch { }
        }

        // ------------------------------------------------------------ settings

        // zalvatix.conf in the settings folder, where a copy of the shipped zalvatix.conf-dist
        // is put beside it. No zalvatix.conf means the defaults, and is not stale.
        internal static void LoadSettings()
        {
            EditBadges = true;
            Feed = DEFAULT_FEED;
            StaleConfigFooter = null;
            string dist = Path.Combine(AddinDir, CONF_DIST);
            try
            {
                Directory.CreateDirectory(SettingsDir);
                File.Copy(dist, Path.Combine(SettingsDir, CONF_DIST), true);
            }
            catch (Exception e) { LogWarn("settings: could not put " + CONF_DIST + " in " + SettingsDir + ": " + e.Message); }
            if (!File.Exists(SettingsFile)) { LogInfo("settings: no " + SettingsFile + ", the defaults apply"); return; }
            Dictionary<string, string> conf = ReadKeys(SettingsFile);
            string v;
            if (conf.TryGetValue(KEY_EDIT_BADGES, out v)) EditBadges = !string.Equals(v, "off", StringComparison.OrdinalIgnoreCase);
            if (conf.TryGetValue(KEY_UPDATE_FEED, out v) && v.Length > 0) Feed = v;
            var missing = new List<string>();
            foreach (string key in ReadKeys(dist).Keys) if (!conf.ContainsKey(key)) missing.Add(key);
            if (missing.Count > 0)
                StaleConfigFooter = "Your zalvatix.conf has no " + string.Join(", ", missing)
                    + ", so the defaults apply. Copy what you want from zalvatix.conf-dist beside it.";
            LogInfo("settings: read " + SettingsFile + ": edit badges " + (EditBadges ? "on" : "off") + ", update feed " + Feed
                + (missing.Count > 0 ? ", lacks " + string.Join(", ", missing) : ""));
        }

        // `key = value` lines and `#` comments.
        private static Dictionary<string, string> ReadKeys(string file)
        {
            var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string raw in File.ReadAllLines(file))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#", StringComparison.Ordinal) || eq <= 0) continue;
                    keys[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
            catch (Exception e) { LogWarn("settings: could not read " + file + ": " + e.Message); }
            return keys;
        }

        // ------------------------------------------------------------ update

        // The update pill's text while the card wants attention: the version on offer, or
        // the settings when only they are stale. Null otherwise.
        internal static string PillText
        {
            get
            {
                UpdateController u = updates;
                if (u == null) return null;
                CardView v = CardView.Of(u);
                if (!v.WantsAttention()) return null;
                return v.State == CardState.Available
                    ? "ZalvaTix " + v.OfferedVersion + " is available"
                    : "ZalvaTix settings are out of date";
            }
        }

        internal static void OpenStatusCard()
        {
            ManageUi.Status(updates);
        }

        // The slide-show overlay is not part of this program: there is nothing to warm.
        internal static void PrewarmOverlay()
        {
        }

        // ------------------------------------------------------------ shapes

        // The outline's weight in points while the shape's line is visible, else 0.
        internal static double BorderPt(PP.Shape s)
        {
            try { return s.Line.Visible == MsoTriState.msoTrue ? s.Line.Weight : 0; }
            catch { return 0; }
        }

        // A rounded rectangle's corner radius in points (its first adjustment times the
        // shorter side), else 0.
        internal static double MarkerRadiusPt(PP.Shape s)
        {
            try
            {
                if (s.AutoShapeType != MsoAutoShapeType.msoShapeRoundedRectangle) return 0;
                return s.Adjustments[1] * Math.Min(s.Width, s.Height);
            }
            catch { return 0; }
        }

        // ------------------------------------------------------------ links

        // A ZalvaTix link: https://zalvatix.com/<poll>, or a subdomain of zalvatix.com, with
        // the optional query keys question=N (0: the poll's QR code), action=1 (the link
        // drives the poll) and reveal=1 (shows the results). Null for anything else.
        internal static Link ParseLink(string alt)
        {
            if (MarkerLink.Classify(alt) != MarkerKind.Link) return null;
            var u = new Uri(alt);
            var link = new Link { Poll = u.AbsolutePath.Trim('/') };
            foreach (string pair in u.Query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1));
                if (key == "question") link.Question = value;
                else if (key == "action") link.Action = value == "1";
                else if (key == "reveal") link.Reveal = value == "1";
            }
            return link;
        }

        internal sealed class Link
        {
            internal string Poll;
            internal string Question;   // null: the result screen
            internal bool Action;
            internal bool Reveal;
        }

        // The polls that more than one of one slide's action links drives.
        internal static HashSet<string> RacingPolls(List<string> actions)
        {
            var seen = new HashSet<string>();
            var racing = new HashSet<string>();
            foreach (string alt in actions)
            {
                Link p = ParseLink(alt);
                if (p != null && p.Action && !seen.Add(p.Poll)) racing.Add(p.Poll);
            }
            return racing;
        }

        internal static bool IsRacing(HashSet<string> racing, string alt)
        {
            Link p = ParseLink(alt);
            return p != null && p.Action && racing.Contains(p.Poll);
        }
    }
}
