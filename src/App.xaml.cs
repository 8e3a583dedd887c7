using System.Windows;

namespace Example04_TileMode
{
    public partial class App : Application
    {
    }
}
