using System;
using System.IO;
using Extensibility;
using Microsoft.Office.Core;
using PP = Microsoft.Office.Interop.PowerPoint;

namespace ZalvaTix.Host
{
    // Does PowerPoint's part for the add-in, on the PowerPoint stand-in: a deck of three
    // slides in one normal-view window, the add-in started and stopped as PowerPoint starts
    // and stops a COM add-in, and a slide show from slide 3 in between. The add-in gets a
    // profile of its own in a temp folder, whose zalvatix.conf points the update feed at a
    // folder on this machine.
    internal static class Program
    {
        private static void Main()
        {
            string profile = Path.Combine(Path.GetTempPath(), "zalvatix-host-" + Environment.ProcessId);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profile);   // ApplicationData on Linux
            string settings = Path.Combine(profile, "ZalvaTix");
            string feed = Path.Combine(profile, "feed");
            Directory.CreateDirectory(settings);
            Directory.CreateDirectory(feed);
            File.WriteAllText(Path.Combine(settings, "zalvatix.conf"), "edit-badges = on\nupdate-feed = " + feed + "\n");

            var app = new PP.Application();
            PP.Presentation deck = app.Presentations.Add(MsoTriState.msoTrue);
            for (int i = 1; i <= 3; i++) deck.Slides.Add(i, PP.PpSlideLayout.ppLayoutBlank);
            PP.DocumentWindow editor = deck.Windows[1];

            Array custom = new object[0];
            var addin = new Connect();
            addin.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            addin.OnStartupComplete(ref custom);

            deck.SlideShowSettings.StartingSlide = 3;
            deck.SlideShowSettings.Run().View.Exit();

            addin.OnBeginShutdown(ref custom);
            addin.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);

            Console.WriteLine("The editor window is on slide " + editor.View.Slide.SlideIndex + ".");
            Console.WriteLine("The add-in's log:");
            Console.Write(File.ReadAllText(Path.Combine(settings, "zalvatix.log")));
        }
    }
}
