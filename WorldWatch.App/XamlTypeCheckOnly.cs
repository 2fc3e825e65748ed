/*
 * Compiled only with -p:XamlTypeCheckOnly=true (Linux), where the XAML compiler cannot run. It
 * declares what that compiler generates from App.xaml and MainWindow.xaml on Windows: the fields of
 * the named elements the code-behind uses, InitializeComponent for both classes and the App's Main.
 * A Windows build leaves this file out and uses the generated code instead.
 */
#nullable disable
#pragma warning disable CS0649

namespace WorldWatch.App;

partial class App
{
    /// <summary>
    /// Set by the first InitializeComponent call, so later calls return without loading the markup
    /// again.
    /// </summary>
    private bool _contentLoaded;

    /// <summary>
    /// Loads App.xaml into this instance at most once; the App constructor calls it right after
    /// writing its first startup trace line.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///App.xaml"));
    }

    /// <summary>
    /// WinUI needs the UI thread in a single-threaded COM apartment, so the attribute must stay on
    /// the entry point.
    /// </summary>
    [global::System.STAThread]
    static void Main(string[] args)
    {
        // COM wrapper support is set up before any WinRT object exists, since the XAML calls below
        // depend on it.
        global::WinRT.ComWrappersSupport.InitializeComWrappers();
        global::Microsoft.UI.Xaml.Application.Start(p =>
        {
            // The callback runs on the new UI thread, so the dispatcher queue fetched here belongs
            // to that thread.
            var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(
                global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
            // With this context installed, awaited work in the app resumes on the UI thread
            // instead of a pool thread.
            global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);
            // The instance is not kept here; the framework holds it as the current application and
            // later raises OnLaunched on it.
            new App();
        });
    }
}

partial class MainWindow
{
    /// <summary>
    /// Each field name matches an element name the code-behind uses, such as RootLayout for its
    /// style resources.
    /// </summary>
    private global::Microsoft.UI.Xaml.Controls.Grid RootLayout;
    private global::Microsoft.UI.Xaml.Controls.Button LanguageJapaneseButton;
    private global::Microsoft.UI.Xaml.Controls.Button LanguageEnglishButton;
    private global::Microsoft.UI.Xaml.Controls.Button ClockDisplayModeCityButton;
    private global::Microsoft.UI.Xaml.Controls.Button ClockDisplayModeSummaryButton;
    private global::Microsoft.UI.Xaml.Controls.Button FxDisplayOnButton;
    private global::Microsoft.UI.Xaml.Controls.Button FxDisplayOffButton;
    private global::Microsoft.UI.Xaml.Controls.Button AutoStartOnButton;
    private global::Microsoft.UI.Xaml.Controls.Button AutoStartOffButton;
    private global::Microsoft.UI.Xaml.Controls.Button WindowSizeSmallButton;
    private global::Microsoft.UI.Xaml.Controls.Button WindowSizeLargeButton;
    private global::Microsoft.UI.Xaml.Controls.Button RiskDisplayPaintOnlyButton;
    private global::Microsoft.UI.Xaml.Controls.Button RiskDisplayPaintAndWindowButton;
    private global::Microsoft.UI.Xaml.Controls.Button RiskDisplayWindowOnlyButton;
    private global::Microsoft.UI.Xaml.Controls.Button RiskDisplayNoneButton;
    private global::Microsoft.UI.Xaml.Controls.Button FxWindowPlacementButton;
    private global::Microsoft.UI.Xaml.Controls.Button ClockBarWindowPlacementButton;
    private global::Microsoft.UI.Xaml.Controls.Button ClockWindowPlacementButton;
    private global::Microsoft.UI.Xaml.Controls.Button RiskWindowPlacementButton;
    private global::Microsoft.UI.Xaml.Controls.Button GeneralSectionButton;
    private global::Microsoft.UI.Xaml.Controls.Button ClockSectionButton;
    private global::Microsoft.UI.Xaml.Controls.Button RiskMapSectionButton;
    private global::Microsoft.UI.Xaml.Controls.Canvas ClockCityMapCanvas;
    private global::Microsoft.UI.Xaml.Controls.Grid ClockCityMapSelectedCitiesGrid;
    private global::Microsoft.UI.Xaml.Controls.Grid ClockCityListGrid;
    private global::Microsoft.UI.Xaml.Controls.Grid WindowLayoutPreviewViewport;
    private global::Microsoft.UI.Xaml.Controls.Image WindowLayoutPreviewBackgroundImage;
    private global::Microsoft.UI.Xaml.Controls.Canvas WindowLayoutPreviewMaskCanvas;
    private global::Microsoft.UI.Xaml.Controls.Canvas WindowLayoutPreviewCanvas;
    private bool _contentLoaded;

    /// <summary>
    /// Same once-only guard as App, loading the window markup from its path under src.
    /// </summary>
    public void InitializeComponent()
    {
        if (_contentLoaded)
        {
            return;
        }

        _contentLoaded = true;
        global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri("ms-appx:///src/MainWindow.xaml"));
    }
}
