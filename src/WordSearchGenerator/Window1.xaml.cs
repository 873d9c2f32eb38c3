/*
 * Main window of the puzzle generator. At startup it reads the form's last values and the window
 * geometry from the current user's registry key, and it writes them back when the window closes.
 * Generating a puzzle builds a request from the text boxes and direction check boxes and asks the
 * engine for a puzzle; filling the blanks and then printing become available in that order. Each
 * change to the puzzle rebuilds the flow document section through the Extensions methods. Printing
 * paints that viewer onto a page-sized canvas, shrinking it when it is too tall. Preview-input
 * handlers keep the size boxes to digits and the word box to letters.
 */
using System;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using Microsoft.Win32;
using System.Printing;
using System.Security.Permissions;
using System.Text.RegularExpressions;
using System.Reflection;
using AppUpdater;

namespace WordSearchGenerator
{
    public partial class Window1 : Window
    {
        /// <summary>
        /// Address handed to SimpleAppUpdater in MyInitialize; the About dialog is given that
        /// updater.
        /// </summary>
        private string _MyManifestUrl = "https://updates.example/AppUpdates/WordSearchGenerator/SimpleUpdaterManifest.xml";
        SimpleAppUpdater _Updater;

        /// <summary>
        /// Key under HKEY_CURRENT_USER where the form and window geometry persist between runs. The
        /// rvn_ strings below are the value names stored under it.
        /// </summary>
        static string AppRegyPath = @"Software\Sample Publisher\WordSearchGenerator";
        static string rvn_LastRun = "LastRun";
        static string rvn_Runs = "Runs";
        static string rvn_Directions = "Directions";
        static string rvn_W = "W";
        static string rvn_H = "H";
        static string rvn_Title = "Title";
        static string rvn_Words = "Words";
        static string rvn_WindowGeometry = "WindowGeometry";
        /// <summary>
        /// Cached key, opened lazily by AppCuKey; it is closed and cleared after the form is
        /// loaded.
        /// </summary>
        RegistryKey _appCuKey = null;
        private WordSearchPuzzle _puzzle = null;
        private WordSearchEngine _puzzleEngine = null;
        private string _version = "x.x.x.x";
        /// <summary>
        /// True while the seed box still shows its grey placeholder; the first focus clears it.
        /// </summary>
        private bool _firstFocus = true;

        public Window1()
        {
            InitializeComponent();
            MyInitialize();
        }

        /// <summary>
        /// VerifyVersion runs first, then the updater starts, then the title gets the assembly
        /// version. Saved form values are applied last, so they overwrite the XAML defaults.
        /// </summary>
        private void MyInitialize()
        {
            VerifyVersion();
            _Updater = new SimpleAppUpdater(_MyManifestUrl);
            _Updater.Startup(App.CommandLineArgs);

            _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            this.Title += " v" + _version;

            FillFormFromRegistry();
        }

        #region Properties
        private System.Random _rnd = new System.Random();

        /// <summary>
        /// Creates the engine on first use, so it is built only when the first puzzle is generated.
        /// </summary>
        private WordSearchEngine PuzzleEngine
        {
            get
            {
                if (_puzzleEngine == null)
                {
                    _puzzleEngine = new WordSearchEngine();
                }
                return _puzzleEngine;
            }
        }

        /// <summary>
        /// Looks for the .NET 3.5 setup key under HKEY_LOCAL_MACHINE. If the key is absent, it
        /// shows the About dialog modally during construction; otherwise it just closes the key.
        /// </summary>
        private void VerifyVersion()
        {
            // I require .NET 3.5.
            string subkey = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5";
            RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey);
            if (k == null)
            {
                About w = new WordSearchGenerator.About();
                w.Updater = _Updater;
                w.ShowDialog();
            }
            else
                k.Close();

        }

