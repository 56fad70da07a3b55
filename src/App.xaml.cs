using System.Windows;

namespace Talvovio;

public partial class App : Application
{
}
