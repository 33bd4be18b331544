/*
 * Runs TNotificator against the Telegram stub server, started as a child dotnet process and
 * reached through TELEGRAM_API_URL. Tests write to the bot as users and poll what it sent back to
 * each chat. xUnit shares one BotApiStandIn across the class but builds a new TNotificatorTests
 * for each test, and its constructor and Dispose remove the saved settings file. The stub keeps
 * every sent message for the fixture's life, so each test uses its own chat ids to read only its
 * own replies.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using FaucetCollector.Telegram;
using FaucetCollector.Telegram.Models;
using Newtonsoft.Json;
using Xunit;

namespace FaucetCollector.Tests
{
    /// <summary>
    /// Runs stubs/TelegramBotApi on a free port of 127.0.0.1 and writes to the bot as a user would.
    /// </summary>
    public sealed class BotApiStandIn : IDisposable
    {
        public const string Token = "123456:TEST";
        private static readonly HttpClient Http = new HttpClient();
        private readonly Process _process;
        public readonly string Url;

        public BotApiStandIn() : this("FaucetCollectorBot") { }

        internal BotApiStandIn(string username)
        {
            // Port 0 lets the OS pick a free port; the listener stops at once so the child process
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // TelegramBotApi.dll is found in the working directory set below, and the token and
            // username flags become the stub's configuration.
            var arguments = $"TelegramBotApi.dll --urls {Url} --token {Token} --Logging:LogLevel:Default=Warning";
            _process = Process.Start(new ProcessStartInfo("dotnet", username == null ? arguments : arguments + " --username " + username)
            {
                WorkingDirectory = AppContext.BaseDirectory
            });
            // GetAsync does not throw on error status codes, so any answer counts as up, while a
            // refused connection faults the task; the server gets 30 seconds to start.
            Assert.True(WaitFor(() => Http.GetAsync(Url + "/user/messages?chat_id=0").ContinueWith(t => t.IsCompletedSuccessfully).Result, 30));
        }

        public void Send(long chatId, string text) =>
            Http.PostAsJsonAsync(Url + "/user/sendMessage", new { chat_id = chatId, first_name = "Tester", text }).Result.EnsureSuccessStatusCode();

        /// <summary>
        /// What the bot sent to the chat, once it holds at least count messages or a few seconds have passed.
        /// </summary>
        public JsonArray Messages(long chatId, int count)
        {
            JsonArray messages = null;
            // Each poll replaces messages, so on timeout the last, shorter list is returned
            // instead of failing, and callers' own asserts catch the shortfall.
            WaitFor(() => (messages = Http.GetFromJsonAsync<JsonArray>(Url + "/user/messages?chat_id=" + chatId).Result).Count >= count);
            return messages;
        }

        public string Text(long chatId) => (string)Messages(chatId, 1)[0]["text"];

        /// <summary>
        /// Checks done before each 50 ms sleep, so a condition already met returns at once; a
        /// timeout gives false rather than throwing.
        /// </summary>
        public static bool WaitFor(Func<bool> done, int seconds = 5)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void Dispose() => _process.Kill(true);
    }

    public class TNotificatorTests : IClassFixture<BotApiStandIn>, IDisposable
    {
        private const string Welcome = "ㅜㅠ~ Юхууу.. Мама, бот просит разрешения записаться в друзья!!";
        private const string Introduction = "Привет! Вижу ты не знаешь, кто я. Здесь принято вначале здороваться.\nОй да не стоит меня благодарить! ദ്ദി◕‿◕)";
        /// <summary>
        /// The tests expect TNotificator to keep its settings in this file beside the host
        /// executable.
        /// </summary>
        private static readonly string SettingsFile = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) + "/automationSecrets.json";
        private readonly BotApiStandIn _api;

        public TNotificatorTests(BotApiStandIn api)
        {
            _api = api;
            // The variable is process-wide, so it is set again for each test; a test that points
            // it elsewhere does not affect the next.
            Environment.SetEnvironmentVariable("TELEGRAM_API_URL", api.Url);
            File.Delete(SettingsFile);
        }

        public void Dispose() => File.Delete(SettingsFile);

        private static Settings Saved() => JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsFile));

        [Fact]
        public void StartWithTokenSavesFreshSettings()
        {
            using (var bot = new TNotificator(BotApiStandIn.Token))
            {
                var saved = Saved();
                Assert.True(bot.IsConnected);
                Assert.Equal(BotApiStandIn.Token, saved.Token);
                Assert.Empty(saved.Users);
                Assert.Matches("^[0-9a-f]{8}$", saved.AuthKey);
                Assert.Equal("FaucetCollectorBot", bot.GetMe());
            }

            // A second stub without --username, so GetMe has to fall back to the id part of the
            // token, 123456.
            using var bare = new BotApiStandIn(null);
            Environment.SetEnvironmentVariable("TELEGRAM_API_URL", bare.Url);
            using var unnamed = new TNotificator(BotApiStandIn.Token);
            Assert.Equal("123456", unnamed.GetMe());
        }

        [Fact]
        public void RestartLoadsSavedSettings()
        {
            string key;
            using (var first = new TNotificator(BotApiStandIn.Token))
                key = first.Settings.AuthKey;
            using (var again = new TNotificator())
            {
                Assert.True(again.IsConnected);
                Assert.Equal(key, again.Settings.AuthKey);
            }

            File.Delete(SettingsFile);
            using var none = new TNotificator();
            Assert.False(none.IsConnected);
            Assert.Null(none.GetMe());
        }

        [Fact]
        public void StrangersAreGreetedAndTheKeyRegisters()
        {
            using var bot = new TNotificator(BotApiStandIn.Token);
            // With one action registered, the welcome carries a keyboard whose first button is
            // that action.
            bot.StoragedMethods["Пользователи"] = () => 1;
            _api.Send(301, "Привет, бот");
            _api.Send(302, "Кто ты?");
            // Only the third chat sends the auth key, so only 303 should be registered; the other
            // two get replies without joining.
            _api.Send(303, bot.Settings.AuthKey);

            Assert.Equal("Привет ヽ(・∀・)ﾉ", _api.Text(301));
            Assert.Equal(Introduction, _api.Text(302));
            var welcome = _api.Messages(303, 1)[0];
            Assert.Equal(Welcome, (string)welcome["text"]);
            Assert.Equal("Пользователи", (string)welcome["reply_markup"]["keyboard"][0][0]["text"]);
            Assert.True(bot.HasUsers);
            Assert.Equal(303, Assert.Single(bot.Settings.Users).ChatId);
            Assert.Equal(303, Assert.Single(Saved().Users).ChatId);
        }

        [Fact]
        public void ActionsAnswerRegisteredUsers()
        {
            using var bot = new TNotificator(BotApiStandIn.Token);
            bot.StoragedMethods["Число"] = () => 42;
            bot.StoragedMethods["Да"] = () => true;
            bot.StoragedMethods["Нет"] = () => false;
            bot.StoragedMethods["Пусто"] = () => "";
            foreach (var text in new[] { bot.Settings.AuthKey, "Число", "Да", "Нет", "Пусто", "Что?" })
                _api.Send(401, text);

            var replies = _api.Messages(401, 6);
            // Action results become text by kind: a number as itself, true and false as two fixed
            // words, an empty string as a no-answer line, and an unknown command gets a fallback
            // reply.
            Assert.Equal(new[] { Welcome, "42", "Доступно", "Недоступно", "Нет ответа", "Бот скучает по старым временам и не понимает новую команду..ㅠ.ㅠ" },
                replies.Select(m => (string)m["text"]));
            // Four actions at three per row give rows of 3 and 1, so every reply, the welcome
            // included, has two rows.
            Assert.All(replies, m => Assert.Equal(2, m["reply_markup"]["keyboard"].AsArray().Count));
        }

        [Fact]
        public void OverrideAuthKeyReplacesTheOldKey()
        {
            using var bot = new TNotificator(BotApiStandIn.Token);
            var oldKey = bot.Settings.AuthKey;
            bot.OverrideAuthKey("secret42");
            Assert.Equal("secret42", Saved().AuthKey);

            _api.Send(501, oldKey);
            _api.Send(502, "secret42");
            // After the override the old key is plain text, so 501 gets the introduction and only
            // 502 registers.
            Assert.Equal(Introduction, _api.Text(501));
            Assert.Equal(Welcome, _api.Text(502));
            Assert.Equal(502, Assert.Single(bot.Settings.Users).ChatId);
        }

        [Fact]
        public void BroadcastReachesEveryUserInChunks()
        {
            using var bot = new TNotificator(BotApiStandIn.Token);
            _api.Send(601, bot.Settings.AuthKey);
            _api.Send(602, bot.Settings.AuthKey);
            // Both are registered once their welcome has arrived.
            _api.Messages(601, 1);
            _api.Messages(602, 1);

            bot.SendTextMessageToAllUsersAsync(new string('x', 9000)).SafeWait();
            foreach (var chatId in new[] { 601, 602 })
                Assert.Equal(new[] { 4096, 4096, 808 }, _api.Messages(chatId, 4).Skip(1).Select(m => ((string)m["text"]).Length));
        }

        [Fact]
        public void KeyboardHoldsAtMostFourRows()
        {
            using var bot = new TNotificator();
            // A bot with no registered actions gives null rather than an empty keyboard.
            Assert.Null(bot.GetAvailableActions());

            for (var i = 0; i < 10; i++)
                bot.StoragedMethods["Действие " + i] = () => 0;
            // Ten actions at three per row: three full rows and a last row of 1.
            Assert.Equal(new[] { 3, 3, 3, 1 }, bot.GetAvailableActions().Keyboard.Select(row => row.Count()));
        }

        [Fact]
        public void RefusedTokenIsReportedOnTheConsole()
        {
            var console = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(console);
            try
            {
                // The stub accepts only its own token, so this one gets a 401 that TNotificator is
                // expected to print later, hence the wait.
                using var bot = new TNotificator("654321:REFUSED");
                // Console.SetOut wraps the writer in a synchronized one that locks on itself, so
                // this lock keeps the read from overlapping a write.
                BotApiStandIn.WaitFor(() => { lock (Console.Out) return console.ToString().Contains("Unauthorized"); });
            }
            finally
            {
                Console.SetOut(previous);
            }
            Assert.Contains("Telegram API Error:\n[401]\nUnauthorized", console.ToString());
        }

        [Fact]
        public void DisposeDisconnects()
        {
            var bot = new TNotificator(BotApiStandIn.Token);
            bot.Dispose();
            // After Dispose the bot reports itself disconnected and GetMe gives null, as with no
            // settings at all.
            Assert.False(bot.IsConnected);
            Assert.Null(bot.GetMe());
        }
    }
}
