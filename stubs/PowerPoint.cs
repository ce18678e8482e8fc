// Stands in for PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint), which no
// registry serves: plain classes that hold a deck, its document windows and a slide show, with
// the members ZalvaTix, its example host and its tests use. PowerPoint itself is not rebuilt:
// nothing is drawn, and every window maps points to pixels as a window at the screen's origin
// shown at 100% would.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpViewType { ppViewSlide = 1, ppViewNotesPage = 3, ppViewSlideSorter = 7, ppViewNormal = 9, ppViewThumbnails = 11 }

    public enum PpSlideLayout { ppLayoutBlank = 12 }

    public delegate void EApplication_SlideShowBeginEventHandler(SlideShowWindow Wn);
    public delegate void EApplication_SlideShowEndEventHandler(Presentation Pres);

    // PowerPoint's collections count from 1.
    public class Items<T> : IEnumerable<T>
    {
        protected readonly List<T> items = new List<T>();
        public int Count { get { return items.Count; } }
        /// <summary>
        /// An index out of range throws ArgumentOutOfRangeException in this stub, whereas
        /// PowerPoint's collections raise a COMException.
        /// </summary>
        public T this[int Index] { get { return items[Index - 1]; } }
        public void Add(T item) { items.Add(item); }
        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Application
    {
        public event EApplication_SlideShowBeginEventHandler SlideShowBegin;
        public event EApplication_SlideShowEndEventHandler SlideShowEnd;

        public Application() { Presentations = new Presentations(this); }

        public Presentations Presentations { get; }

        // Every document window of every open presentation.
        public Items<DocumentWindow> Windows
        {
            get
            {
                var all = new Items<DocumentWindow>();
                foreach (Presentation p in Presentations) foreach (DocumentWindow w in p.Windows) all.Add(w);
                return all;
            }
        }

        internal void ShowBegan(SlideShowWindow wn) { SlideShowBegin?.Invoke(wn); }
        internal void ShowEnded(Presentation pres) { SlideShowEnd?.Invoke(pres); }
    }

    public class Presentations : Items<Presentation>
    {
        private readonly Application app;

        internal Presentations(Application app) { this.app = app; }

        // A new empty deck, shown in one normal-view document window unless WithWindow is false.
        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var p = new Presentation(app);
            Add(p);
            if (WithWindow == MsoTriState.msoTrue) p.NewWindow();
            return p;
        }
    }

    public class Presentation
    {
        internal Presentation(Application app)
        {
            Application = app;
            SlideShowSettings = new SlideShowSettings(this);
        }

        public Application Application { get; }
        public Slides Slides { get; } = new Slides();
        public Items<DocumentWindow> Windows { get; } = new Items<DocumentWindow>();
        public PageSetup PageSetup { get; } = new PageSetup();
        public SlideShowSettings SlideShowSettings { get; }

        public DocumentWindow NewWindow()
        {
            var w = new DocumentWindow(this);
            Windows.Add(w);
            return w;
        }
    }

    public class PageSetup
    {
        public float SlideWidth { get; set; } = 960;
        public float SlideHeight { get; set; } = 540;
    }

    public class Slides : Items<Slide>
    {
        private int lastId = 255;

        /// <summary>
        /// This stub ignores Layout and gives the slide no shapes; PowerPoint adds the chosen
        /// layout's placeholders, if it has any.
        /// </summary>
        public Slide Add(int Index, PpSlideLayout Layout)
        {
            var s = new Slide(this, ++lastId);
            items.Insert(Index - 1, s);
            return s;
        }

        internal int IndexOf(Slide s) { return items.IndexOf(s) + 1; }
    }

    public class Slide
    {
        private readonly Slides slides;

        internal Slide(Slides slides, int id) { this.slides = slides; SlideID = id; }

        public int SlideID { get; }
        public int SlideIndex { get { return slides.IndexOf(this); } }
        public Items<Shape> Shapes { get; } = new Items<Shape>();
    }

    public class Shape
    {
        public string Name { get; set; }
        public string AlternativeText { get; set; }
        public int ZOrderPosition { get; set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public MsoAutoShapeType AutoShapeType { get; set; } = MsoAutoShapeType.msoShapeRectangle;
        public Items<float> Adjustments { get; } = new Items<float>();
        public TextFrame TextFrame { get; } = new TextFrame();
        public FillFormat Fill { get; } = new FillFormat();
        public LineFormat Line { get; } = new LineFormat();
    }

    public class TextFrame { public TextRange TextRange { get; } = new TextRange(); }

    public class TextRange { public Font Font { get; } = new Font(); }

    public class Font
    {
        public float Size { get; set; } = 18;
        public string Name { get; set; } = "Calibri";
        public MsoTriState Bold { get; set; }
        public MsoTriState Italic { get; set; }
        public ColorFormat Color { get; } = new ColorFormat();
    }

    public class ColorFormat { public int RGB { get; set; } }

    public class FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public MsoFillType Type { get; set; } = MsoFillType.msoFillSolid;
        public ColorFormat ForeColor { get; } = new ColorFormat();
    }

    public class LineFormat
    {
        public MsoTriState Visible { get; set; }
        public float Weight { get; set; } = 0.75f;
        public ColorFormat ForeColor { get; } = new ColorFormat();
    }

    public class DocumentWindow
    {
        private static int lastHwnd = 0x10000;

        internal DocumentWindow(Presentation p)
        {
            Presentation = p;
            HWND = lastHwnd += 4;
            View = new View(p);
            Panes.Add(new Pane(this, PpViewType.ppViewThumbnails));
            Panes.Add(new Pane(this, PpViewType.ppViewSlide));
            Panes.Add(new Pane(this, PpViewType.ppViewNotesPage));
            ActivePane = Panes[2];
        }

        public int HWND { get; }
        public Presentation Presentation { get; }
        /// <summary>
        /// Setting ViewType changes nothing else in this stub, whereas PowerPoint switches the
        /// window's view and its panes.
        /// </summary>
        public PpViewType ViewType { get; set; } = PpViewType.ppViewNormal;
        public View View { get; }
        public Items<Pane> Panes { get; } = new Items<Pane>();
        public Pane ActivePane { get; internal set; }
        public int SplitHorizontal { get; set; } = 15;
        public int SplitVertical { get; set; } = 80;

        public int PointsToScreenPixelsX(float Points) { return (int)Math.Round(Points * 96 / 72); }
        public int PointsToScreenPixelsY(float Points) { return (int)Math.Round(Points * 96 / 72); }
    }

    public class Pane
    {
        private readonly DocumentWindow window;

        internal Pane(DocumentWindow window, PpViewType viewType) { this.window = window; ViewType = viewType; }

        public PpViewType ViewType { get; }
        public void Activate() { window.ActivePane = this; }
    }

    // The slide a document window shows: its deck's first until GotoSlide moves it.
    public class View
    {
        private readonly Presentation presentation;
        private Slide slide;

        internal View(Presentation presentation) { this.presentation = presentation; }

        // Typed dynamic, as PowerPoint's embedded interop types give it.
        public dynamic Slide
        {
            get { return slide ?? (presentation.Slides.Count > 0 ? presentation.Slides[1] : null); }
        }

        public void GotoSlide(int Index) { slide = presentation.Slides[Index]; }
    }

    public class SlideShowSettings
    {
        private readonly Presentation presentation;

        internal SlideShowSettings(Presentation presentation) { this.presentation = presentation; }

        public int StartingSlide { get; set; } = 1;

        // Starts the show on StartingSlide and raises the Application's SlideShowBegin.
        public SlideShowWindow Run()
        {
            // This stub always starts on StartingSlide; PowerPoint uses StartingSlide only when
            // RangeType is a slide range and otherwise starts from the first slide.
            var wn = new SlideShowWindow(presentation, presentation.Slides[StartingSlide]);
            presentation.Application.ShowBegan(wn);
            return wn;
        }
    }

    public class SlideShowWindow
    {
        private static int lastHwnd = 0x20000;

        internal SlideShowWindow(Presentation presentation, Slide first)
        {
            Presentation = presentation;
            HWND = lastHwnd += 4;
            View = new SlideShowView(presentation, first);
        }

        public int HWND { get; }
        public Presentation Presentation { get; }
        public SlideShowView View { get; }
    }

    public class SlideShowView
    {
        private readonly Presentation presentation;

        internal SlideShowView(Presentation presentation, Slide slide) { this.presentation = presentation; Slide = slide; }

        public Slide Slide { get; }

        // Ends the show and raises the Application's SlideShowEnd.
        public void Exit() { presentation.Application.ShowEnded(presentation); }
    }
}
