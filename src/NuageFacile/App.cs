/*
 * Starts the Avalonia application with the Fluent theme and its main window.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace NuageFacile;

// L'application Avalonia : le thème Fluent, puis la fenêtre principale.
public sealed class App : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        // Only a classic desktop lifetime gets a main window, built from the program's arguments.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime bureau)
            bureau.MainWindow = new FenetrePrincipale(Program.Arguments);
        base.OnFrameworkInitializationCompleted();
    }
}
