namespace GalvaZa;

/// <summary>
/// The signed-in account of this process. The sign-in service that fills it is not part of this
/// program, so it starts empty: a guest on the free plan until something sets it.
/// </summary>
public static class UserSession
{
    public static string Email { get; set; } = string.Empty;
    public static string Plan { get; set; } = string.Empty;
    public static string Token { get; set; } = string.Empty;
    public static bool HasToken => !string.IsNullOrWhiteSpace(Token);
}
