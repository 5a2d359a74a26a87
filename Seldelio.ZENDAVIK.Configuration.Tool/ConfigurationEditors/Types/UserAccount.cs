/*
 * Holds one user account for the configuration tool: identity, credentials, permissions and login
 * settings, with members marked XmlIgnore left out of XML serialization. Changes and commands go
 * through static events shared by every instance, so one subscriber hears about any account.
 * Setting Username raises CorePropertiesChanged, setting Password raises PasswordChanged, and the
 * EditUser and DeleteUser commands raise UserEdited and UserDeleted. UpdateFrom copies another
 * account into this one and fires the username and password events as it does so.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Windows.Input;
using System.Xml.Serialization;
using Seldelio.ZENDAVIK.WPF.Controls;

namespace Seldelio.ZENDAVIK.Configuration.Tool.ConfigurationEditors.Types
{
	public class UserAccount
	{
		private string username;
		private string password;

		public enum AuthenticationMode
		{
			Password,
			USBToken,
			OneTime,
			Special
		}
		[XmlIgnore]
		public static Dictionary<AuthenticationMode, string> AuthenticationModeLookup
		{
			// Builds a new dictionary on every read. Only Password has a name, so AuthModeString
			// returns "Unknown" for USBToken, OneTime and Special.
			get
			{
				return new Dictionary<AuthenticationMode, string>
				{
					{ AuthenticationMode.Password, "Password" },
				};
			}
		}
		[XmlIgnore]
		public string AuthModeString
		{
			get
			{
				if (!AuthenticationModeLookup.ContainsKey(AuthMode))
					return "Unknown";
				return AuthenticationModeLookup[AuthMode];
			}
		}

		[XmlIgnore]
		public string CanLoginInteractivelyString
		{
			get { return CanLoginInteractively ? "Yes" : "No"; }
		}

		public int Id { get; set; }

		public Guid Uid { get; set; }

		public string Username
		{
			get { return username; }
			// Raises the static event on every assignment, even when the value is unchanged.
			set
			{
				username = value;
				CorePropertiesChanged?.Invoke(this);
			}
		}
		public string DisplayName { get; set; }
		public string Password
		{
			get { return password; }
			set
			{
				password = value;
				PasswordChanged?.Invoke(this);
			}
		}
		public string Description { get; set; }
		[XmlIgnore]
		public static readonly List<string> ReservedUsernames = new List<string>
		{
			"svcadmin"
		};
		public PermissionTable Permissions { get; set; }
		public AuthenticationMode AuthMode { get; set; }
		public bool CanLoginInteractively { get; set; }

		public delegate void PropertiesChangedDelegate(UserAccount u);
		public static event PropertiesChangedDelegate CorePropertiesChanged;
		public static event PropertiesChangedDelegate PasswordChanged;

		public delegate void ExternalOperationRequestDelegate(UserAccount u);
		public static event ExternalOperationRequestDelegate UserEdited;
		public static event ExternalOperationRequestDelegate UserDeleted;

		private const int AnonymousUserUid = 0;
		private const string AnonymousUserName = "Anonymous";

		public UserAccount()
		{
			Uid = Guid.NewGuid();
			Permissions = new PermissionTable();
			CanLoginInteractively = true;
		}

		/// <summary>
		/// With None this gives the same account as the default constructor; with Anonymous,
		/// InitAnonymous then overwrites the identity fields.
		/// </summary>
		public UserAccount(SpecialAccountType type)
		{
			Uid = Guid.NewGuid();

			Permissions = new PermissionTable();
			CanLoginInteractively = true;

			if (type == SpecialAccountType.Anonymous)
				InitAnonymous();
		}

		/// <summary>
		/// Permissions is merged through its own UpdateFrom rather than reassigned, so this account
		/// keeps its PermissionTable instance.
		/// </summary>
		public void UpdateFrom(UserAccount u)
		{
			Id = u.Id;
			Uid = u.Uid;
			Username = u.Username;
			DisplayName = u.DisplayName;
			Password = u.Password;
			Description = u.Description;
			Permissions.UpdateFrom(u.Permissions);
			AuthMode = u.AuthMode;
			CanLoginInteractively = u.CanLoginInteractively;
		}

		/// <summary>
		/// Compares only Username, ordinally through string ==, so accounts with different Uid but
		/// the same name count as equal. A null argument throws.
		/// </summary>
		public bool Equals(UserAccount u)
		{
			return Username == u.Username;
		}

		/// <summary>
		/// Uses Id 0 and Guid.Empty as the fixed identity. The Username assignment raises
		/// CorePropertiesChanged.
		/// </summary>
		public void InitAnonymous()
		{
			Id = AnonymousUserUid;
			Uid = Guid.Empty;
			Username = AnonymousUserName;
			DisplayName = AnonymousUserName;
			CanLoginInteractively = false;
			AuthMode = AuthenticationMode.Special;
		}

		public enum SpecialAccountType
		{
			None,
			Anonymous
		}

		private ICommand editUser;
		public ICommand EditUser
		{
			get
			{
				// Created once on first read and always executable. The actual work is left to
				// whoever subscribes to UserEdited.
				if (editUser == null)
				{
					editUser = new RelayCommand(param => { EditDo(); return; }, param => true);
				}
				return editUser;
			}
		}

		private void EditDo()
		{
			UserEdited?.Invoke(this);
		}

		private ICommand deleteUser;
		public ICommand DeleteUser
		{
			get
			{
				if (deleteUser == null)
				{
					deleteUser = new RelayCommand(param => { DeleteDo(); return; }, param => true);
				}
				return deleteUser;
			}
		}

		private void DeleteDo()
		{
			UserDeleted?.Invoke(this);
		}

		[XmlIgnore]
		public List<PermissionTable.PermissionObject> VisualPermissionTable =>
			new List<PermissionTable.PermissionObject>(from x in Permissions.Permissions orderby x.PermissionText select x);

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raises PropertyChanged with the calling property's name and returns true only when the
		/// value differs by the default comparer.
		/// </summary>
		protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
		{
			if (!EqualityComparer<T>.Default.Equals(field, value))
			{
				field = value;
				OnPropertyChanged(propertyName);
				return true;
			}
			return false;
		}

		protected void OnPropertyChanged([CallerMemberName] string caller = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(caller));
		}
	}
}
