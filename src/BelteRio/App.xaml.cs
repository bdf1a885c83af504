using System.Windows;

namespace BelteRio
{
    public partial class App : Application
    {
        
    }
}
