/*
 * Tests the add-in's entry class against the PowerPoint object model used in these tests. One test
 * runs a whole connect, startup, slide show and shutdown cycle and checks it through the log file;
 * the others cover the settings loader, link parsing, racing-poll detection and the badge
 * parameters built from a shape. Each test first points SettingsDir at a fresh scratch folder,
 * because settings, the log and switches such as EditBadges live in static members of Connect that
 * last from test to test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Extensibility;
using Microsoft.Office.Core;
using Xunit;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace ZalvaTix.Tests
{
    public class AddinTests
    {
        [Fact]
        public void StartsMovesTheEditorsToTheShowsSlideAndStopsOnce()
        {
            // A new folder per test, so the log read below holds only this run's lines and no
            // earlier settings file is loaded.
            Connect.SettingsDir = Scratch.Dir();
            var app = new PP.Application();
            PP.Presentation deck = app.Presentations.Add();
            // Three blank slides, so slide 3 exists for the show to start on; NewWindow then gives
            // the deck a second document window.
            for (int i = 1; i <= 3; i++) deck.Slides.Add(i, PP.PpSlideLayout.ppLayoutBlank);
            PP.DocumentWindow sorter = deck.NewWindow();
            // This second window is switched to slide sorter; the test expects it to stay on slide
            // 1 while the first window follows the show.
            sorter.ViewType = PP.PpViewType.ppViewSlideSorter;
            Array custom = new object[0];
            var addin = new Connect();
            // The calls come in the order the host makes them: connection, startup complete, then
            // begin shutdown and disconnection.
            addin.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            addin.OnStartupComplete(ref custom);
            deck.SlideShowSettings.StartingSlide = 3;
            // The show starts on slide 3 and is exited at once; the first editor window is
            // expected to end on that slide.
            deck.SlideShowSettings.Run().View.Exit();
            addin.OnBeginShutdown(ref custom);
            addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

            Assert.Equal(3, (int)deck.Windows[1].View.Slide.SlideIndex);
            Assert.Equal(1, (int)sorter.View.Slide.SlideIndex);
            string log = File.ReadAllText(Connect.LogFile);
            Assert.Contains("starting", log);
            // The run is expected to log a failed badge start and a failed install check and still
            // reach the show and the stop line.
            Assert.Contains("badges: start failed", log);
            Assert.Contains("check failed: This copy of ZalvaTix was not installed", log);
            Assert.Contains("show: ended", log);
            // OnBeginShutdown and OnDisconnection both run, yet the stop line must appear exactly
            // once.
            Assert.Single(Regex.Matches(log, "ZalvaTix stopped"));
        }

        [Fact]
        public void SettingsReadTheSwitchAndNameTheKeysTheFileLacks()
        {
            Connect.SettingsDir = Scratch.Dir();
            // A comment line, the badge switch turned off and a key the test does not look at. The
            // expected footer names update-feed, a key this file lacks, and a sample conf-dist
            // file must be written beside it.
            File.WriteAllText(Connect.SettingsFile, "# mine\nedit-badges = off\nunknown = 1\n");
            Connect.LoadSettings();
            Assert.False(Connect.EditBadges);
            Assert.Contains("update-feed", Connect.StaleConfigFooter);
            Assert.EndsWith("Copy what you want from zalvatix.conf-dist beside it.", Connect.StaleConfigFooter);
            Assert.True(File.Exists(Path.Combine(Connect.SettingsDir, "zalvatix.conf-dist")));
        }

        [Fact]
        public void NoSettingsFileMeansTheDefaultsAndIsNotStale()
        {
            Connect.SettingsDir = Scratch.Dir();
            // With no settings file, the defaults apply: badges stay on, a default feed is set,
            // and no stale footer is shown.
            Connect.LoadSettings();
            Assert.True(Connect.EditBadges);
            Assert.Null(Connect.StaleConfigFooter);
            Assert.StartsWith("https://zalvatix.com/", Connect.Feed);
        }

        /// <summary>
        /// Case by case: the action flag is read from the query; reveal is read even when it comes
        /// before question; a trailing slash still yields poll "abc"; a subdomain host parses; a
        /// link with no query gives a null question and both flags false.
        /// </summary>
        [Theory]
        [InlineData("https://zalvatix.com/abc?question=2&action=1", "2", true, false)]
        [InlineData("https://live.zalvatix.com/abc?question=0", "0", false, false)]
        [InlineData("https://zalvatix.com/abc/?reveal=1&question=3", "3", false, true)]
        [InlineData("https://zalvatix.com/abc", null, false, false)]
        public void ParseLinkReadsThePollAndItsKeys(string alt, string question, bool action, bool reveal)
        {
            Connect.Link p = Connect.ParseLink(alt);
            Assert.Equal("abc", p.Poll);
            Assert.Equal(question, p.Question);
            Assert.Equal(action, p.Action);
            Assert.Equal(reveal, p.Reveal);
        }

        [Fact]
        public void OnlyActionLinksToOnePollRace()
        {
            // Poll "a" has two action links and races. Poll "b" has one https action link and one
            // link without action. Its plain-http action link parses to null and does not count,
            // so only "a" is expected.
            var actions = new List<string> {
                "https://zalvatix.com/a?question=1&action=1", "https://zalvatix.com/a?question=2&action=1",
                "https://zalvatix.com/b?question=1&action=1", "https://zalvatix.com/b?question=1",
                "http://zalvatix.com/b?question=2&action=1" };
            HashSet<string> racing = Connect.RacingPolls(actions);
            Assert.Equal(new[] { "a" }, racing);
            Assert.True(Connect.IsRacing(racing, actions[1]));
            // A link to a racing poll without the action key is not racing.
            Assert.False(Connect.IsRacing(racing, "https://zalvatix.com/a?question=1"));
            Assert.Null(Connect.ParseLink(actions[4]));
        }

        [Fact]
        public void AnInstalledBadgeTakesTheShapesOutlineAndCorners()
        {
            var round = new PP.Shape { Width = 200, Height = 100, AutoShapeType = MsoAutoShapeType.msoShapeRoundedRectangle };
            round.Adjustments.Add(0.25f);
            round.Line.Visible = MsoTriState.msoTrue;
            round.Line.Weight = 2;
            // At 2.0 pixels a point, the 2 pt outline becomes the expected bw of 4.
            string p = Badges.InstalledBadgeParams(round, 2.0);
            Assert.Contains("&bw=4&", p);
            Assert.EndsWith("&rad=52", p);   // (25 pt + half the 2 pt border) at 2 px a point

            // A shape with no outline set and no rounded type adds neither the bw nor the rad key.
            string plain = Badges.InstalledBadgeParams(new PP.Shape { Width = 200, Height = 100 }, 2.0);
            Assert.DoesNotContain("&bw=", plain);
            Assert.DoesNotContain("&rad=", plain);
        }
    }
}
