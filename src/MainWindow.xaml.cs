using System.Windows;

namespace ObvaVan.Desktop;

/// <summary>Hauptfenster: zeigt die Web-UI, die UiServer auf Loopback ausliefert.</summary>
public partial class MainWindow : Window
{
    private readonly UiServer _server;

    public MainWindow()
    {
        InitializeComponent();
        _server = UiServer.Start(Path.Combine(AppContext.BaseDirectory, "ui"));
        Web.Source = new Uri(_server.Origin);
        Closed += (_, _) => _server.Dispose();
    }
}
