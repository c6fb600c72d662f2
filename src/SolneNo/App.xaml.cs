using System.Windows;

namespace SolneNo
{
    public partial class App : Application
    {
    }
}
