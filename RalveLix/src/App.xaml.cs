using System.Windows;

namespace RalveLix
{
    public partial class App : Application
    {

    }
}