        /// <summary>
        /// Copies each saved value that exists into its control, leaving the XAML defaults in place
        /// for any that are missing.
        /// </summary>
        private void FillFormFromRegistry()
        {
            if (AppCuKey != null)
            {
                string s;
                s = (string)AppCuKey.GetValue(rvn_Title);
                if (s != null) tbTitle.Text = s;

                s = (string)AppCuKey.GetValue(rvn_W);
                if (s != null) tbPuzzleWidth.Text = s;

                s = (string)AppCuKey.GetValue(rvn_H);
                if (s != null) tbPuzzleHeight.Text = s;

                s = (string)AppCuKey.GetValue(rvn_Words);
                if (s != null) tbWordsToPlace.Text = s;

                s = (string)AppCuKey.GetValue(rvn_Directions);
                // When no directions are saved, as on a first run, all eight check boxes start
                // checked.
                if (s == null)
                {
                    cbNW.IsChecked = true;
                    cbN.IsChecked = true;
                    cbNE.IsChecked = true;
                    cbW.IsChecked = true;
                    cbE.IsChecked = true;
                    cbSW.IsChecked = true;
                    cbS.IsChecked = true;
                    cbSE.IsChecked = true;
                }
                else
                {
                    // The saved value is the mask from GetCheckBoxBitField written as a number,
                    // and each bit sets one box. For example, "80" (16 + 64) checks only E and S.
                    uint bitfield = uint.Parse(s);
                    cbNW.IsChecked = ((bitfield & 1u) != 0u);
                    cbN.IsChecked = ((bitfield & 2u) != 0u);
                    cbNE.IsChecked = ((bitfield & 4u) != 0u);
                    cbW.IsChecked = ((bitfield & 8u) != 0u);
                    cbE.IsChecked = ((bitfield & 16u) != 0u);
                    cbSW.IsChecked = ((bitfield & 32u) != 0u);
                    cbS.IsChecked = ((bitfield & 64u) != 0u);
                    cbSE.IsChecked = ((bitfield & 128u) != 0u);
                }

                s = (string)AppCuKey.GetValue(rvn_WindowGeometry);
                if (s != null)
                {
                    // The parts are Width, Height, Top, Left. Each is parsed in its own try, so a
                    // malformed or missing part, which throws, leaves only that one dimension at
                    // its default.
                    string[] parts = s.Split(new char[] { ',' });
                    try
                    {
                        int n = Int32.Parse(parts[0]);
                        // Saved sizes outside 100 to 1999 are ignored.
                        if (n >= 100 && n < 2000)
                            this.Width = n;
                    }
                    catch { }
                    try
                    {
                        int n = Int32.Parse(parts[1]);
                        if (n >= 100 && n < 2000)
                            this.Height = n;
                    }
                    catch { }
                    try
                    {
                        int n = Int32.Parse(parts[2]);
                        // A saved position that is negative, or beyond the primary screen's full
                        // height (or width, for Left), is ignored.
                        if (n >= 0 && n < System.Windows.SystemParameters.FullPrimaryScreenHeight)
                            this.Top = n;
                    }
                    catch { }
                    try
                    {
                        int n = Int32.Parse(parts[3]);
                        if (n >= 0 && n < System.Windows.SystemParameters.FullPrimaryScreenWidth)
                            this.Left = n;
                    }
                    catch { }

                }
                // Closing and then clearing the key through the setter means SaveFormToRegistry
                // later gets a freshly opened writable key from the getter.
                AppCuKey.Close();
                AppCuKey = null;
            }
        }

        private void SaveFormToRegistry()
        {
            if (AppCuKey != null)
            {
                AppCuKey.SetValue(rvn_Title, tbTitle.Text);
                AppCuKey.SetValue(rvn_W, tbPuzzleWidth.Text);
                AppCuKey.SetValue(rvn_H, tbPuzzleHeight.Text);
                AppCuKey.SetValue(rvn_Words, tbWordsToPlace.Text);
                AppCuKey.SetValue(rvn_LastRun, DateTime.Now.ToString("yyyy MMM dd HH:mm:ss"));

                // Runs defaults to 0 when absent, so the first close stores 1. The cast expects an
                // int, which is what the SetValue below writes.
                int runs = (int)AppCuKey.GetValue(rvn_Runs, 0);
                runs++;
                AppCuKey.SetValue(rvn_Runs, runs);

                uint bitfield = GetCheckBoxBitField();

                // The same mask that FillFormFromRegistry reads back with uint.Parse.
                AppCuKey.SetValue(rvn_Directions, bitfield);

                // Order must stay Width, Height, Top, Left to match the parsing in
                // FillFormFromRegistry, and each part a whole number for its Int32.Parse.
                string geom = String.Format("{0:F0},{1:F0},{2:F0},{3:F0}",
                                                    this.Width, this.Height, this.Top, this.Left);
                AppCuKey.SetValue(rvn_WindowGeometry, geom);

                AppCuKey.Close();
            }
        }

