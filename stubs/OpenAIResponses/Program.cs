// Stand-in for OpenAI's Responses endpoint, which can't be had on this machine. It does not
// translate: it answers with the message that follows the prompt's "Message:" line, marked with
// the model name, in the shape of the real endpoint's reply.
using System.Text.Json;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/responses", async (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();

    if (!authorization.StartsWith("Bearer ") || string.IsNullOrWhiteSpace(authorization["Bearer ".Length..]))
        return Results.Unauthorized();

    using var body = await JsonDocument.ParseAsync(request.Body);
    var model = body.RootElement.GetProperty("model").GetString();
    var message = body.RootElement.GetProperty("input").GetString()!.Split("Message:", 2)[^1].Trim();

    return Results.Json(new
    {
        output = new[]
        {
            new { type = "message", content = new[] { new { type = "output_text", text = $"[{model}] {message}" } } }
        }
    });
});

app.Run();
