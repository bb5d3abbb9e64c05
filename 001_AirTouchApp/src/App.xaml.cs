/*
 * Initializes localization before base startup runs and the StartupUri window opens.
 */
using System.Windows;

namespace AirTouch.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        Localization.LocalizationManager.Initialize();
        base.OnStartup(e);
    }
}
