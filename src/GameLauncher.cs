namespace ObvaVan.Desktop;

internal sealed class GameLauncher
{
    public GameLauncher(HttpClient http, ModService mods)
    {
    }

    public Task<List<string>> ListVersionsAsync() => throw new NotImplementedException();

    public Task LaunchAsync(Profile profile, Account account) => throw new NotImplementedException();
}
