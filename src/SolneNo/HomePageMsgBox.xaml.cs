/*
 * Shows a dialog message picked from a result key and records which button the user chose. The
 * constructor builds the UI, registers Alt+R, Alt+S and Alt+C shortcuts that call the same
 * handlers as the Retry, Agree and Cancel buttons, then fills in the text. On load the dialog
 * centres itself over MainWindow.TempWindow. Each button handler stores a ButtonType and closes
 * the window, and the caller reads that choice through GetUserSelected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SolneNo
{
    /// <summary>
    /// HomePageMsgBox.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class HomePageMsgBox : Window
    {
        /// <summary>
        /// Of these values, the handlers below assign only OK, Cancel and Retry.
        /// </summary>
        public enum ButtonType  
        {
            OK = 0,
            Cancel = 1,
            OKCancel = 2,
            Retry = 3,
            RetryCancel = 4,
            None =  5
        }

        ButtonType Type;
        /// <summary>
        /// Starts as OK (value 0) until a button handler assigns it, so a dialog dismissed any
        /// other way reports OK.
        /// </summary>
        ButtonType UserSelected;

        /// <summary>
        /// Binds each shortcut to a handler with null arguments, which is harmless because the
        /// handlers never read them; any failure is shown in a message box.
        /// </summary>
        private void AddHotKey()
        {
            try
            {
                var retry_Button = new RoutedCommand();
                retry_Button.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Alt));
                CommandBindings.Add(new CommandBinding(retry_Button, (s, e) => { Retry_Button_Click(null, null); }));

                var agree_Button = new RoutedCommand();
                agree_Button.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Alt));
                CommandBindings.Add(new CommandBinding(agree_Button, (s, e) => { Agree_Button_Click(null, null); }));


                var cancel_Button = new RoutedCommand();
                cancel_Button.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Alt));
                CommandBindings.Add(new CommandBinding(cancel_Button, (s, e) => { Cancel_Button_Click(null, null); }));
            }
            catch (Exception b)
            {
                System.Windows.MessageBox.Show(b.ToString(), "HotKeyTest", MessageBoxButton.OK);
            }
        }

        public HomePageMsgBox(string result)
        {
            InitializeComponent();
            AddHotKey();

            // Must come after InitializeComponent, because it writes to the Text and Agree_Button
            // elements that it creates.
            MessageInit(result);
        }

        private void MessageInit(string result)
        {
            // Known keys map to resource strings, and any other value is shown verbatim; every
            // branch makes Agree_Button visible.
            switch (result)
            {
                case "DesktopShortCutAlreadyExists":
                    Text.Text = SolneNo.Properties.Resources.HomePage_DesktopShortCutAlreadyExists;
                    Agree_Button.Visibility = Visibility.Visible;
                    break;

                case "StartMenuShortCutAlreadyExists":
                    Text.Text = SolneNo.Properties.Resources.HomePage_StartMenuShortCutAlreadyExists;
                    Agree_Button.Visibility = Visibility.Visible;
                    break;

                case "HomepageAppDownloadFailed":
                    Text.Text = SolneNo.Properties.Resources.HomePage_ResStr_Error_UnknownDownloadServer;
                    Agree_Button.Visibility = Visibility.Visible;
                    break;

                default:
                    Text.Text = result;
                    Agree_Button.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Top_Title.Text = "샘플스튜디오";

            // Centres on the main window, e.g. Left 100, width 800 and a dialog width of 400 give
            // 100 + 400 - 200 = 300.
            this.Left = MainWindow.TempWindow.Left + (MainWindow.TempWindow.ActualWidth / 2.0) - (this.ActualWidth / 2.0);
            this.Top = MainWindow.TempWindow.Top + (MainWindow.TempWindow.ActualHeight / 2.0) - (this.ActualHeight / 2.0);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Dragging anywhere in the window moves it.
            this.DragMove();
        }

        private void Close_Button_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // Hides the window without closing it or setting UserSelected.
            this.Hide();
        }

        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            UserSelected = ButtonType.Cancel;
            this.Close();
        }

        private void Agree_Button_Click(object sender, RoutedEventArgs e)
        {
            UserSelected = ButtonType.OK;
            this.Close();
        }

        private void Retry_Button_Click(object sender, RoutedEventArgs e)
        {
            UserSelected = ButtonType.Retry;
            this.Close();
        }

        /// <summary>
        /// Meaningful once a button or shortcut has closed the dialog.
        /// </summary>
        public ButtonType GetUserSelected()
        {
            return UserSelected;
        }
    }
}
