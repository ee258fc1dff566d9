// Stand-in for Amouzesh, the education program that the updater updates: one window whose
// title holds its own file version (1.0.0.0, or another with dotnet build -p:FileVersion=...).
using System.Diagnostics;
using System.Windows.Forms;

namespace Amouzesh
{
    static class Program
    {
        static void Main()
        {
            Application.Run(new Form { Text = "Amouzesh " + FileVersionInfo.GetVersionInfo(typeof(Program).Assembly.Location).FileVersion });
        }
    }
}
