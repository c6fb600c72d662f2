/*
 * Shows the details of one DocItemTemplate: icon, name, type, size and date. UpdateInfo must be
 * called after DocItem is set; it reads the Icon property, which also resizes the icon for preset
 * or shell images. It fills the type, size and date lines only when the file exists, and otherwise
 * shows an error line instead. Clicking the icon opens the file with the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolneNo {
    /// <summary>
    /// DocInfoPanel.xaml의 상호 작용 논리
    /// </summary>
    public partial class DocInfoPanel : UserControl {
        public DocItemTemplate DocItem;

        private String[] ext_hwp = { "hwp", "hwpx", "hwt" };
        private String[] ext_show = { "show", "ppt", "pptx" };
        private String[] ext_cell = { "cell", "xls", "xlsx" };
        private String[] ext_word = { "doc", "docx", "hwdt" };
        Dictionary<String, BitmapImage> iconPreset = new Dictionary<string, BitmapImage>();

        public DocInfoPanel() {
            InitializeComponent();

            LoadStrings();
        }

        /// <summary>
        /// DocItem must be set before this call, because Icon and the Path check dereference it
        /// without a null test.
        /// </summary>
        public void UpdateInfo() {
            icon.Source = Icon;
            nameText.Text = NameDesc;

            if(System.IO.File.Exists(DocItem.Path)) {
                typeText.Text = TypeDesc;
                sizeText.Text = SizeDesc;
                dateText.Text = DateDesc;
                // The error line is both emptied and set to zero height, so it takes no space
                // while the file exists.
                errorText.Text = "";
                errorText.Height = 0;
            }
            else {
                errorText.Height = 60;
                errorText.Text = Properties.Resources.ActivityPage_FileNotExist_Panel;
                typeText.Text = "";
                sizeText.Text = "";
                dateText.Text = "";
            }

        }

        void LoadStrings() {
            iconOverlay.Text = Properties.Resources.DocInfoPanel_IconOverlayText;
        }

        /// <summary>
        /// Preset images are drawn at 80x96, and shell icons at 107x140 shifted up 3 pixels. The
        /// overlay margin is the same in both cases.
        /// </summary>
        private void SetIconPresetMode(bool value) {
            if(value) {
                icon.Width = 80;
                icon.Height = 96;
                icon.Margin = new Thickness(1, 0, 0, 0);
                iconOverlay.Margin = new Thickness(0, 76, 0, 0);
            }
            else {
                icon.Width = 107;
                icon.Height = 140;
                icon.Margin = new Thickness(0, -3, 0, 0);
                iconOverlay.Margin = new Thickness(0, 76, 0, 0);
            }
        }

        /// <summary>
        /// This getter has a side effect: it switches the icon layout to match the image source. It
        /// tries a preset image for the path first and falls back to the shell's large icon.
        /// </summary>
        public ImageSource Icon {
            get {
                var presetSource = IconUtil.GetPresetIcon(DocItem.Path);
                if(presetSource != null) {
                    SetIconPresetMode(true);
                    return presetSource;
                }
                else {
                    SetIconPresetMode(false);
                    return IconUtil.GetShellLargeIcon(DocItem.Path);
                }
            }
        }

        public String TypeDesc {
            get { return "• " + Properties.Resources.DocInfoPanel_Type + ": " + DocItem.ExtDesc; }
        }

        public String NameDesc {
            get { return DocItem.Name; }
        }

        public String SizeDesc {
            get { return "• " + Properties.Resources.DocInfoPanel_Size + ": " + DocItem.Size; }
        }

        public String DateDesc {
            get { return "• " + Properties.Resources.DocInfoPanel_Date + ": " + DocItem.DateTime; }
        }

        public void icon_MouseEnter(object sender, MouseEventArgs e) {
            // Hovering darkens the overlay to alpha 0xCC (about 80 percent black) from its resting
            // 0x99 (about 60 percent).
            iconOverlay.Background = new SolidColorBrush(Color.FromArgb(0xCC, 0x00, 0x00, 0x00));
        }

        public void icon_MouseLeave(object sender, MouseEventArgs e) {
            iconOverlay.Background = new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00));
        }

        /// <summary>
        /// Opens the file with the shell when it exists. If it is missing, the message uses the
        /// item's Name rather than its full Path.
        /// </summary>
        public void icon_Click(object sender, MouseButtonEventArgs e) {
            if(DocItem != null && File.Exists(DocItem.Path)) {
                try {
                    Process.Start(DocItem.Path);
                }
                catch(Exception ex) {
                    MessageBox.Show(ex.Message, Properties.Resources.MainWindow_Title);
                }
            }
            else if(DocItem != null) {
                new HomePageMsgBox(Properties.Resources.ActivityPage_FileNotExist.Replace("%s", DocItem.Name)).Show();
            }
        }
    }
}
