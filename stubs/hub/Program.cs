// STAND-IN for the chat hub at AppEnvironment.SignalRHubUrl, which can't be reached from here.
// A SignalR hub at /chatHub on the address given with --urls (e.g. http://127.0.0.1:5099) that
// writes to standard output, one line each:
//   connected <connectionId> token=<bearer token> device=<deviceToken query value>
//   disconnected <connectionId>
// The bearer token is read from the access_token query (WebSockets/SSE) or the Authorization header.
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<ChatHub>("/chatHub");
app.Run();

internal sealed class ChatHub : Hub
{
    public override Task OnConnectedAsync()
    {
        var request = Context.GetHttpContext()!.Request;
        string? token = request.Query["access_token"];
        var auth = request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(token) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            token = auth.Substring("Bearer ".Length);
        Console.WriteLine($"connected {Context.ConnectionId} token={token} device={request.Query["deviceToken"]}");
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        Console.WriteLine($"disconnected {Context.ConnectionId}");
        return base.OnDisconnectedAsync(exception);
    }
}
