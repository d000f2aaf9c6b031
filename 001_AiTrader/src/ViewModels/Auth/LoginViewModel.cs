/*
 * Backs the login screen by choosing the initial username, recalling a remembered password,
 * checking input before the auth client login call and storing or clearing the encrypted password
 * in app settings.
 */
using AiTrader.Services;

namespace AiTrader.ViewModels.Auth;

internal sealed class LoginViewModel
{
    private readonly AppSettings _settings;
    private readonly AuthApiClient _client;

    public LoginViewModel(AppSettings settings, AuthApiClient client) =>
        (_settings, _client) = (settings, client);

    public string? GetInitialUsername(string? prefillUsername) =>
        prefillUsername ?? _settings.Auth.Username;

    public string? GetRememberedPassword(string? prefillUsername)
    {
        // Returns null whenever a username is prefilled or remembering is off; otherwise it
        // decrypts the stored password.
        if (prefillUsername is not null || !_settings.Auth.RememberPassword) return null;
        return CredentialProtector.Unprotect(_settings.Auth.EncryptedPassword);
    }

    public async Task<(AuthApiClient.LoginResult? Result, string? Error)> LoginAsync(
        string identifier,
        string password)
    {
        if (string.IsNullOrWhiteSpace(identifier))
            return (null, "请填写用户名或手机号");
        if (string.IsNullOrWhiteSpace(password))
            return (null, "请填写密码");
        // The first element of the client's tuple is dropped and only the result and error reach
        // the caller.
        var (_, result, error) = await _client.LoginAsync(identifier, password);
        return (result, error);
    }

    public void PersistRememberPassword(string password, bool rememberPassword)
    {
        if (rememberPassword)
        {
            _settings.Auth.RememberPassword = true;
            _settings.Auth.EncryptedPassword = CredentialProtector.Protect(password);
        }
        else
        {
            _settings.Auth.RememberPassword = false;
            _settings.Auth.EncryptedPassword = "";
        }
        // Any exception from Save is discarded, so the in-memory settings keep the new values even
        // if writing them fails.
        try { _settings.Save(); } catch { }
    }
}
