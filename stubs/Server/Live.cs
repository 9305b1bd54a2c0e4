// Stands in for the TELRONEX web API: the two WebSockets (live voice, meeting screen).
namespace Telronex.Server;

public static class Live
{
    public static Task VoiceAsync(HttpContext http) { http.Response.StatusCode = 404; return Task.CompletedTask; }
    public static Task ScreenAsync(HttpContext http) { http.Response.StatusCode = 404; return Task.CompletedTask; }
}
