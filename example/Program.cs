using System;
using FaucetCollector.Telegram;

namespace FaucetCollector.Example
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			// A token starts a fresh bot; without one the saved settings are loaded.
			var notificator = args.Length > 0 ? new TNotificator(args[0]) : new TNotificator();
			if (!notificator.IsConnected)
			{
				Console.WriteLine("A bot token is needed: dotnet run --project example -- <token>");
				return;
			}

			notificator.StoragedMethods["Пользователи"] = () => notificator.Settings.Users.Count;
			notificator.StoragedMethods["Связь"] = () => notificator.IsConnected;

			Console.WriteLine("Bot: " + notificator.GetMe());
			Console.WriteLine("Auth key: " + notificator.Settings.AuthKey);

			// Every typed line goes to all users; an empty line or the end of input stops the bot.
			string line;
			while (!string.IsNullOrEmpty(line = Console.ReadLine()))
				notificator.SendTextMessageToAllUsersAsync(line).SafeWait();

			notificator.Dispose();
		}
	}
}
