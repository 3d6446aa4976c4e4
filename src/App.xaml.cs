using System.Windows;

namespace RalteBex.UI;

public partial class App : Application
{
}
