using System.Windows;

namespace HikariDenwaPhone;

public partial class App : Application
{
}