        /// <summary>
        /// Builds the direction mask from the eight check boxes, one bit each, in the order
        /// GetDirectionString reads them: NW 1, N 2, NE 4, W 8, E 16, SW 32, S 64, SE 128. All
        /// checked gives 255. IsChecked.Value needs each box to have a non-null state.
        /// </summary>
        private uint GetCheckBoxBitField()
        {
            uint bitfield = 0;
            if (cbNW.IsChecked.Value) bitfield++;
            if (cbN.IsChecked.Value) bitfield += 2;
            if (cbNE.IsChecked.Value) bitfield += 4;
            if (cbW.IsChecked.Value) bitfield += 8;
            if (cbE.IsChecked.Value) bitfield += 16;
            if (cbSW.IsChecked.Value) bitfield += 32;
            if (cbS.IsChecked.Value) bitfield += 64;
            if (cbSE.IsChecked.Value) bitfield += 128;
            return bitfield;
        }

        /// <summary>
        /// Opens the app key writable, creates it when it doesn't exist, and caches it.
        /// </summary>
        public RegistryKey AppCuKey
        {
            get
            {
                if (_appCuKey == null)
                {
                    _appCuKey = Registry.CurrentUser.OpenSubKey(AppRegyPath, true);
                    if (_appCuKey == null)
                        _appCuKey = Registry.CurrentUser.CreateSubKey(AppRegyPath);
                }
                return _appCuKey;
            }
            // The assigned value is ignored; any assignment just drops the cached key so the next
            // read reopens it.
            set
            {
                _appCuKey = null;
            }
        }
        #endregion


