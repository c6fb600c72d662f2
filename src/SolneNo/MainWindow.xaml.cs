using System.Windows;

namespace SolneNo
{
    public partial class MainWindow : Window
    {
        public static Window TempWindow;

        public MainWindow()
        {
            InitializeComponent();
            TempWindow = this;
        }

        public static void IsUpdateLatest(bool latest)
        {
        }
    }
}
