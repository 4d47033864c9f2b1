using System.Windows;

namespace L2_Generador
{
    public partial class App : Application
    {
    }
}
