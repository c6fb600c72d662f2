/*
 * Shows a month as a 6-by-7 grid of bordered day cells that are built once, then relabels and
 * recolors them whenever the shown month changes. DrawMonth stores the Sunday on or before the 1st
 * in DisplayDateStart. Each cell's date is that start plus the cell's index in dayButtons, so the
 * list order must match the grid order. UpdateColor styles a cell from DisplayDate, SelectedDate
 * and HighlightDates. Navigating months and clicking a day invoke the optional DisplayDateChanged
 * and SelectedDateChanged callbacks. EmptyItemTemplate is a DocItemTemplate whose properties
 * return fixed values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Markup;

namespace SolneNo
{
    public class EmptyItemTemplate : DocItemTemplate
    {
        public EmptyItemTemplate(DocItem dummy) : base(dummy) { }
        public override string Name { get { return "no file"; } }
        public override string Desc { get { return "asdf"; } }
        public override System.Windows.Media.ImageSource Icon { get { return null; } }
        public override string Align { get { return "Center"; } }

    }

    /// <summary>
    /// ActivityCalendar.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ActivityCalendar : UserControl
    {
        /// <summary>
        /// The callbacks are plain delegate fields, so assigning one replaces any earlier handler,
        /// and null means nobody is notified.
        /// </summary>
        public delegate void ACEvent(Object arg);
        private DateTime DisplayDateStart;
        private DateTime DisplayDateEnd;
        public DateTime ActivityDateStart;
        public DateTime ActivityDateEnd;
        public DateTime DisplayDate;
        public DateTime SelectedDate;
        public ACEvent DisplayDateChanged;
        public ACEvent SelectedDateChanged;
        /// <summary>
        /// Entries match by calendar day only, through DateEquals. Nothing repaints when this list
        /// changes, so call UpdateColors afterwards.
        /// </summary>
        public List<DateTime> HighlightDates = new List<DateTime>();
        /// <summary>
        /// Index i holds the cell for DisplayDateStart plus i days.
        /// </summary>
        private List<Border> dayButtons = new List<Border>();
        public ActivityCalendar()
        {
            InitializeComponent();

            // 42 cells give six full weeks, enough for any month: a 31-day month starting on
            // Saturday touches six weeks. The column is the weekday with Sunday first, and rows
            // start at 3.
            for (int i = 0; i < 42; i++)
            {
                Border b = new Border();
                TextBlock t = new TextBlock();
                t.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                t.TextAlignment = System.Windows.TextAlignment.Center;
                t.FontFamily = new FontFamily("Drameza Gothic");
                t.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 51, 51, 51));
                // This text is replaced by DrawMonth at the end of the constructor.
                t.Text = (i % 7) + "," + (i / 7 + 2);
                b.Child = t;
                b.BorderBrush = null;
                b.BorderThickness = new Thickness(1);
                b.Margin = new Thickness(0, 1, 3, 0);
                b.Background = null;
                b.SnapsToDevicePixels = true;
                b.MouseEnter += new MouseEventHandler(day_MouseEnter);
                b.MouseLeave += new MouseEventHandler(day_MouseLeave);
                b.MouseDown += new MouseButtonEventHandler(day_MouseClick);
                Grid.SetColumn(b, i % 7);
                Grid.SetRow(b, 1 + i / 7 + 2);
                grid.Children.Add(b);
                dayButtons.Add(b);
            }
            // DisplayDate must be set before DrawMonth reads it. SelectedDate keeps its default,
            // which matches no displayed cell.
            this.DisplayDate = DateTime.Now;
            this.DrawMonth();
        }

        public void PrevClick(object sender, RoutedEventArgs e)
        {
            // AddMonths clamps the day, so March 31 becomes the end of February. DrawMonth only
            // uses the year and month.
            this.DisplayDate = DisplayDate.AddMonths(-1);
            this.DrawMonth();
            // The callback runs after the redraw, so a listener sees the new grid. It always
            // receives null.
            if (DisplayDateChanged != null) DisplayDateChanged(null);

        }

        public void NextClick(object sender, RoutedEventArgs e)
        {
            this.DisplayDate = DisplayDate.AddMonths(1);
            this.DrawMonth();
            if (DisplayDateChanged != null) DisplayDateChanged(null);
        }

        /// <summary>
        /// Example: with DisplayDateStart on Sunday the 28th of the previous month, index 4 maps to
        /// the 1st.
        /// </summary>
        internal DateTime BorderToDate(Border border)
        {
            int idx = dayButtons.IndexOf(border);
            return DisplayDateStart.AddDays(idx);
        }

        internal bool DateEquals(DateTime x, DateTime y)
        {
            // Comparing formatted dates gives equality by day, ignoring time of day.
            return x.ToString("yyyy-MM-dd").Equals(y.ToString("yyyy-MM-dd"));
        }

        public void day_MouseEnter(object sender, RoutedEventArgs e)
        {
            Border border = (Border)sender;
            DateTime date = BorderToDate(border);
            // Cells outside the displayed month get no hover effect.
            if (date.Month != DisplayDate.Month) return;

            border.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 245, 245, 245));
            border.BorderThickness = new Thickness(0);

        }

        public void day_MouseLeave(object sender, RoutedEventArgs e)
        {
            Border border = (Border)sender;
            UpdateColor(border);
        }

        public void day_MouseClick(object sender, RoutedEventArgs e)
        {
            Border border = (Border)sender;
            DateTime date = BorderToDate(border);
            // Clicks on leading or trailing cells from adjacent months are ignored.
            if (date.Month != DisplayDate.Month) return;
            // The old selection is kept so it can be passed to the callback.
            DateTime prev = SelectedDate;
            SelectedDate = date;
            // Every cell is repainted so the previously selected cell loses its fill.
            UpdateColors();
            if (SelectedDateChanged != null) SelectedDateChanged(prev);
        }

        public void UpdateColors()
        {
            foreach (Border border in dayButtons)
            {
                UpdateColor(border);
            }
        }

        private void UpdateColor(Border border)
        {
            DateTime date = BorderToDate(border);
            TextBlock t = (TextBlock)border.Child;

            // Cells of the displayed month get the normal text color, or red for Sundays.
            // Adjacent-month cells are dimmed.
            if (date.Month == DisplayDate.Month)
            {
                if (date.DayOfWeek == DayOfWeek.Sunday)
                    t.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 180, 70, 55));
                else
                    t.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 51, 51, 51));
            }
            else
            {
                if (date.DayOfWeek == DayOfWeek.Sunday)
                    t.Foreground = Brushes.LightPink;
                else
                    t.Foreground = Brushes.LightGray;
            }
            // The tooltip is cleared first so that only the highlighted branch sets one.
            border.ToolTip = null;
            // Selection wins over highlighting and has no month check. A selection kept across
            // navigation can therefore show in a leading or trailing cell.
            if (DateEquals(SelectedDate, date))
            {
                border.Background = Brushes.LightSalmon;
                t.FontWeight = System.Windows.FontWeights.Bold;
            }
            else if (date.Month == DisplayDate.Month && HighlightDates.Where(x => DateEquals(x, date)).Count() > 0)
            {
                border.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 144, 165, 220));
                border.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 217, 226, 246));
                border.BorderThickness = new Thickness(1);
                border.ToolTip = Properties.Resources.ActivityPage_DayHasFile;
                t.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 51, 80, 149));
                t.FontWeight = System.Windows.FontWeights.Bold;
            }
            else
            {
                border.Background = Brushes.Transparent;
                border.BorderBrush = Brushes.Transparent;
                t.FontWeight = System.Windows.FontWeights.Normal;
            }
        }

        /// <summary>
        /// Hovering the previous-month control uses the same fill and text colors as a highlighted
        /// day. Leaving restores the plain look.
        /// </summary>
        public void prev_MouseEnter(object sender, RoutedEventArgs e)
        {
            prevBorder.BorderThickness = new Thickness(1);
            prevBorder.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 217, 226, 246));
            prevButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 51, 80, 149));
        }

        public void prev_MouseLeave(object sender, RoutedEventArgs e)
        {
            prevBorder.BorderThickness = new Thickness(0);
            prevBorder.Background = Brushes.Transparent;
            prevButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 51, 51, 51));
        }

        /// <summary>
        /// Same hover styling as the previous-month control, applied to the next-month control.
        /// </summary>
        public void next_MouseEnter(object sender, RoutedEventArgs e)
        {
            nextBorder.BorderThickness = new Thickness(1);
            nextBorder.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 217, 226, 246));
            nextButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 51, 80, 149));
        }

        public void next_MouseLeave(object sender, RoutedEventArgs e)
        {
            nextBorder.BorderThickness = new Thickness(0);
            nextBorder.Background = Brushes.Transparent;
            nextButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 51, 51, 51));
        }


        /// <summary>
        /// Recomputes the grid start and relabels all 42 cells. Call it after any change to
        /// DisplayDate.
        /// </summary>
        public void DrawMonth()
        {
            DateTime d = DisplayDate;
            DateTime thisMonthStart = new DateTime(d.Year, d.Month, 1);
            // Adding one month and subtracting one day gives the last day, e.g. February 2024
            // gives the 29th.
            DateTime thisMonthEnd = thisMonthStart.AddMonths(1).AddDays(-1);
            // DayOfWeek counts from Sunday as 0. Example: if the 1st is a Wednesday (3), the grid
            // starts three days earlier, on a Sunday.
            DisplayDateStart = thisMonthStart.AddDays((-1) * (int)thisMonthStart.DayOfWeek);
            DisplayDateEnd = thisMonthEnd.AddDays(7 - (int)thisMonthEnd.DayOfWeek);

            this.monthLabel.Text = d.ToString("yyyy. MM");

            for (int i = 0; i < 42; i++)
            {
                Border border = dayButtons[i];
                TextBlock t = (TextBlock)border.Child;
                DateTime date = DisplayDateStart.AddDays(i);
                // Only the day number is shown. Which month a cell belongs to is told apart by the
                // colors that UpdateColor sets.
                t.Text = date.Day.ToString();
                UpdateColor(border);
            }
        }
    }
}
