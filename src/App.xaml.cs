namespace ObvaVan.Desktop
{
    public partial class App : System.Windows.Application
    {
    }
}
