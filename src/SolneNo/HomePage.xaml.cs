/*
 * Builds the app launcher page. At construction it reads the install folder and display DPI from
 * the registry, picks a label font size, hides app tiles whose executable is missing and that have
 * no download address, selects the first visible tile and fills the Windows jump list. Selecting a
 * tile resolves that app's executable path and catalogue entries into instance fields, which the
 * execute, shortcut and context-menu handlers read later. Downloads go through the static
 * DownloadWaiting queue: the UI thread appends under a lock and starts one thread-pool worker when
 * IsDowning is false. The worker drains the queue front to back, drives the shared progress
 * controls through the dispatcher and launches each downloaded setup program. Static fields mirror
 * the page's buttons and progress controls so the static worker code can reach them.
 */
using System;
using System.Net;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Collections;
using System.Linq;
using System.ComponentModel;
using System.Xml;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using Microsoft.Win32;
using System.Threading;
using System.IO;
using System.Drawing;

namespace SolneNo
{
    /// <summary>
    /// HomePage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class HomePage : System.Windows.Controls.Page
    {
        /// <summary>
        /// Length of the essential-app name array. The essential arrays (names, paths, URLs,
        /// tooltips, images) are indexed in parallel with it.
        /// </summary>
        private int EssentialAppsCount;
        private int ToolsAppsCount;
        /// <summary>
        /// Install folder read from the registry. It is joined to relative executable names by
        /// plain concatenation with no separator added, and it stays empty when the registry read
        /// fails.
        /// </summary>
        private string InstallPath;
        /// <summary>
        /// Executable resolved for the most recently processed tile. The init loops overwrite it
        /// for every tile, and each selection recomputes it. Execute, shortcut and context-menu
        /// handlers act on whatever value it holds at that moment.
        /// </summary>
        private string ExecutePath;
        private string DownloadPath;
        private string DownloadName;
        private string ToolTips;
        /// <summary>
        /// Tag string of the selected tile. Its hundreds digit picks the catalogue (1 essential, 2
        /// tools) and the remainder picks the index; for example "203" means tools entry 3. It is
        /// compared as a string with DownloadIndex and with queued AppInfo.DownloadIndex values.
        /// </summary>
        public static string SelectIndex;
        /// <summary>
        /// SelectIndex value of the item the worker is processing right now, or null while no item
        /// is active. Cancel_Button_Change uses it to choose between Cancel and WaitCancel.
        /// </summary>
        public static string DownloadIndex;
        private System.Drawing.Icon WorkspaceIcon;
        private System.Drawing.Bitmap WorkspaceBitmap;
        private string WorkspaceName;
        public static string ProductName;
        private string ShortCutName;
        private bool IsTFOffice;
        /// <summary>
        /// Border and title of the currently selected tile. They are set together in
        /// Apps_MouseButtonDown, so both are null or both are set.
        /// </summary>
        private Border PreviousSelectBorder = null;
        private TextBox PreviousSelectTitle = null;
        /// <summary>
        /// True from the moment a worker is queued until it finishes. The UI thread's check-and-set
        /// and the worker's final clear both happen inside lock(DownloadWaiting), so at most one
        /// worker drains the queue.
        /// </summary>
        public static bool IsDowning = false;
        /// <summary>
        /// Set by Cancel for the active download. Download and ProcessDownloadEach test it between
        /// stages, and the worker resets it after each item, so an abort affects one item only.
        /// </summary>
        public static bool IsDownloadAbort = false;
        /// <summary>
        /// Queue of AppInfo entries. The head is the item being downloaded and stays in the list
        /// until the worker finishes it, so a lookup by SelectIndex also finds the active item.
        /// </summary>
        public static ArrayList DownloadWaiting = new ArrayList();
        /// <summary>
        /// Static copies of page controls, assigned in ResourceInit and HomePageInit, so that
        /// static worker methods can update the UI through their dispatcher.
        /// </summary>
        public static TextBlock DownloadWait_Text;
        public static StackPanel MainProgress_Panel;
        public static ProgressBar MainProgress;
        public static TextBlock MainProgress_Value;
        public static Button executeButton;
        public static Button cancelButton;

        /// <summary>
        /// Filled with one task per installed essential app during init, then attached to the
        /// running Application.
        /// </summary>
        JumpList SolneNo_JumpList = new JumpList();
        /// <summary>
        /// Label font size applied to each visible tile's TextBox. It is derived from the system
        /// DPI in HomePageInit.
        /// </summary>
        private double FontSize = 12;

        public HomePage()
        {
            InitializeComponent();
            // ResourceInit must run before HomePageInit, because the selection made at the end of
            // init uses DownloadWait_Text, which ResourceInit assigns.
            ResourceInit();
            HomePageInit();
        }

        /// <summary>
        /// Sets localized button and label texts, then publishes the execute and cancel buttons and
        /// the wait label through the static fields.
        /// </summary>
        private void ResourceInit()
        {
            Execute_Button.Content = Properties.Resources.Execute_Button;
            ToolTip.Text = Properties.Resources.HomePage_ToolTip;
            DownloadWaiting_Text.Text = Properties.Resources.HomePage_DownloadWait;
            
            executeButton = Execute_Button;
            cancelButton = Cancel_Button;
            DownloadWait_Text = DownloadWaiting_Text;
        }

        private void HomePageInit()
        {
            string strValue = "";
            string strValue2 = "";
            // The value -2 marks that neither DPI registry value was found, so the 12-point
            // default applies.
            int fontPixel = -2;
            
            EssentialAppsCount = Constants.EssentialAppsArray.Length;
            ToolsAppsCount = Constants.ToolsAppsArray.Length;

            // On failure an error box is shown but init continues with an empty InstallPath, so
            // fallback paths become bare file names.
            if (!RegGetString(Microsoft.Win32.Registry.LocalMachine, Constants.regInstallPath, "path", ref strValue))
            {
                MessageBox.Show("Find error InstallPath!", "Error", MessageBoxButton.OK);
            }
            InstallPath = strValue;

            // LogPixels is tried first and AppliedDPI second. Both hold DPI numbers where 96 is
            // 100% scaling; a DWORD value comes back through ToString as decimal text.
            if (RegGetString(Microsoft.Win32.Registry.CurrentUser, @"Control Panel\Desktop\", "LogPixels", ref strValue2))
            {
                fontPixel = Convert.ToInt32(strValue2);
            }
            else if (RegGetString(Microsoft.Win32.Registry.CurrentUser, @"Control Panel\Desktop\WindowMetrics", "AppliedDPI", ref strValue2))
            {
                fontPixel = Convert.ToInt32(strValue2);
            }
            else
            {
                FontSize = 12;
            }

            // Larger DPI gives a smaller label size. For example 96 gives 12, 120 gives 11, 144
            // gives 10, 150 gives 9 and 240 gives 8; anything above 288 ends at 6.
            if (fontPixel != -2)
            {
                if (-1 < fontPixel && fontPixel <= 96)
                {
                    FontSize = 12;
                }
                else if (96 < fontPixel && fontPixel <= 120)
                {
                    FontSize = 11;
                }
                else if (120 < fontPixel && fontPixel <= 144)
                {
                    FontSize = 10;
                }
                else if (144 < fontPixel && fontPixel <= 192)
                {
                    FontSize = 9;
                }
                else if (192 < fontPixel && fontPixel <= 240)
                {
                    FontSize = 8;
                }
                else if (240 < fontPixel && fontPixel <= 288)
                {
                    FontSize = 7;
                }
                else
                {
                    FontSize = 6;
                }
            }
            else
            {
                FontSize = 12;
            }

            // Any attribute with value "1" on any matching TFOffice node turns IsTFOffice on. A
            // missing file or bad XML leaves it false through the catch.
            XmlDocument xmldoc1 = new XmlDocument();
            try
            {
                xmldoc1.Load(InstallPath + Constants.OptionInfoPath);

                XmlNodeList nodeList1 = xmldoc1.SelectNodes("/Root/Common/OptionInfo/TFOffice");

                foreach (XmlNode node1 in nodeList1)
                {
                    foreach (XmlAttribute attr in node1.Attributes)
                    {
                        if (attr.Value == "1")
                        {
                            IsTFOffice = true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                IsTFOffice = false;
            }

            
            // First visible tile across both panels, essential before tools. It becomes the
            // initial selection.
            Canvas firstApp = null;
            for (int i = 0; i < EssentialAppsCount; i++)
            {
                // Tiles are looked up by the names in EssentialAppsArray. Names with no element in
                // the panel are skipped without touching other state.
                object panel_Canvas = Essential_Panel.FindName(Constants.EssentialAppsArray[i]);
                if (panel_Canvas == null) continue;
                Canvas tempCanvas = (Canvas)panel_Canvas;
                if (tempCanvas != null)
                {
                    string path = Constants.EssentialAppsPath[i];
                    string value = null;
                    // For Netffice24.exe the path comes from the user's browser registration: the
                    // ProgId under the user-choice key, then that ProgId's shell\open\command
                    // value. For example the text "C:\B\b.exe" --x "%1" (with quotes) is cut after
                    // the last ".exe" and unquoted to C:\B\b.exe.
                    switch (path)
                    {
                        case "Netffice24.exe":
                            if (RegGetString(Registry.CurrentUser, Constants.regBrowserUserChoicePath, "Progid", ref value))
                            {
                                if (RegGetString(Registry.ClassesRoot, value + "\\shell\\open\\command", null, ref ExecutePath))
                                {
                                    ExecutePath = ExecutePath.Substring(0, ExecutePath.LastIndexOf(".exe") + 4);
                                    ExecutePath = ExecutePath.Replace("\"", "");
                                }
                                else
                                {
                                    ExecutePath = null;
                                }
                            }
                            else
                            {
                                ExecutePath = null;
                            }
                            
                            // When the user-choice lookup fails, a fixed class key is tried the
                            // same way, and the install folder is the last fallback.
                            if (ExecutePath == null)
                            {
                                if (RegGetString(Registry.ClassesRoot, Constants.regBrowserInstallPath, null, ref ExecutePath))
                                {
                                    ExecutePath = ExecutePath.Substring(0, ExecutePath.LastIndexOf(".exe") + 4);
                                    ExecutePath = ExecutePath.Replace("\"", "");
                                }
                                else
                                {
                                    ExecutePath = InstallPath + path;
                                }
                            }
                            break;
                        default:
                            ExecutePath = InstallPath + path;
                            break;
                    }
               
                    // A tile is hidden only when its executable is missing and it also has no
                    // download URL. Tiles with a URL stay visible so Download can be offered.
                    if (!File.Exists(ExecutePath) && Constants.EssentialAppsDownloadURL[i] == null)
                    {
                        tempCanvas.Visibility = System.Windows.Visibility.Collapsed;
                        continue;
                    }
                    
                    // Only tiles still visible get the DPI font and can become the first
                    // selection; tiles collapsed in markup are left alone.
                    if (tempCanvas.Visibility == System.Windows.Visibility.Visible)
                    {
                        TextBox tempTextBox = tempCanvas.Children.OfType<TextBox>().FirstOrDefault();
                        if (tempTextBox != null)
                        {
                            tempTextBox.FontSize = FontSize;
                        }
                        if (firstApp == null)
                        {
                            firstApp = tempCanvas;
                        }
                    }
                }
            }
            
            // Without the TFOffice option, Hword is hidden when Hwp is also shown, so only Hwp
            // remains.
            if (IsTFOffice == false)
            {
                if (Hword.Visibility == System.Windows.Visibility.Visible && Hwp.Visibility == System.Windows.Visibility.Visible)
                {
                    Hword.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            // Tools tiles go through the same hide, font and first-tile steps as the essential
            // tiles.
            for (int i = 0; i < ToolsAppsCount; i++)
            {
                object panel_Canvas = Tools_Panel.FindName(Constants.ToolsAppsArray[i]);
                if (panel_Canvas == null) continue;
                Canvas tempCanvas = (Canvas)panel_Canvas;
                if (tempCanvas != null)
                {
                    string path = Constants.ToolsAppsPath[i];
                    switch (path)
                    {
                        // Wepubl's path is the default value of a class key, cut right before
                        // "Wepubl.exe" and re-appended, which drops any trailing arguments.
                        // Talkafe does the same with the ProgramPath value under a user key.
                        case "Wepubl.exe":
                            if (RegGetString(Registry.ClassesRoot, Constants.regWepublInstallPath, "", ref ExecutePath))
                            {
                                ExecutePath = ExecutePath.Substring(0, ExecutePath.IndexOf("Wepubl.exe")) + "Wepubl.exe";
                            }
                            else
                            {
                                ExecutePath = InstallPath + path;
                            }
                            break;
                        case "Talkafe.exe":
                            if (RegGetString(Registry.CurrentUser, Constants.regTalkafeInstallPath, "ProgramPath", ref ExecutePath))
                            {
                                ExecutePath = ExecutePath.Substring(0, ExecutePath.IndexOf("Talkafe.exe")) + "Talkafe.exe";
                            }
                            else
                            {
                                ExecutePath = InstallPath + path;
                            }
                            break;
                        default:
                            ExecutePath = InstallPath + path;
                            break;
                    }

                    if (!File.Exists(ExecutePath) && Constants.ToolsAppsDownloadURL[i] == null)
                    {
                        tempCanvas.Visibility = System.Windows.Visibility.Collapsed;
                        continue;
                    }

                    if (tempCanvas.Visibility == Visibility.Visible)
                    {
                        TextBox tempTextBox = tempCanvas.Children.OfType<TextBox>().FirstOrDefault();
                        if (tempTextBox != null)
                        {
                            tempTextBox.FontSize = FontSize;
                        }
                        if (firstApp == null)
                        {
                            firstApp = tempCanvas;
                        }
                    }
                }
            }

            // The progress controls are published before the first selection, because
            // Apps_MouseButtonDown hides MainProgress_Panel through its dispatcher.
            MainProgress = progress;
            MainProgress_Panel = ProgressBar_Panel;
            MainProgress_Value = progress_value;
            DownloadIndex = null;
            // The workspace panel stays hidden until a tile is selected; Apps_MouseButtonDown
            // shows it.
            WorkSpace_Panel.Visibility = Visibility.Hidden;
            if (firstApp != null)
            {
                // Passing null event args selects without the double-click launch check.
                Apps_MouseButtonDown(firstApp, null);
            }
            // Only essential apps get jump list tasks, and CreateJumpList adds one only when
            // InstallPath plus the relative path exists.
            for (int i = 0; i < EssentialAppsCount; i++)
            {
                CreateJumpList("오피스 앱", Constants.EssentialAppsName[i], Constants.EssentialAppsToolTip[i], Constants.EssentialAppsPath[i]);
            }
            JumpList.SetJumpList(Application.Current, SolneNo_JumpList);
        }
        
        /// <summary>
        /// Opens the subkey read-only and reads one value as text; a null or empty name reads the
        /// key's default value. retValue is written only on success, so callers' previous values
        /// survive a false return. Exceptions are reported in a message box and turned into false,
        /// and the key is closed in every case.
        /// </summary>
        public static bool RegGetString(RegistryKey key, string subKey, string name, ref string retValue)
        {
            RegistryKey regkey = null;

            if (key == null) return false;
            if (subKey == null) return false;

            try
            {
                regkey = key.OpenSubKey(subKey);

                if (regkey != null)
                {
                    object objValue = regkey.GetValue(name);

                    if (objValue == null) 
                    { 
                        return false; 
                    }
                    String strValue = objValue.ToString();

                    if (strValue != null)
                    {
                        retValue = strValue;
                    }

                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), "RegGetString Exception", MessageBoxButton.OK);
                return false;
            }
            finally
            {
                if (regkey != null) regkey.Close();
            }

            return true;
        }

        /// <summary>
        /// Writes a REG_SZ value into an existing subkey opened for writing. A missing subkey gives
        /// false without creating it, and exceptions are shown in a message box and give false.
        /// </summary>
        public static bool RegSetString(RegistryKey key, string subKey, string name, string Value)
        {
            RegistryKey regkey = null;

            if (key == null) return false;
            if (subKey == null) return false;

            try
            {
                regkey = key.OpenSubKey(subKey, true);

                if (regkey != null)
                {
                    regkey.SetValue(name, Value, RegistryValueKind.String);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString(), "RegSetString Exception", MessageBoxButton.OK);
                return false;
            }
            finally
            {
                if (regkey != null) regkey.Close();
            }
            return true;
        }
        
        /// <summary>
        /// Selects a tile: it loads the app's catalogue entries into instance fields, resolves
        /// ExecutePath, picks the execute or cancel button state, moves the highlight and fills the
        /// workspace panel. Besides mouse clicks it is called with null args from init and from the
        /// Space key.
        /// </summary>
        private void Apps_MouseButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Canvas panel = (Canvas)sender;
            SelectIndex = panel.Tag.ToString();
            int selectindex = Convert.ToInt32(SelectIndex);
            string path = "";
            string value = null;

            // The Tag is split by division. For example "105" gives 105/100 = 1, the essential
            // catalogue, and 105%100 = 5, entry 5. Any other hundreds digit shows an error, leaves
            // path empty and keeps the previous selection's fields.
            switch (selectindex / 100)
            {
                case 1:
                    path = Constants.EssentialAppsPath[selectindex % 100];
                    DownloadPath = Constants.EssentialAppsDownloadURL[selectindex % 100];
                    DownloadName = Constants.EssentialAppsArray[selectindex % 100];
                    ToolTips = Constants.EssentialAppsToolTip[selectindex % 100];
                    WorkspaceIcon = Constants.EssentialAppsImage[selectindex % 100];
                    WorkspaceBitmap = Constants.EssentialAppsImagePng[selectindex % 100];
                    WorkspaceName = Constants.EssentialAppsName[selectindex % 100];
                    ShortCutName = Constants.EssentialShortCutName[selectindex % 100];
                    break;
                case 2:
                    path = Constants.ToolsAppsPath[selectindex % 100];
                    DownloadPath = Constants.ToolsAppsDownloadURL[selectindex % 100];
                    DownloadName = Constants.ToolsAppsArray[selectindex % 100];
                    ToolTips = Constants.ToolsAppsToolTip[selectindex % 100];
                    WorkspaceIcon = Constants.ToolsAppsImage[selectindex % 100];
                    WorkspaceBitmap = Constants.ToolsAppsImagePng[selectindex % 100];
                    WorkspaceName = Constants.ToolsAppsName[selectindex % 100];
                    ShortCutName = Constants.ToolsShortCutName[selectindex % 100];
                    break;
                default:
                    MessageBox.Show("Get Apps Path Error!", "Error", MessageBoxButton.OK);
                    break;
            }
                    
            // The path is resolved again here because the init loops and earlier selections
            // overwrote ExecutePath; the same registry rules as in HomePageInit apply.
            switch (path)
            {
                case "Wepubl.exe":
                    if (RegGetString(Registry.ClassesRoot, Constants.regWepublInstallPath, "", ref ExecutePath))
                    {
                        ExecutePath = ExecutePath.Substring(0, ExecutePath.IndexOf("Wepubl.exe")) + "Wepubl.exe";
                    }
                    else
                    {
                        ExecutePath = InstallPath + path;
                    }
                    break;
                case "Talkafe.exe":
                    if (RegGetString(Registry.CurrentUser, Constants.regTalkafeInstallPath, "ProgramPath", ref ExecutePath))
                    {
                        ExecutePath = ExecutePath.Substring(0, ExecutePath.IndexOf("Talkafe.exe")) + "Talkafe.exe";
                    }
                    else
                    {
                        ExecutePath = InstallPath + path;
                    }
                    break;
                case "Netffice24.exe":
                    if (RegGetString(Registry.CurrentUser, Constants.regBrowserUserChoicePath, "Progid", ref value))
                    {
                        if (RegGetString(Registry.ClassesRoot, value + "\\shell\\open\\command", null, ref ExecutePath))
                        {
                            ExecutePath = ExecutePath.Substring(0, ExecutePath.LastIndexOf(".exe") + 4);
                            ExecutePath = ExecutePath.Replace("\"", "");
                        }
                        else
                        {
                            ExecutePath = null;
                        }
                    }
                    else
                    {
                        ExecutePath = null;
                    }
                    
                    if (ExecutePath == null)
                    {
                        if (RegGetString(Registry.ClassesRoot, Constants.regBrowserInstallPath, null, ref ExecutePath))
                        {
                            ExecutePath = ExecutePath.Substring(0, ExecutePath.LastIndexOf(".exe") + 4);
                            ExecutePath = ExecutePath.Replace("\"", "");
                        }
                        else
                        {
                            ExecutePath = InstallPath + path;
                        }
                    }
                    break;
                default:
                    ExecutePath = InstallPath + path;
                    break;
            }
            
            // The queue is scanned under its lock because the worker removes entries concurrently.
            // A match means the app is queued or being downloaded.
            bool IsDownloadIndex = false;

            if(DownloadWaiting != null)
            {
                lock (DownloadWaiting)
                {
                    foreach (AppInfo TargetInfo in DownloadWaiting)
                    {
                        if (TargetInfo.DownloadIndex == SelectIndex)
                        {
                            IsDownloadIndex = true;
                            break;
                        }
                    }
                }
            }

            // A queued app shows the cancel button. Otherwise the progress panel is hidden and
            // Execute_Button_Change picks Execute, Install or Download from the files on disk.
            if(IsDownloadIndex)
            {
                Cancel_Button_Change();
            }
            else
            {
                // This runs on the UI thread, so the Invoke executes synchronously.
                MainProgress_Panel.Dispatcher.Invoke(new Action(() => { MainProgress_Panel.Visibility = Visibility.Collapsed; }));
                DownloadWait_Text.Visibility = Visibility.Collapsed;
                Execute_Button_Change();
            }

            Execute_ToolTip.SetValue(TextBlock.TextProperty, ToolTips);

            // The double-click launch runs after the button state above is updated, so
            // Execute_Button_Click's guard and Tag reflect this app.
            if (e != null && e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2)
            {
                Execute_Button_Click(null, null);
            }
            
            // Moves the highlight. The new border gets Tag "Checked", which Apps_PreviewKeyDown
            // requires before Enter launches.
            Border currBorder = panel.Children.OfType<Border>().FirstOrDefault();
            TextBox currTitle = panel.Children.OfType<TextBox>().FirstOrDefault();
            
            if (currBorder != null)
            {
                if (PreviousSelectBorder != null)
                {
                    PreviousSelectBorder.Visibility = System.Windows.Visibility.Hidden;
                    PreviousSelectTitle.Tag = "Off";
                }
                currBorder.Visibility = System.Windows.Visibility.Visible;
                currBorder.Tag = "Checked";
                currTitle.Tag = "On";
                PreviousSelectBorder = currBorder;
                PreviousSelectTitle = currTitle;   
            }
        
            if (WorkSpace_Panel.Visibility == Visibility.Hidden)
            {
                WorkSpace_Panel.Visibility = Visibility.Visible;
            }
            
            // The icon resource is preferred; the PNG bitmap is used only when the app has no
            // icon.
            if (WorkspaceIcon != null)
            {
                BitmapSource sscImageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    WorkspaceIcon.Handle,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                WorkSpace_Icon.Source = sscImageSource;
            }
            else if (WorkspaceBitmap != null)
            {
                // GetHbitmap creates a GDI bitmap that the caller owns.
                // CreateBitmapSourceFromHBitmap copies the pixels, so the handle is deleted right
                // after.
                IntPtr hbitmap = WorkspaceBitmap.GetHbitmap();
                ImageSource imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hbitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                WorkSpace_Icon.Source = imageSource;
                DeleteObject(hbitmap);
                
            }
            // The version comes from the executable's file version resource. It is skipped for
            // Netffice24 because that path is resolved from the browser registration.
            if (ExecutePath != null && File.Exists(ExecutePath) && path != "Netffice24.exe")
            {
                FileVersionInfo MyFileVersion;
                MyFileVersion = FileVersionInfo.GetVersionInfo(ExecutePath);
                WorkSpace_Version.Visibility = Visibility.Visible;
                WorkSpace_Version.Text = "버전 " + MyFileVersion.FileVersion;
            }
            else
            {
                WorkSpace_Version.Visibility = Visibility.Hidden;
            }
            if (WorkspaceName != null)
            {
                WorkSpace_Name.Text = WorkspaceName;
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Shows the tile's border on hover or focus. A tile other than the selected one gets Tag
        /// "Hover" so it is not treated as selected; GotFocus calls this with null args.
        /// </summary>
        private void Apps_MouseEnter(object sender, MouseEventArgs e)
        {
            Canvas panel = (Canvas)sender;
            Border currBorder = panel.Children.OfType<Border>().FirstOrDefault();
            TextBox currTitle = panel.Children.OfType<TextBox>().FirstOrDefault();
            currBorder.Visibility = System.Windows.Visibility.Visible;
            if (PreviousSelectBorder != currBorder)
            {
                currBorder.Tag = "Hover";
                currTitle.Tag = "On";
            }
        }

        /// <summary>
        /// Hides the border and dims the title of the tile being left, even when it is the selected
        /// one. If that hid the selected border, it is shown again right away.
        /// </summary>
        private void Apps_MouseLeave(object sender, MouseEventArgs e)
        {
            Canvas panel = (Canvas)sender;
            Border currBorder = panel.Children.OfType<Border>().FirstOrDefault();
            TextBox currTitle = panel.Children.OfType<TextBox>().FirstOrDefault();
            currBorder.Visibility = System.Windows.Visibility.Hidden;
            currTitle.Tag = "Off";
            if (PreviousSelectBorder != null && PreviousSelectBorder.Visibility != System.Windows.Visibility.Visible)
            {
                PreviousSelectBorder.Visibility = System.Windows.Visibility.Visible;
                PreviousSelectTitle.Tag = "On";
            }
        }

        private void Apps_GotFocus(object sender, RoutedEventArgs e)
        {
            Apps_MouseEnter(sender, null);
        }

        private void Apps_LostFocus(object sender, RoutedEventArgs e)
        {
            Apps_MouseLeave(sender, null);
        }

        /// <summary>
        /// Enter launches only when this tile's border carries "Checked", that is, when it was
        /// selected. Space selects the tile as a click would.
        /// </summary>
        private void Apps_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            Canvas panel = (Canvas)sender;
            Border currBorder = panel.Children.OfType<Border>().FirstOrDefault();

            if (e.Key == Key.Return)
            {
                if (currBorder.Tag.ToString() == "Checked")
                {
                    Execute_Button_Click(null, null);
                }
            }

            if (e.Key == Key.Space)
            {
                Apps_MouseButtonDown(sender, null);
            }
        }

        /// <summary>
        /// Acts on the button's Tag: "Execute" starts the resolved executable, "Download" queues
        /// the selected app, and "Install" runs the saved setup file.
        /// </summary>
        private void Execute_Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (executeButton.Visibility != Visibility.Visible || !executeButton.IsEnabled)
            {
                return;  // 더블클릭, Enter 로 불려도 버튼이 숨었거나 꺼져 있으면 (받는 중 등) 태그가 지금 앱의 것이 아니다
            }
            Process Install = new Process();
            ProcessStartInfo ProcessInfo = new ProcessStartInfo();
            string InstallWorkingDir = "";
        
            if (executeButton.Tag.ToString() == "Execute")
            {
                // The working directory is the executable's folder with its trailing backslash;
                // for example C:\A\b.exe gives C:\A\.
                InstallWorkingDir = ExecutePath.Substring(0, ExecutePath.LastIndexOf('\\') + 1);
                ProcessInfo.FileName = ExecutePath;
                ProcessInfo.WorkingDirectory = InstallWorkingDir;
                // For the Netffice24 entry the executable is the browser, so the app's URL is
                // passed as its argument.
                if (ShortCutName == Properties.Resources.HomePage_Netffice24Title)
                {
                    ProcessInfo.Arguments = Constants.Netffice24Url;
                }
                ProcessInfo.UseShellExecute = true;
                Install.StartInfo = ProcessInfo;
                // A failure to start, such as a missing file, is caught and nothing is shown to
                // the user.
                try
                {
                    Install.Start();
                }
                catch (System.ComponentModel.Win32Exception ex)
                {
                    int errorCode = ex.NativeErrorCode;
                }
            }
            else if (executeButton.Tag.ToString() == "Download")
            {
                if (DownloadPath != null)
                {
                    AppInfo TargetInfo = new AppInfo();
                    // The scheme is prefixed here, so the download URL constants hold the address
                    // without it.
                    TargetInfo.UpdateURL = "http://" + DownloadPath;
                    TargetInfo.Product = DownloadName;
                    TargetInfo.DownloadIndex = SelectIndex;
                    // Adding the entry and testing IsDowning happen in one lock, paired with the
                    // worker's exit check, so a new item never waits with no worker running.
                    lock (DownloadWaiting)
                    {
                        DownloadWaiting.Add(TargetInfo);
                        if (!IsDowning)
                        {
                            IsDowning = true;
                            ThreadPool.QueueUserWorkItem(ProcessDownloadThread);
                        }
                    }

                    // Switches to the cancel view. Cancel_Button_Change shows a plain Cancel when
                    // this item is active or nothing is active yet, otherwise WaitCancel.
                    Cancel_Button_Change();
                }
            }
            else if (executeButton.Tag.ToString() == "Install")
            {
                // Runs the setup file named DownloadName + "_Setup.exe" in the download folder,
                // the same name Execute_Button_Change and the worker test for.
                if (File.Exists(Constants.AppDownloadDir + DownloadName + "_Setup.exe"))
                {
                    ProcessInfo.FileName = Constants.AppDownloadDir + DownloadName + "_Setup.exe";
                    Install.StartInfo = ProcessInfo;
                    try
                    {
                        Install.Start();
                    }
                    catch (System.ComponentModel.Win32Exception ex)
                    {
                        int errorCode = ex.NativeErrorCode;
                    }
                }
            }
            // Close frees the Process component only; a started program keeps running.
            Install.Close();
        }

        /// <summary>
        /// "Cancel" only raises IsDownloadAbort; the worker ends the active download and removes
        /// its entry itself. "WaitCancel" removes the selected app's waiting entry from the queue
        /// under the lock.
        /// </summary>
        private void Cancel_Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (cancelButton.Tag.ToString() == "Cancel")
            {
                IsDownloadAbort = true;
            }
            else if (DownloadWaiting != null)
            {
                lock (DownloadWaiting)
                {
                    int i = 0;
                    foreach (AppInfo TargetInfo in DownloadWaiting)
                    {
                        if (TargetInfo.DownloadIndex == SelectIndex)
                        {
                            // Removing inside the foreach is followed by an immediate break, so
                            // the enumerator is not advanced after the list changes.
                            DownloadWaiting.RemoveAt(i);
                            break;
                        }
                        i++;
                    }
                }
            }

            // The buttons revert at once, while an abort finishes asynchronously on the worker.
            DownloadWait_Text.Visibility = Visibility.Collapsed;
            Execute_Button_Change();
        }
        
        /// <summary>
        /// Chooses the execute button state: an existing executable gives Execute; a missing one
        /// with no URL gives disabled Execute; a saved setup file gives Install; otherwise
        /// Download. A null ExecutePath only disables the button and keeps its previous Content and
        /// Tag.
        /// </summary>
        private void Execute_Button_Change()
        {
            executeButton.Visibility = System.Windows.Visibility.Visible;
            cancelButton.Visibility = System.Windows.Visibility.Collapsed;

            if (ExecutePath != null)
            {
                if (!File.Exists(ExecutePath))
                {
                    if (DownloadPath == null)
                    {
                        executeButton.Content = Properties.Resources.Execute_Button;
                        executeButton.Tag = "Execute";
                        executeButton.IsEnabled = false;
                    }
                    else if (File.Exists(Constants.AppDownloadDir + DownloadName + "_Setup.exe"))
                    {
                        executeButton.Content = Properties.Resources.Install_Button;
                        executeButton.Tag = "Install";
                        executeButton.IsEnabled = true;
                    }
                    else
                    {
                        executeButton.Content = Properties.Resources.Download_Button;
                        executeButton.Tag = "Download";
                        executeButton.IsEnabled = true;
                    }
                }
                else
                {
                    executeButton.Content = Properties.Resources.Execute_Button;
                    executeButton.Tag = "Execute";
                    executeButton.IsEnabled = true;
                }
            }
            else
            {
                executeButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// Shows the cancel button. Cancel with the progress bar applies to the active item or when
        /// no item is active yet; WaitCancel with the waiting label applies to items queued behind
        /// another download.
        /// </summary>
        private void Cancel_Button_Change()
        {
            cancelButton.Visibility = System.Windows.Visibility.Visible;
            executeButton.Visibility = System.Windows.Visibility.Collapsed;

            if (SelectIndex == DownloadIndex || DownloadIndex == null)
            {
                cancelButton.Content = Properties.Resources.Cancel_Button;
                cancelButton.Tag = "Cancel";
                cancelButton.IsEnabled = true;

                MainProgress_Panel.Dispatcher.Invoke(new Action(() => { MainProgress_Panel.Visibility = Visibility.Visible; }));
                DownloadWait_Text.Visibility = Visibility.Collapsed;
            }
            else
            {
                cancelButton.Content = Properties.Resources.WaitCancel_Button;
                cancelButton.Tag = "WaitCancel";
                cancelButton.IsEnabled = true;

                MainProgress_Panel.Dispatcher.Invoke(new Action(() => { MainProgress_Panel.Visibility = Visibility.Collapsed; }));
                DownloadWait_Text.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Worker that drains DownloadWaiting one item at a time. For each item it downloads
        /// through ProcessDownloadEach, resets progress, updates the buttons if that app is still
        /// selected, launches the setup on success, and only then removes the head.
        /// </summary>
        private static void ProcessDownloadThread(Object obj)
        {
            IsDowning = true;

            while (DownloadWaiting.Count != 0)
            {
                AppInfo TargetInfo = (AppInfo)DownloadWaiting[0];
                bool downloadSuccess = false;
                
                // Publishing the active item lets the UI thread's Cancel_Button_Change and
                // ProcessDownloadEach tell whether the selected app is the one downloading.
                DownloadIndex = TargetInfo.DownloadIndex;
                downloadSuccess = ProcessDownloadEach(TargetInfo);

                // After each item the progress panel is hidden and reset to 0% before the next one
                // starts.
                MainProgress_Panel.Dispatcher.Invoke(new Action(() => { MainProgress_Panel.Visibility = Visibility.Collapsed; }));
                ProgressValue(0, 100, 2);

                // Buttons are updated only if the user still has this app selected; a later
                // selection recomputes its state from disk.
                if (DownloadIndex == SelectIndex && downloadSuccess == true)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        cancelButton.Visibility = Visibility.Collapsed;
                        executeButton.Visibility = Visibility.Visible;
                        executeButton.Content = Properties.Resources.Install_Button;
                        executeButton.Tag = "Install";
                        executeButton.IsEnabled = true;

                        DownloadWait_Text.Visibility = Visibility.Collapsed;
                    }));
                }
                else if (DownloadIndex == SelectIndex && !downloadSuccess && !IsDownloadAbort)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        cancelButton.Visibility = Visibility.Collapsed;
                        executeButton.Visibility = Visibility.Visible;
                        executeButton.Content = Properties.Resources.Download_Button;
                        executeButton.Tag = "Download";
                        executeButton.IsEnabled = true;

                        DownloadWait_Text.Visibility = Visibility.Collapsed;
                    }));
                }

                // Both values are cleared per item, so an abort never carries over to the next
                // queued download.
                DownloadIndex = null;
                IsDownloadAbort = false;

                // A successful download starts its installer straight from the worker thread, with
                // no user action.
                if (downloadSuccess == true)
                {
                    if (File.Exists(Constants.AppDownloadDir + TargetInfo.Product + "_Setup.exe"))
                    {
                        Process Install = new Process();
                        ProcessStartInfo ProcessInfo = new ProcessStartInfo();
                        ProcessInfo.FileName = Constants.AppDownloadDir + TargetInfo.Product + "_Setup.exe";
                        Install.StartInfo = ProcessInfo;
                        try
                        {
                            Install.Start();
                        }
                        catch (System.ComponentModel.Win32Exception ex)
                        {
                            int errorCode = ex.NativeErrorCode;
                        }
                    }
                }

                // The head is removed only now, so while it downloads, selections still find it in
                // the queue and show Cancel.
                lock (DownloadWaiting)
                {
                    DownloadWaiting.RemoveAt(0);
                }
            }

            // IsDowning is cleared and the count re-checked under the same lock
            // Execute_Button_Click uses, so an item added after the loop's last Count check either
            // starts its own worker or is seen here.
            lock (DownloadWaiting)
            {
                IsDowning = false;
                if (DownloadWaiting.Count != 0)  // 끝나는 사이에 받기를 누른 항목은 새 스레드가 받는다
                {
                    IsDowning = true;
                    ThreadPool.QueueUserWorkItem(ProcessDownloadThread);
                }
            }
        }

        /// <summary>
        /// Returns true at once when the setup file already exists, without downloading. Otherwise
        /// it switches the selected app's UI to Cancel with progress, runs Download, forces 100% on
        /// success, and on a failure that was not an abort shows a modal error box.
        /// </summary>
        public static bool ProcessDownloadEach(AppInfo TargetInfo)
        {
            bool ret = false;

            if (File.Exists(Constants.AppDownloadDir + TargetInfo.Product + "_Setup.exe"))
            {
                ret = true;
            }
            else
            {
                if (IsDownloadAbort) { return false; }
                
                if (DownloadIndex == SelectIndex)
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        cancelButton.Content = Properties.Resources.Cancel_Button;
                        cancelButton.Tag = "Cancel";
                        cancelButton.IsEnabled = true;

                        MainProgress_Panel.Visibility = Visibility.Visible;
                    }));
                }

                ret = Download(TargetInfo);
                if (ret)
                {
                    MainProgress.Dispatcher.Invoke(new Action(() => { MainProgress.Value = 100; }));
                    MainProgress_Value.Dispatcher.Invoke(new Action(() => { MainProgress_Value.Text = "100%"; }));
                }
                else
                {
                    if (IsDownloadAbort) { return false; }
                    // Invoke blocks the worker until the user closes the failure dialog, so the
                    // next queued item waits for it.
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        Window msgbox = new HomePageMsgBox("HomepageAppDownloadFailed");
                        msgbox.ShowDialog();
                    }));
                }
            }

            return ret;
            
        }
        
        /// <summary>
        /// Downloads through AppsDownloadClient and succeeds only for a 2xx status with Complete
        /// set. For example 206/100 = 2 matches 200/100 = 2, while 404/100 = 4 fails; a null status
        /// also fails.
        /// </summary>
        public static bool Download(AppInfo TargetInfo)
        {
            if (TargetInfo == null)
            {
                return false;
            }

            if (TargetInfo.UpdateURL == null)
            {
                return false;
            }

            if (IsDownloadAbort) { return false; }

            AppsDownloadClient clt = new AppsDownloadClient(TargetInfo);
            HttpStatusCode? retCode = clt.DownloadApps();

            if (retCode == null)
            {
                return false;
            }
            else
            {
                int parseCode = (int)retCode / 100;
                return (parseCode == ((int)HttpStatusCode.OK / 100)) && clt.Complete;
            }
        }

        /// <summary>
        /// Computes value*100/total rounded to decimalplaces. The bar gets the rounded double and
        /// the label its integer cast; for example 1 of 3 with 2 places gives 33.33 on the bar and
        /// "33%". The worker calls it with (0, 100, 2) to reset.
        /// </summary>
        public static void ProgressValue(double value, double total, int decimalplaces)
        {
            int temp_value = (Int32)Math.Round((value * 100) / total, decimalplaces);

            MainProgress.Dispatcher.Invoke(new Action(() => { MainProgress.Value = Math.Round((value * 100) / total, decimalplaces); }));
            MainProgress_Value.Dispatcher.Invoke(new Action(() => { MainProgress_Value.Text = temp_value.ToString() + "%"; }));
        }
        
        /// <summary>
        /// Writes a .lnk file through the COM shell object created from the CLSID. Line breaks in
        /// the name become spaces. "Desktop" uses the object's special desktop folder; "StartMenu"
        /// uses a subfolder of the common start menu Programs folder named by ProductName, created
        /// when missing. Any other type leaves shortcutPath null.
        /// </summary>
        private void CreateShortCut(string ShortcutType, string ShortcutName, string ShortcutTarget, string ShortcutDesc)
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            string shortcutPath = null;
            if (ShortcutName.Contains(System.Environment.NewLine))
            {
                ShortcutName = ShortcutName.Replace(System.Environment.NewLine, " ");
            }
            if (ShortcutName.Contains("\n"))
            {
                ShortcutName = ShortcutName.Replace("\n", " ");
            }
            switch (ShortcutType)
            {
                case "Desktop":
                    object desktop = "Desktop";
                    shortcutPath = (string)shell.SpecialFolders.Item(ref desktop) + "\\" + ShortcutName + ".lnk";
                    break;
                case "StartMenu":
                    string startmenu_path = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu);
                    string program_path = System.IO.Path.Combine(startmenu_path, "Programs", "bribezo", ProductName);
                    if (!Directory.Exists(program_path))
                    {
                        Directory.CreateDirectory(program_path);
                    }
                    shortcutPath = program_path + "\\" + ShortcutName + ".lnk";
                    break;
            }
            dynamic shortcut = shell.CreateShortcut(shortcutPath);
            shortcut.Description = ShortcutDesc;
            shortcut.TargetPath = ShortcutTarget;
            // The Netffice24 shortcut also gets the URL argument and an icon written from
            // resources into the download folder, which is created when missing.
            if (ShortCutName == Properties.Resources.HomePage_Netffice24Title)
            {
                shortcut.Arguments = Constants.Netffice24Url;
                if (!Directory.Exists(Constants.AppDownloadDir))
                {
                    Directory.CreateDirectory(Constants.AppDownloadDir);
                }
                string IconPath = System.IO.Path.Combine(Constants.AppDownloadDir, Properties.Resources.HomePage_Netffice24Title + ".ico");
                using (FileStream NetfficeIcon = new FileStream(IconPath, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    Properties.Resources.Netffice24.Save(NetfficeIcon);
                }
                shortcut.IconLocation = IconPath;
            }
            shortcut.Save();
        }

        /// <summary>
        /// Creates a desktop shortcut for the selected app, targeting ExecutePath with its tooltip
        /// as description. It returns early before any selection, and an existing shortcut of the
        /// same name triggers a non-modal message instead.
        /// </summary>
        private void Desktop_ShortCut_Click(object sender, RoutedEventArgs e)
        {
            if (ShortCutName == null)
            {
                return;
            }
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            string shortcutPath = null;
            object desktop = "Desktop";
            // The field itself is normalized, so later shortcut calls also see spaces instead of
            // line breaks.
            if (ShortCutName.Contains(System.Environment.NewLine))
            {
                ShortCutName = ShortCutName.Replace(System.Environment.NewLine, " ");
            }
            if (ShortCutName.Contains("\n"))
            {
                ShortCutName = ShortCutName.Replace("\n", " ");
            }
            shortcutPath = (string)shell.SpecialFolders.Item(ref desktop) + "\\" + ShortCutName + ".lnk";
            if (File.Exists(shortcutPath))
            {
                Window msgbox = new HomePageMsgBox("DesktopShortCutAlreadyExists");
                msgbox.Show();
                return;
            }
            CreateShortCut("Desktop", ShortCutName, ExecutePath, ToolTips);
        }

        /// <summary>
        /// Creates the start menu shortcut. It first sets the static ProductName used by
        /// CreateShortCut, then refuses if a shortcut of that name already exists.
        /// </summary>
        private void StartMenu_ShortCut_Click(object sender, RoutedEventArgs e)
        {
            if (ShortCutName == null)
            {
                return;
            }

            if (ShortCutName.Contains(System.Environment.NewLine))
            {
                ShortCutName = ShortCutName.Replace(System.Environment.NewLine, " ");
            }
            if (ShortCutName.Contains("\n"))
            {
                ShortCutName = ShortCutName.Replace("\n", " ");
            }

            string CommonStartMenuPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonStartMenu);
            string TargetPath = System.IO.Path.Combine(CommonStartMenuPath, "Programs", "bribezo");
            string[] subDirNames = null;
            string office2018_ProductName = null;
            // Matches subfolders against the fixed product-name pattern, and the last one returned
            // wins. GetDirectories returns full paths, so a match makes ProductName rooted and
            // Path.Combine then discards the earlier parts, still pointing into the matched
            // folder.
            subDirNames = Directory.Exists(TargetPath) ? Directory.GetDirectories(TargetPath, "한컴오피스 2018*") : new string[0];

            foreach (string dirname in subDirNames)
            {
                office2018_ProductName = dirname;
            }
        
            // With no match the fixed product name is used, and CreateShortCut creates that
            // folder.
            if (office2018_ProductName == null)
            {
                ProductName = "한컴오피스 2018";
            }
            else
            {
                ProductName = office2018_ProductName;
            }

            TargetPath = System.IO.Path.Combine(CommonStartMenuPath, "Programs", "bribezo", ProductName);
            string shortcutPath = null;
            shortcutPath = TargetPath + "\\" + ShortCutName + ".lnk";
            if (File.Exists(shortcutPath))
            {
                Window msgbox = new HomePageMsgBox("StartMenuShortCutAlreadyExists");
                msgbox.Show();
                return;
            }
            CreateShortCut("StartMenu", ShortCutName, ExecutePath, ToolTips);
        }

        /// <summary>
        /// Adds one jump task for an app found under InstallPath, using the executable as both
        /// target and icon. Only Environment.NewLine is replaced in the title here, not a bare
        /// "\n".
        /// </summary>
        private void CreateJumpList(String Category, string Title, string Description, string Path)
        {
            string ExePath = InstallPath + Path;
            if (System.IO.File.Exists(ExePath))
            {
                if (Title.Contains(System.Environment.NewLine))
                {
                    Title = Title.Replace(System.Environment.NewLine, " ");
                }
                JumpTask DramezaStduio_Task = new JumpTask()
                    {
                        Title = Title,
                        Description = Description,
                        CustomCategory = Category,
                        ApplicationPath = ExePath,
                        IconResourcePath = ExePath,
                    };
                SolneNo_JumpList.JumpItems.Add(DramezaStduio_Task);
            }
        }

        /// <summary>
        /// Enables every item of the tile's context menu only when the current ExecutePath exists.
        /// ExecutePath belongs to the selected app, not necessarily the right-clicked tile, and a
        /// null path leaves all items disabled.
        /// </summary>
        private void Apps_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            Canvas panel = (Canvas)sender;
            ContextMenu cm = panel.ContextMenu;
            ItemCollection ic = cm.Items;
            bool isExist = false;

            if (ExecutePath != null && File.Exists(ExecutePath) == false)
            {
                isExist = false;
            }
            else if(ExecutePath != null && File.Exists(ExecutePath) == true)
            {
                isExist = true;
            }
            
            foreach (MenuItem m in ic)
            {
                if (m != null)
                {
                    m.IsEnabled = isExist;
                }
            }
        }
    }
}
