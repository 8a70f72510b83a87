/*
 * Shows Microsoft's sign-in page in WebView2 and turns the redirect into a result:
 * WaitForCodeAsync's task completes with the code once navigation reaches RedirectUri, and fails
 * when the redirect carries an error or the window closes first.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace ObvaVan.Desktop;

/// <summary>Microsoft-OAuth im WebView2; liefert den Autorisierungscode der Weiterleitung.</summary>
public partial class LoginWindow : Window
{
    /// <summary>Dieselbe Weiterleitung, die AuthService beim Code-Tausch sendet.</summary>
    private const string RedirectUri = "https://login.live.com/oauth20_desktop.srf";

    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting the task from running inside the
    /// navigation handler or the Closed event.
    /// </summary>
    private readonly TaskCompletionSource<string> _code = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LoginWindow()
    {
        InitializeComponent();
        Web.NavigationStarting += OnNavigationStarting;
        Web.Source = new Uri("https://login.live.com/oauth20_authorize.srf?client_id=" + "YOUR_CLIENT_ID" +
                             "&response_type=code" +
                             "&redirect_uri=" + Uri.EscapeDataString(RedirectUri) +
                             "&scope=" + Uri.EscapeDataString("XboxLive.signin offline_access"));
        // Once a result is set this TrySetException does nothing, so the Close after a successful
        // redirect does not turn it into a failure.
        Closed += (_, _) => _code.TrySetException(new InvalidOperationException("Anmeldung abgebrochen."));
    }

    public Task<string> WaitForCodeAsync() => _code.Task;

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        if (!e.Uri.StartsWith(RedirectUri, StringComparison.OrdinalIgnoreCase)) return;
        // Cancelling keeps the redirect page from loading; only its query string is needed.
        e.Cancel = true;
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(e.Uri).Query);
        var code = query["code"];
        if (!string.IsNullOrEmpty(code))
            _code.TrySetResult(code);
        else
            _code.TrySetException(new InvalidOperationException("Anmeldung fehlgeschlagen: " + (query["error_description"] ?? query["error"] ?? "kein Code")));
        Close();
    }
}
