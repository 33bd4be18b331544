// Stand-in for the Telegram Bot API server, which cannot be reached from here. It serves the one bot
// whose --token it was given and answers only the calls this project makes: getMe, getUpdates and
// sendMessage. Its people's side, /user/sendMessage and /user/messages, lets runs and tests write to
// the bot as a user would and read what the bot sent back.
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;

// Keeps all state in memory under one lock on the updates list. Messages posted on the people's
// side become updates, and the bot's sends are filed by chat. The arrived task is completed and
// replaced on each new update, which wakes getUpdates calls that are waiting out their timeout.
var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping);
var app = builder.Build();
var token = app.Configuration["token"];
var username = app.Configuration["username"];

var updates = new List<JsonObject>();
var sent = new Dictionary<long, JsonArray>();
var arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
long nextUpdateId = 1, nextMessageId = 1;
long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

IResult Ok(JsonNode result) => Results.Json(new JsonObject { ["ok"] = true, ["result"] = result });
IResult Fail(int code, string description) =>
    Results.Json(new JsonObject { ["ok"] = false, ["error_code"] = code, ["description"] = description }, statusCode: code);

app.MapPost("/bot{botToken}/{method}", async (string botToken, string method, HttpContext context) =>
{
    if (botToken != token)
        return Fail(401, "Unauthorized");
    var raw = await new StreamReader(context.Request.Body).ReadToEndAsync();
    var body = raw.Length > 0 ? JsonNode.Parse(raw)! : new JsonObject();
    switch (method)
    {
        case "getMe":
            var me = new JsonObject { ["id"] = long.Parse(token!.Split(':')[0]), ["is_bot"] = true, ["first_name"] = "Bot" };
            // Without --username the reply has no username, unlike the Bot API, where every bot
            // has one.
            if (username != null)
                me["username"] = username;
            return Ok(me);

        case "getUpdates":
            var offset = (long?)body["offset"] ?? 0;
            var limit = (int?)body["limit"] ?? 100;
            var waited = Task.Delay(TimeSpan.FromSeconds((int?)body["timeout"] ?? 0), context.RequestAborted);
            while (true)
            {
                Task next;
                lock (updates)
                {
                    updates.RemoveAll(u => (long)u["update_id"]! < offset);
                    if (updates.Count > 0 || waited.IsCompleted)
                        return Ok(new JsonArray(updates.Take(limit).Select(u => u.DeepClone()).ToArray()));
                    next = arrived.Task;
                }
                await Task.WhenAny(next, waited);
            }

        case "sendMessage":
            var chatId = (long)body["chat_id"]!;
            var text = (string?)body["text"] ?? "";
            if (text.Length == 0)
                return Fail(400, "Bad Request: message text is empty");
            if (text.Length > 4096)
                return Fail(400, "Bad Request: message is too long");
            lock (updates)
            {
                if (!sent.ContainsKey(chatId))
                    sent[chatId] = new JsonArray();
                sent[chatId].Add(new JsonObject { ["text"] = text, ["reply_markup"] = body["reply_markup"]?.DeepClone() });
                return Ok(new JsonObject
                {
                    ["message_id"] = nextMessageId++, ["date"] = Now(),
                    ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private" }, ["text"] = text
                });
            }

        default:
            return Fail(404, "Not Found");
    }
});

app.MapPost("/user/sendMessage", async (HttpContext context) =>
{
    var body = (await JsonNode.ParseAsync(context.Request.Body))!;
    var chatId = (long)body["chat_id"]!;
    var firstName = (string?)body["first_name"];
    lock (updates)
    {
        updates.Add(new JsonObject
        {
            ["update_id"] = nextUpdateId++,
            ["message"] = new JsonObject
            {
                ["message_id"] = nextMessageId++, ["date"] = Now(),
                ["chat"] = new JsonObject { ["id"] = chatId, ["type"] = "private", ["first_name"] = firstName },
                ["from"] = new JsonObject { ["id"] = chatId, ["is_bot"] = false, ["first_name"] = firstName },
                ["text"] = (string?)body["text"]
            }
        });
        arrived.TrySetResult();
        arrived = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    return Results.Ok();
});

app.MapGet("/user/messages", (long chat_id) =>
{
    lock (updates)
        return Results.Json(sent.TryGetValue(chat_id, out var messages) ? messages.DeepClone() : new JsonArray());
});

app.Run();
