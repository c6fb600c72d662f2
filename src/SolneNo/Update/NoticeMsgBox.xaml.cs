/*
 * Turns an UpdateServerResult into a small notice window with a title, message text and a set of
 * visible buttons, then records which button the user pressed. The constructor builds the
 * controls, registers Alt-key shortcuts and fills the content from the result, in that order. The
 * Loaded handler centres the window over MainWindow.TempWindow. Each button handler stores its
 * choice in UserSelected and closes the window, and the caller reads that choice afterwards
 * through GetUserSelected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolneNo.Update.UpdateControl;
using SolneNo.Update;
using System.Windows.Threading;

namespace SolneNo.Update
{
    /// <summary>
    /// NoticeMsgBox.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class NoticeMsgBox : Window
    {
        /// <summary>
        /// Button layouts a result can map to; OK, Cancel and Retry also serve as the recorded user
        /// choice, and None means no button was pressed.
        /// </summary>
        public enum ButtonType
        {
            //MessageBoxButton과 동일, 버튼 번호 다름
            OK, //OK(확인)
            Cancel, //Cancel(취소)
            OKCancel, // OKCancel(확인, 취소)
            Retry,  // Retry(재시도)
            RetryCancel, //  RetryCancel(재시도, 취소)
            None
        };

        //입력인자
        private ButtonType Type;
        //출력인자 (버튼을 누르지 않고 닫으면 None)
        private ButtonType UserSelected = ButtonType.None;


        /// <summary>
        /// 핫키(Alt+별칭) 설정
        /// </summary>
        private void AddHotKey()
        {
            try
            {
                RoutedCommand retryCommand = new RoutedCommand();
                retryCommand.InputGestures.Add(new KeyGesture(Key.R, ModifierKeys.Alt));
                // CanExecute follows the button's visibility, so Alt+R does nothing while the
                // Retry button is not shown; Alt+S and Alt+C below follow the same rule for their
                // buttons.
                CommandBindings.Add(new CommandBinding(retryCommand, Retry_Button_Click, (s, e) => e.CanExecute = Retry_Button.Visibility == Visibility.Visible));

                RoutedCommand agreeCommand = new RoutedCommand();
                agreeCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Alt));
                CommandBindings.Add(new CommandBinding(agreeCommand, Agree_Button_Click, (s, e) => e.CanExecute = Agree_Button.Visibility == Visibility.Visible));

                RoutedCommand cancelCommand = new RoutedCommand();
                cancelCommand.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Alt));
                CommandBindings.Add(new CommandBinding(cancelCommand, Cancel_Button_Click, (s, e) => e.CanExecute = Cancel_Button.Visibility == Visibility.Visible));
            }
            catch (Exception err)
            {
                // A failure while registering the shortcuts is shown in a message box and does not
                // stop construction.
                MessageBox.Show(err.ToString(), "HotKeyTest", MessageBoxButton.OK);
            }
        }

        public NoticeMsgBox(UpdateServerResult result)
        {
            // InitializeComponent must run first because AddHotKey and MessageInit use the named
            // controls it creates.
            InitializeComponent();
            AddHotKey();
            MessageInit(result);
        }

        private void MessageInit(UpdateServerResult result)
        {
            this.Title = PageUtil.ErrorCodeToMessage(result);
            Text.Text = PageUtil.ErrorCodeToMessage(result);
            Type = PageUtil.ErrorCodeToButtonType(result);
            // This switch only turns visibility on; Cancel and None make no button visible here,
            // so any button shown in those cases comes from the XAML.
            switch (Type)
            {
                case ButtonType.OK:
                    Agree_Button.Visibility = Visibility.Visible;
                    break;
                case ButtonType.OKCancel:
                    Agree_Button.Visibility = Visibility.Visible;
                    Cancel_Button.Visibility = Visibility.Visible;
                    break;
                case ButtonType.Retry:
                    Retry_Button.Visibility = Visibility.Visible;
                    break;
                case ButtonType.RetryCancel:
                    Retry_Button.Visibility = Visibility.Visible;
                    Cancel_Button.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Top_Title.Text = Properties.Resources.UpdatePage_AppTitle;

            //부모 윈도우의 중앙에 위치
            this.Left = MainWindow.TempWindow.Left + MainWindow.TempWindow.ActualWidth / 2 - (this.ActualWidth / 2);
            // ActualWidth and ActualHeight are only known after layout, which is why centring
            // happens in Loaded. For example, a parent at Left 100 that is 800 wide, with a
            // 300-wide dialog, gives Left = 100 + 400 - 150 = 350; Top uses the same formula with
            // heights.
            this.Top = MainWindow.TempWindow.Top + MainWindow.TempWindow.ActualHeight / 2 - (this.ActualHeight / 2);
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {

        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void Close_Button_MouseLeftButtonDown(object sender, RoutedEventArgs e)
        {
            // Hides the window without setting UserSelected, so the recorded choice stays None.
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
        /// Returns None when the window closed without any of the three buttons being pressed.
        /// </summary>
        public ButtonType GetUserSelected()
        {
            return UserSelected;
        }


    }
}
