using System.Windows;

namespace LorviTix;

public partial class App : Application
{
}
