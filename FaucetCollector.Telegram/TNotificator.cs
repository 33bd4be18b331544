/*
 * Runs a Telegram bot that lets chats register with a shared key and then run caller-supplied
 * functions from keyboard buttons. The token, the key and the registered users are kept in a
 * Settings object saved as JSON next to the executable. The token constructor makes new settings
 * and writes them to disk. The parameterless constructor reads them back, and does nothing more if
 * the file does not exist. Each incoming text goes through HandleUpdateAsync, which runs a
 * StoragedMethods entry, registers the chat or sends a fixed reply, and every reply passes through
 * SendMessageAsync, which splits long text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.IO;
using Telegram.Bot;
using Telegram.Bot.Types;
using Telegram.Bot.Types.ReplyMarkups;
using Telegram.Bot.Polling;
using FaucetCollector.Telegram.Models;
using Newtonsoft.Json;
using System.Net;

namespace FaucetCollector.Telegram
{
    public class TNotificator
    : IDisposable
    {
		private ITelegramBotClient _botClient;
		private Settings _settings;
		private bool _isConnected = false;
		private CancellationTokenSource _cancelTokenSource;

		/// <summary>
		/// Each key is both a button label and the exact message text that triggers it. On a match
		/// the function is called and its result is turned into reply text by ConvertToString.
		/// </summary>
		public Dictionary<string, Func<object>> StoragedMethods = new Dictionary<string, Func<object>>();

		public ITelegramBotClient BotClient
		{
			get => _botClient;
			set => _botClient = value;
		}

		public string CurrentDirectory
		{
			get => Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
		}

		public string SettingsFile
		{
			// The settings file sits beside the running executable, not in the working directory.
			get => CurrentDirectory + "/automationSecrets.json";
		}

		public Settings Settings
		{
			get => _settings;
			set => _settings = value;
		}

		public bool HasUsers
		{
			get => Settings?.Users?.Any() == true;
		}

		public bool IsConnected
		{
			get => _isConnected;
		}

		private void SetConnectionStatus(bool status) => _isConnected = status;

		public TNotificator(string Token = null)
		{
			// This sets a process-wide callback, so it affects every HTTPS request made through
			// ServicePointManager, not just this bot. It returns true only when there are no SSL
			// policy errors.
			ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;

			try
			{
				// The TELEGRAM_API_URL environment variable is passed as the server base URL, and
				// it may be unset.
				BotClient = new TelegramBotClient(new TelegramBotClientOptions(Token, Environment.GetEnvironmentVariable("TELEGRAM_API_URL")));
			}
			catch (FormatException e)
			{
				throw e;
			}


			SetConnectionStatus(false);
			Settings = new Settings()
			{
				AuthKey = GenerateAuthKey(),
				Token = Token,
				Users = new List<Models.User>()
			};

			// Begin scanning for new messages
			StartReceiving();
			// This overwrites any existing settings file, so users registered earlier are lost and
			// a new auth key takes effect.
			SaveSettings();
		}

		public TNotificator()
		{
			// If the file is missing, Settings and BotClient stay unset and receiving never
			// starts.
			if (!LoadSettings())
				return;

			// Begin scanning for new messages
			StartReceiving();
		}

		public static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
			return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		public void OverrideAuthKey(string AuthKey)
		{
			Settings.AuthKey = AuthKey;
			// Users who are already registered stay registered. Only future registrations need the
			// new key.
			SaveSettings();
		}

		private void StartReceiving()
		{
			// Without a token no polling starts, and IsConnected stays false.
			if (string.IsNullOrEmpty(Settings.Token))
				return;

			_cancelTokenSource = new CancellationTokenSource();
			var receiverOptions = new ReceiverOptions();

			BotClient.StartReceiving(
			  HandleUpdateAsync, HandleErrorAsync,
			  receiverOptions, _cancelTokenSource.Token);

			SetConnectionStatus(true);
		}

		public string GetMe()
		{
			if (BotClient == null)
				return null;

			// This blocks the calling thread until the API call finishes.
			var baseInfo = BotClient.GetMe().Result;

			if (baseInfo == null)
				return null;

			// Falls back to the numeric id when the bot has no username.
			return baseInfo.Username ?? baseInfo.Id.ToString();
		}

		private bool LoadSettings()
		{
			if (File.Exists(SettingsFile))
			{
				Settings = JsonConvert.DeserializeObject<Settings>(File.ReadAllText(SettingsFile));
				BotClient = new TelegramBotClient(new TelegramBotClientOptions(Settings.Token, Environment.GetEnvironmentVariable("TELEGRAM_API_URL")));

				return true;
			}
			return false;
		}

		private void SaveSettings()
		{
			File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(Settings));
		}

		private Task HandleErrorAsync(ITelegramBotClient botClient, Exception exception, CancellationToken cancellationToken)
		{
			var ErrorMessage = exception switch
			{
				global::Telegram.Bot.Exceptions.ApiRequestException apiRequestException
						=> $"Telegram API Error:\n[{apiRequestException.ErrorCode}]\n{apiRequestException.Message}",
				_ => exception.ToString()
			};

			Console.WriteLine(ErrorMessage);
			return Task.CompletedTask;
		}

		public const int MAX_MESSAGE_LENGTH = 4096;
		public async Task SendMessageAsync(string message, long chatid, ReplyKeyboardMarkup rkm = null)
		{
			// Splits from the front into 4096-character pieces by recursion. For example, 10000
			// characters are sent as 4096, then 4096, then 1808, and the keyboard is attached to
			// each piece.
			if (message.Length <= MAX_MESSAGE_LENGTH)
			{
				await BotClient.SendMessage(chatid, message, replyMarkup: rkm);
				return;
			}
			
			// Send first part of the message
			await BotClient.SendMessage(chatid, message.Substring(0, MAX_MESSAGE_LENGTH), replyMarkup: rkm);

			// Send the rest of the message
			await SendMessageAsync(message.Substring(MAX_MESSAGE_LENGTH), chatid, rkm);
		}

		private string ConvertToString(object value)
		{
			// Integers go through unchanged, and bools become available or unavailable. Null, or any
			// other value whose text is empty, becomes a no-answer reply.
			var type = value?.GetType();
			if (type == typeof(int))
				return value.ToString();
			else if (type == typeof(bool))
			{
				if (!(bool)value)
					return "Недоступно";

				else
					return "Доступно";
			}

			var textValue = value?.ToString();

			if (!string.IsNullOrEmpty(textValue))
				return textValue;

			return "Нет ответа";
		}

		public async Task SendTextMessageToAllUsersAsync(string message)
		{
			// All users are messaged at the same time, without a keyboard, and the call finishes
			// when every send has completed.
			if (Settings != null)
				await Task.WhenAll(Settings.Users.Select(user => SendMessageAsync(message, user.ChatId)));
		}

		private async Task HandleUpdateAsync(ITelegramBotClient botClient, Update update, CancellationToken cancellationToken)
		{
			if (update.Type == global::Telegram.Bot.Types.Enums.UpdateType.Message)
			{
				if (update.Message.Type == global::Telegram.Bot.Types.Enums.MessageType.Text)
				{
					var chatId = update.Message.Chat.Id;

					// If user registred, respond with the Available actions
					if (Settings.Users.Any(u => u.ChatId == chatId))
					{
						// User pressed on some action
						if (StoragedMethods.ContainsKey(update.Message.Text))
						{
							var response = StoragedMethods[update.Message.Text].Invoke();
							await SendMessageAsync(ConvertToString(response), chatId, GetAvailableActions());
						}
						else
							await SendMessageAsync("Бот скучает по старым временам и не понимает новую команду..ㅠ.ㅠ", chatId, GetAvailableActions());
						return;
					}

					// If user wants to become registered
					if (update.Message.Text == Settings.AuthKey)
					{
						InsertNewUser(chatId, update.Message.Chat.FirstName);
						await SendMessageAsync("ㅜㅠ~ Юхууу.. Мама, бот просит разрешения записаться в друзья!!", chatId, GetAvailableActions());
						return;
					}

					// If user doesn't know the password
					if (update.Message.Text.ToLower().Contains("привет"))
					{
						// Simply greet him
						await SendMessageAsync("Привет ヽ(・∀・)ﾉ", update.Message.Chat.Id);
						return;
					}

					await SendMessageAsync("Привет! Вижу ты не знаешь, кто я. Здесь принято вначале здороваться.\nОй да не стоит меня благодарить! ദ്ദി◕‿◕)", update.Message.Chat.Id);
				}
			}
		}

		private void InsertNewUser(long chatId, string nickname)
		{
			Settings.Users.Add(new Models.User()
			{
				ChatId = chatId,
				Username = nickname
			});
			// Saves right away so the registration survives a restart.
			SaveSettings();
		}

		public ReplyKeyboardMarkup GetAvailableActions()
		{
			if(StoragedMethods.Count == 0 )
				return null;

			int buttonsInRow = 2;

			// Integer division widens the rows until there are at most about four full rows. For
			// example, 10 entries give 10/2 = 5, so the width becomes 3. Then 10/3 = 3, so it
			// stops, and the rows hold 3, 3, 3 and 1 buttons.
			while (StoragedMethods.Count / buttonsInRow > 4)
				buttonsInRow++;

			var buttonsList = new List<KeyboardButton[]>();
			var buttons = new List<KeyboardButton>();

			for (int i = 0; i < StoragedMethods.Count; i++)
			{
				// The buttons follow the dictionary's enumeration order.
				buttons.Add(new KeyboardButton(StoragedMethods.Keys.ElementAt(i)));

				// A row closes after every buttonsInRow-th button or at the last button, so the final row
				// may be shorter.
				if((i != 0 && (i + 1) % buttonsInRow == 0) || i == StoragedMethods.Count - 1)
				{
					buttonsList.Add(buttons.ToArray());
					buttons = new List<KeyboardButton>();
				}
			}

			return new ReplyKeyboardMarkup(buttonsList)
			{
				OneTimeKeyboard = true,
				ResizeKeyboard = true
			};
		}


		/// <summary>
		/// The "N" format gives 32 hex digits with no hyphens, and the key keeps the first eight.
		/// </summary>
		private static string GenerateAuthKey() => Guid.NewGuid().ToString("N").Substring(0, 8);


		public void Dispose()
		{
			// Forget the connection flag
			SetConnectionStatus(false);

			// End receiving messages
			if (_cancelTokenSource != null)
				_cancelTokenSource.Cancel();

			// Drop connection
			if (BotClient != null)
				BotClient = null;
		}
	}
}
