/*
 * Displays one row of the activity list in one of three forms: a 64-pixel document row with icon,
 * title and description, a 26-pixel date header, or a spacer whose height equals ScrollOver. Each
 * public property stores its value in a backing field and then calls an Update method, which
 * recomputes the row's height, the visibility of its borders or its background. Header is fixed by
 * the constructor that was used, and the fold, relevance and background logic all branch on it.
 * MouseHit is set by the mouse handlers and read by the list view to find the row under the
 * pointer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolneNo {
    /// <summary>
    /// ActivityListItem.xaml의 상호 작용 논리
    /// </summary>
    public partial class ActivityListItem : UserControl {
        /// <summary>
        /// For header rows this is the date text on display; the list view also sets it on document
        /// rows so that folding can match each document to its date header.
        /// </summary>
        public string HeaderText;
        public DocItemTemplate DocItem;
        /// <summary>
        /// True only for rows built by the string constructor; this decides between the 26 and 64
        /// pixel heights and whether folding hides the row or only swaps the fold sign.
        /// </summary>
        public bool Header;
        /// <summary>
        /// Set and cleared by the mouse enter and leave handlers; the list view reads it to find
        /// the clicked or double-clicked row.
        /// </summary>
        public bool MouseHit;

        private bool _relevant = true;
        private bool _selected;
        private bool _folded;
        private bool _first;
        private bool _last;
        /// <summary>
        /// Spacer height; it is above zero only on the filler row that ScrollIntoDate adds.
        /// </summary>
        private double _scrollover;

        /// <summary>
        /// Setting false collapses the row to zero height, and setting true restores 26 or 64 by
        /// Header. Folded is not consulted, so setting true shows a folded document row again.
        /// </summary>
        public bool Relevant {
            get {
                return _relevant;
            }
            set {
                _relevant = value;
                UpdateRelevant();
            }
        }

        public bool Selected {
            get {
                return _selected;
            }
            set {
                _selected = value;
                UpdateBackground();
            }
        }
        public bool Folded {
            get {
                return _folded;
            }
            set {
                _folded = value;
                UpdateFold();
            }
        }
        public double ScrollOver {
            get {
                return _scrollover;
            }
            set {
                _scrollover = value;
                UpdateScrollOver();
            }
        }

        /// <summary>
        /// The topmost header draws no top line, so the list does not start with a divider; later
        /// headers draw a 1-pixel top line that separates them from the group above.
        /// </summary>
        public bool FirstHeader {
            get {
                return _first;
            }
            set {
                _first = value;
                if(value)
                    Bd_Header.BorderThickness = new Thickness(0, 0, 0, 0);
                else
                    Bd_Header.BorderThickness = new Thickness(0, 1, 0, 0);

            }
        }
        /// <summary>
        /// Marks the last document of a date group, which draws a 1-pixel bottom line before the
        /// next header.
        /// </summary>
        public bool LastItem {
            get {
                return _last;
            }
            set {
                _last = value;
                if(value)
                    Bd.BorderThickness = new Thickness(0, 0, 0, 1);
                else
                    Bd.BorderThickness = new Thickness(0, 0, 0, 0);

            }
        }

        public ActivityListItem(DocItemTemplate content) {
            DocItem = content;
            InitializeComponent();
            // Header is still false at this point, so this sets the document height of 64.
            Relevant = true;
            Icon.Source = DocItem.Icon;
            Title.Text = DocItem.Name;
            Desc.Text = DocItem.Desc;
        }

        public ActivityListItem(string headerText) {
            HeaderText = headerText;
            Header = true;
            InitializeComponent();
            Height = 26f;
            header.Text = HeaderText;
            // The document border is hidden and the header border is shown, so only the date text
            // and fold signs appear in the 26-pixel row.
            Bd.Visibility = Visibility.Hidden;
            Bd_Header.Visibility = Visibility.Visible;
        }

        private void UpdateScrollOver() {
            // Both normal borders are hidden, so only the spacer paints. For example, 246 gives a
            // visible 246-pixel row, and 0 gives a hidden row of zero height.
            Bd.Visibility = Visibility.Hidden;
            Bd_Header.Visibility = Visibility.Hidden;
            if(_scrollover > 0) {
                Bd_ScrollOver.Visibility = Visibility.Visible;
            }
            else {
                Bd_ScrollOver.Visibility = Visibility.Hidden;
            }
            Height = _scrollover;
            Bd_ScrollOver.Height = _scrollover;
        }

        private void UpdateRelevant() {
            if(_relevant) {
                if(Header)
                    Height = 26f;
                else
                    Height = 64f;
            }
            else {
                Height = 0f;
            }
        }

        /// <summary>
        /// A header keeps its height and only swaps the fold and unfold signs, while a document row
        /// collapses to 0 or returns to 64.
        /// </summary>
        private void UpdateFold() {
            if(_folded) {
                if(Header) {
                    Sign_fold.Visibility = Visibility.Visible;
                    Sign_unfold.Visibility = Visibility.Hidden;
                }
                else {
                    Height = 0;
                }
            }
            else {
                if(Header) {
                    Sign_fold.Visibility = Visibility.Hidden;
                    Sign_unfold.Visibility = Visibility.Visible;
                }
                else {
                    Height = 64;
                }
            }
        }

        private void UpdateBackground() {
            // Selection takes priority over hover. The selected branch repaints only the document
            // background and leaves the header colours and the hover line as the previous state
            // left them.
            if(_selected) {
                Bd.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#EBEBEB");
            }
            else if(MouseHit) {
                Bd.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#F5F5F5");
                Bd_Header.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#EBEBEB");
                Bd_Header_Bottom_Hover.BorderThickness = new Thickness(0, 0, 0, 1);
            }
            else {
                Bd.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFFFFF");
                Bd_Header.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#F5F5F5");
                Bd_Header_Bottom_Hover.BorderThickness = new Thickness(0, 0, 0, 0);
            }
        }

        public void OnMouseEnter(object sender, EventArgs e) {
            MouseHit = true;
            UpdateBackground();
        }

        public void OnMouseLeave(object sender, EventArgs e) {
            MouseHit = false;
            UpdateBackground();
        }
    }
}
