/*
 * Plain mutable data holders: a settings object carries a token, an auth key and a list of users,
 * and each user pairs a numeric chat id with a username.
 */
namespace FaucetCollector.Telegram.Models
{
	using System.Resources;
	using System.Collections.Generic;

    public class Settings
    {
		/// <summary>
		/// Starts as an empty list, so Users is non-null until the setter replaces it, and the
		/// setter accepts null unchecked.
		/// </summary>
		private List<User> _users = new List<User>();

        private string _token;
		
		private string _authKey;

		public List<User> Users
		{
			get
			{
				return this._users;
			}
			set
			{
				this._users = value;
			}
		}

		public string Token
		{
			get
			{
				return this._token;
			}
			set
			{
				this._token = value;
			}
		}

		public string AuthKey
		{
			get
			{
				return this._authKey;
			}
			set
			{
				this._authKey = value;
			}
		}
    }

    public class User
    {
        /// <summary>
        /// Kept as a 64-bit long rather than int.
        /// </summary>
        private long _chatId;

        private string _username;
		
		public long ChatId
		{
			get
			{
				return this._chatId;
			}
			set
			{
				this._chatId = value;
			}
		}

		public string Username
		{
			get
			{
				return this._username;
			}
			set
			{
				this._username = value;
			}
		}
    }
}
