// Stands in for the maker's app installers (<App>_Setup.exe) that the home page downloads and starts.
// The update-server stand-in serves this one program under every apps/<App>_Setup.exe name; it installs nothing:
// it says which app it was downloaded as, and ends.
using System.IO;
using System.Windows.Forms;

namespace AppSetup
{
    static class Program
    {
        static void Main()
        {
            string app = Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            if (app.EndsWith("_Setup"))
            {
                app = app.Remove(app.Length - "_Setup".Length);
            }
            MessageBox.Show("제조사의 " + app + " 설치 프로그램을 대신하는 대역입니다 (stubs/AppSetup). 아무것도 설치하지 않고 끝냅니다.", app + "_Setup");
        }
    }
}
