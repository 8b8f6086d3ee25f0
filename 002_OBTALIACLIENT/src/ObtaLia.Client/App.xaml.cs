using System.Windows;

namespace ObtaLia.Client;

public partial class App : Application
{
    private ClientEngine? _engine;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Without administrator rights the app shuts down here, and nothing else is started.
        if (!ElevationManager.EnsureAdministrator(e.Args))
        {
            Shutdown();
            return;
        }

        InstanceManager.StopOtherInstances();
        var storage = new ClientStorage();
        var config = storage.LoadConfig();
        var window = new MainWindow(storage, config);
        _engine = new ClientEngine(config, storage, window.GetUiState, window.ApplyVisibilityAsync, window.ShowNotificationAsync);
        window.AttachEngine(_engine);
        window.StartWithoutActivation();
        // Starts last, after the window has been given the engine and shown.
        _engine.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _engine?.Dispose();
        base.OnExit(e);
    }
}
