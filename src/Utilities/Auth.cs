using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace FENVOMEX.Launcher.Wpf.Utilities;

public static class Auth {
    /// <summary>The account server's login address.</summary>
    public static string LoginUrl = "https://accounts.fenvomex.com/login";

    private static readonly HttpClient Client = new();

    /// <summary>
    /// The server's answer, or null when it refuses the login or can't be reached. No await resumes
    /// on the caller's context, so the UI thread may block on the task.
    /// </summary>
    public static async Task<LoginResponse> Login(string username, string password) {
        try {
            using var response = await Client.PostAsJsonAsync(LoginUrl, new { username, password }).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) {
                return null;
            }
            return await response.Content.ReadFromJsonAsync<LoginResponse>().ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) {
            return null;
        }
    }
}

public class LoginResponse {
    public string token { get; set; }
    public string role { get; set; }

    public UserType GetUserType() => role == "staff" ? UserType.Staff : UserType.User;
}

public enum UserType {
    User,
    Staff
}