        #region Event Handlers

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveFormToRegistry();
        }

        /// <summary>
        /// On the first focus after startup or a reset, clears the placeholder so the user types
        /// into an empty, normal-looking box.
        /// </summary>
        public void TextBox_OnFocus(object sender, RoutedEventArgs e)
        {
            if (_firstFocus)
            {
                tbSeed.Text = "";
                tbSeed.FontStyle = FontStyles.Normal;
                tbSeed.Foreground = Brushes.Black;
                _firstFocus = false;
            }
        }

        /// <summary>
        /// Restores the placeholder look and re-arms the first-focus clear.
        /// </summary>
        void ResetSeedTextBox()
        {
            tbSeed.Text = "(enter optional seed here)";
            _firstFocus = true;
            tbSeed.FontStyle = FontStyles.Italic;
            tbSeed.Foreground = Brushes.Gray;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Reads the form into a request. Returns null, without generating anything, when the width
        /// or height isn't a whole number.
        /// </summary>
        private WordSearchPuzzle GenerateNewPuzzle()
        {
            bool invalidForm = false;
            WordSearchEngine.NewPuzzleRequest p = new WordSearchEngine.NewPuzzleRequest();
            try
            {
                // Any seed that isn't a valid unsigned number, including the placeholder text,
                // gives seed 0 and puts the placeholder back.
                p.Seed = UInt32.Parse(tbSeed.Text);
            }
            catch
            {
                p.Seed = 0;
                ResetSeedTextBox();
            }

            try
            {
                p.Width = Int32.Parse(tbPuzzleWidth.Text);
            }
            catch
            {
                invalidForm = true;
            }

            try
            {
                p.Height = Int32.Parse(tbPuzzleHeight.Text);
            }
            catch
            {
                invalidForm = true;
            }

            if (invalidForm) return null;

            // Everything except ASCII letters, spaces, commas and line breaks is removed before
            // splitting, so words separated by commas or lines stay separate. RemoveEmptyEntries
            // keeps runs of separators and blank lines from producing empty words.
            Regex re = new Regex(@"[^A-Za-z ,\r\n]");
            string cleanString = re.Replace(tbWordsToPlace.Text, "");
            p.Words = cleanString.Split(" ,\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);


            // The same mask that is saved to the registry on close.
            p.Directions = GetCheckBoxBitField();
            p.Title = tbTitle.Text;

            return PuzzleEngine.GenerateOne(p);
        }

        /// <summary>
        /// Rebuilds the named section from scratch. Clearing first stops a previous puzzle's blocks
        /// from piling up, and the order of the Add calls sets the top-to-bottom order on the page.
        /// </summary>
        private void DisplayPuzzle()
        {
            Section s = (Section)this.FindName("PutContentHere");
            s.Blocks.Clear();
            s.AddPageHeader(_puzzle.Title);
            s.AddTableForPuzzle(_puzzle);
            s.AddWordListForPuzzle(_puzzle);
            s.AddPageFooter(_puzzle.Title);
        }

        #endregion

        /// <summary>
        /// Fill becomes available once a puzzle exists, and Print is switched off until FillBlanks
        /// runs, so each new puzzle must be filled before it can be printed.
        /// </summary>
        public void NewPuzzle(object sender, RoutedEventArgs e)
        {
            Cursor saveCursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            _puzzle = GenerateNewPuzzle();
            // An invalid form leaves the previous display as it is and restores the cursor before
            // returning.
            if (_puzzle == null)
            {this.Cursor = saveCursor; return; }

            DisplayPuzzle();
            this.Cursor = saveCursor;
            btnFill.IsEnabled = true;
            btnPrint.IsEnabled = false;
        }

        private void FillBlanks(object sender, RoutedEventArgs e)
        {
            if (_puzzle == null) return;
            Cursor saveCursor = this.Cursor;
            this.Cursor = Cursors.Wait;
            _puzzle.FillBlanks();
            DisplayPuzzle();
            this.Cursor = saveCursor;
            btnPrint.IsEnabled = true;
        }


        /// <summary>
        /// Paints the document viewer through a visual brush onto a 720 by 960 rectangle on a
        /// canvas of 816 by 1056 units. At 96 units per inch, that is 8.5 by 11 inches.
        /// </summary>
        private UIElement GetThingToPrint()
        {
            Canvas c = new System.Windows.Controls.Canvas();
            c.Width = 816.0;
            c.Height = 1056.0;
            System.Windows.Controls.Canvas.SetTop(c, 0.0);
            System.Windows.Controls.Canvas.SetLeft(c, 0.0);

            System.Windows.Media.VisualBrush visualBrush = new VisualBrush();
            visualBrush.Visual = this.Viewer;
            // Uniform stretch scales the viewer to fit the rectangle without distorting it.
            visualBrush.Stretch = Stretch.Uniform;
            // The viewer's inner scroll viewer reports the full content extent, which can be
            // taller than the visible part.
            ScrollViewer sv = this.Viewer.Template.FindName("PART_ContentHost", this.Viewer) as ScrollViewer;

            System.Windows.Shapes.Rectangle r = new System.Windows.Shapes.Rectangle();
            r.Height = 960;
            r.Width = 720;
            r.Fill = visualBrush;
            r.SetValue(System.Windows.Controls.Canvas.LeftProperty, 0.0);
            r.SetValue(System.Windows.Controls.Canvas.TopProperty, 0.0);

            // test to see if the visual is taller than the rectangle we have available to render it.
            // if ext width > rect width, need to factor
            // if ext height > rect height, need to factor

            var overFlow = (sv.ExtentHeight > r.Height);
            // Only content that is too tall triggers scaling. The factor first makes the height
            // fit, then is divided by 1.005 until the width also fits. An extent 1000 wide by 1200
            // high gives 0.8; the width of 800 exceeds 720, so the factor shrinks to about 0.72.
            if (overFlow)
            {
                double xo = r.Width / 2.0;
                double yo = r.Height / 2.0;
                double shrink = (r.Height / sv.ExtentHeight);
                double shrunkwid = shrink * sv.ExtentWidth;
                while (shrunkwid > r.Width)
                {
                    shrink = shrink / 1.005;
                    shrunkwid = shrink * sv.ExtentWidth;
                }
                // Scaling about the rectangle's centre (360, 480) shrinks it toward its middle
                // rather than toward its top-left corner.
                ScaleTransform s = new ScaleTransform(shrink, shrink, xo, yo);
                r.RenderTransform = s;
            }

            c.Children.Add(r);

            return c;
        }


        private void altPrint_Click(object sender, RoutedEventArgs e)
        {
            // Create the print dialog object and set options
            PrintDialog pd = new PrintDialog();
            // Display the dialog. This returns true if the user presses the Print button.
            Nullable<Boolean> print = pd.ShowDialog();
            if (print == true)
            {
                UIElement printElement = GetThingToPrint();
                // The element is measured against the printable area less 96 units in each
                // direction.
                Size pdWanted = new Size(pd.PrintableAreaWidth - 96, pd.PrintableAreaHeight - 96);
                printElement.Measure(pdWanted);

                // Get the desired size of the element with a margin of 48 horiz and vertcal
                Size actualSize = printElement.DesiredSize;

                string printerName = pd.PrintQueue.FullName;
                if (printerName.IndexOf("XPS Document Writer") >= 0)
                {
                    // For the XPS Document Writer, don't let the printElement arrange
                    // itself in the available page size; fix it at the origin.
                    printElement.Arrange(new Rect(new Point(0, 0), actualSize));
                }
                else
                {
                    // center the element horizontally in the printable area.
                    Point pt = new System.Windows.Point((pd.PrintableAreaWidth - actualSize.Width) / 2, 0);
                    // For example, a printable width of 816 and a desired width of 720 give x =
                    // 48.
                    printElement.Arrange(new Rect(pt, actualSize));
                }


                // print it!
                pd.PrintVisual(printElement, this.Title);
            }
        }

        public void Info(object sender, RoutedEventArgs e)
        {
            About w = new WordSearchGenerator.About();
            w.Updater = _Updater;
            w.ShowDialog();
        }


        /// <summary>
        /// Setting Handled rejects typed text in which any character isn't a digit.
        /// </summary>
        private void PuzzleDimension_BeforeTextInput(object sender, TextCompositionEventArgs e)
        {
            e.Handled = !AllAreNumericDigits(e.Text);
            base.OnPreviewTextInput(e);
        }

        private void WordsToPlace_BeforeTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled rejects typed text in which any character isn't a letter.
            // Char.IsLetter also accepts non-ASCII letters, which the regex in GenerateNewPuzzle
            // strips later.
            e.Handled = !AllAreAlpha(e.Text);
            base.OnPreviewTextInput(e);
        }

        /// <summary>
        /// Returns true when every character is a letter, and also for an empty string.
        /// </summary>
        static private bool AllAreAlpha(string s)
        {
            bool result = true;
            int L = s.Length;
            for (int i = 0; i < L; i++)
            {
                char c = s[i];
                result &= (Char.IsLetter(c));
            }
            return result;
        }

        /// <summary>
        /// Returns true when every character is a decimal digit, and also for an empty string.
        /// </summary>
        static private bool AllAreNumericDigits(string s)
        {
            bool result = true;
            int L = s.Length;
            for (int i = 0; i < L; i++)
            {
                char c = s[i];
                result &= (Char.IsDigit(c));
            }
            return result;
        }

        /// <summary>
        /// Shows the help window modally.
        /// </summary>
        private void Help(object sender, RoutedEventArgs e)
        {
            HelpForm f = new HelpForm();
            f.ShowDialog();
        }

    }

}
