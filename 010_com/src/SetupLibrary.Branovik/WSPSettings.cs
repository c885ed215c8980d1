/*
 * Holds the options gathered for several discovery types, each deriving from DiscoverySettings and
 * overriding IsValid from flags that callers set after checking their input. The credential
 * classes keep separate username and password flags, and setting either one recomputes a combined
 * credentials flag, so IsValid reflects both. VMSettings keeps a list of UserPass entries plus a
 * current entry being edited; its add, remove and select methods move that current entry between
 * the list and a fresh blank one and reset the validity flags to match. Port lists are kept as
 * ushort values and can be read back as comma-joined text.
 */
using System;
namespace SetupLibrary.Branovik
{
	/// <summary>
	/// Username, password and port settings. IsValid needs both the combined credential flag and
	/// the port flag, and both credential flags start false, so a new instance stays invalid until
	/// a caller marks both valid.
	/// </summary>
	public class AsigraSettings : DiscoverySettings
	{
		public const ushort DEFAULT_ASIGRA_PORT = (ushort)4411;
		private string username;
		private string password;
		private bool usernameValid;
		private bool passwordValid;
		/// <summary>
		/// Derived field: only the two validity setters below write it, each time as usernameValid
		/// &amp;&amp; passwordValid, so it follows whichever of them changed last.
		/// </summary>
		private bool credentialsValid;
		private ushort port;
		private bool portValid;
		public override bool IsValid
		{
			get
			{
				return this.credentialsValid && this.portValid;
			}
		}
		public bool ValidUsername
		{
			get
			{
				return this.usernameValid;
			}
			set
			{
				this.usernameValid = value;
				this.credentialsValid = (this.usernameValid && this.passwordValid);
			}
		}
		public bool ValidPassword
		{
			get
			{
				return this.passwordValid;
			}
			set
			{
				this.passwordValid = value;
				this.credentialsValid = (this.usernameValid && this.passwordValid);
			}
		}
		public bool PortValid
		{
			get
			{
				return this.portValid;
			}
			set
			{
				this.portValid = value;
			}
		}
		public string Username
		{
			get
			{
				return this.username;
			}
			set
			{
				this.username = value;
			}
		}
		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = value;
			}
		}
		public ushort Port
		{
			get
			{
				return this.port;
			}
			set
			{
				this.port = value;
			}
		}
		public AsigraSettings()
		{
			this.username = string.Empty;
			this.password = string.Empty;
			// Same value as the class's default port constant; portValid starts true, so the
			// default port counts as valid until a caller clears the flag.
			this.port = (ushort)4411;
			this.portValid = true;
		}
	}
	/// <summary>
	/// Same credential scheme as the class above, with an instance name and index in place of a
	/// port. instanceValid starts true, so only the credential flags keep a new instance invalid,
	/// and SelectedIndex starts at 0 as the int default.
	/// </summary>
	public class BackupExecSettings : DiscoverySettings
	{
		private string username;
		private string password;
		private string instanceName;
		private int instanceIndex;
		private bool instanceValid;
		private bool usernameValid;
		private bool passwordValid;
		private bool credentialsValid;
		public override bool IsValid
		{
			get
			{
				return this.credentialsValid && this.instanceValid;
			}
		}
		public bool ValidUsername
		{
			get
			{
				return this.usernameValid;
			}
			set
			{
				this.usernameValid = value;
				this.credentialsValid = (this.usernameValid && this.passwordValid);
			}
		}
		public bool ValidPassword
		{
			get
			{
				return this.passwordValid;
			}
			set
			{
				this.passwordValid = value;
				this.credentialsValid = (this.usernameValid && this.passwordValid);
			}
		}
		public bool InstanceValid
		{
			get
			{
				return this.instanceValid;
			}
			set
			{
				this.instanceValid = value;
			}
		}
		public string Username
		{
			get
			{
				return this.username;
			}
			set
			{
				this.username = value;
			}
		}
		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = value;
			}
		}
		public int SelectedIndex
		{
			get
			{
				return this.instanceIndex;
			}
			set
			{
				this.instanceIndex = value;
			}
		}
		public string InstanceName
		{
			get
			{
				return this.instanceName;
			}
			set
			{
				this.instanceName = value;
			}
		}
		public BackupExecSettings()
		{
			this.username = string.Empty;
			this.password = string.Empty;
			this.instanceName = string.Empty;
			this.instanceValid = true;
		}
	}
	/// <summary>
	/// Community string, port and version. Both validity flags start true, so with the defaults
	/// ("public", port 161, version 1) a new instance is already valid.
	/// </summary>
	public class SNMPSettings : DiscoverySettings
	{
		public const string DEFAULT_SNMP_STRING = "public";
		public const ushort DEFAULT_SNMP_PORT = (ushort)161;
		private string community;
		private ushort port;
		private ushort version;
		private bool communityValid;
		private bool portValid;
		public override bool IsValid
		{
			get
			{
				return this.communityValid && this.portValid;
			}
		}
		public bool CommunityValid
		{
			get
			{
				return this.communityValid;
			}
			set
			{
				this.communityValid = value;
			}
		}
		public bool PortValid
		{
			get
			{
				return this.portValid;
			}
			set
			{
				this.portValid = value;
			}
		}
		public string CommunityString
		{
			get
			{
				return this.community;
			}
			set
			{
				this.community = value;
			}
		}
		public ushort Port
		{
			get
			{
				return this.port;
			}
			set
			{
				this.port = value;
			}
		}
		public ushort SNMPVersion
		{
			get
			{
				return this.version;
			}
			set
			{
				this.version = value;
			}
		}
		public SNMPSettings()
		{
			// Sets the inherited enabled flag, which the other constructors here do not touch.
			this.enabled = true;
			this.community = "public";
			this.port = (ushort)161;
			this.version = 1;
			this.communityValid = true;
			this.portValid = true;
		}
	}
	/// <summary>
	/// Plain username/password pair. VMSettings holds these by reference, so a change made through
	/// one reference is seen by every holder of the same object.
	/// </summary>
	public class UserPass
	{
		private string username;
		private string password;
		public string Username
		{
			get
			{
				return this.username;
			}
			set
			{
				this.username = value;
			}
		}
		public string Password
		{
			get
			{
				return this.password;
			}
			set
			{
				this.password = value;
			}
		}
		public UserPass()
		{
			this.username = string.Empty;
			this.password = string.Empty;
		}
		public UserPass(string username, string password)
		{
			this.username = username;
			this.password = password;
		}
		/// <summary>
		/// Returns only the username, so the string form never includes the password; it is null if
		/// the two-argument constructor got a null username.
		/// </summary>
		public override string ToString()
		{
			return this.username;
		}
	}
	public class VMSettings : DiscoverySettings
	{
		public const ushort DEFAULT_VM_CIM_INSECURE_PORT = (ushort)5988;
		public const ushort DEFAULT_VM_CIM_SECURE_PORT = (ushort)5989;
		public const ushort DEFAULT_VM_WEB_PORT = (ushort)80;
		public const ushort DEFAULT_VM_SSL_PORT = (ushort)443;
		/// <summary>
		/// The entry being edited. After ChangeCredential it is the same object as one in
		/// credentials, so the Username and Password setters edit that stored entry in place; after
		/// AddCredential() or an emptying RemoveCurrent it is a new object not in the list.
		/// </summary>
		private UserPass currentCreds;
		private bool usernameValid;
		private bool passwordValid;
		private bool credentialsValid;
		/// <summary>
		/// True when currentCreds is a fresh entry not yet stored; AddCredential() adds the current
		/// entry only while this is set.
		/// </summary>
		private bool newCredentials;
		private bool cimPortValid;
		private bool webPortValid;
		private System.Collections.Generic.List<UserPass> credentials;
		private System.Collections.Generic.List<ushort> cimPorts;
		private System.Collections.Generic.List<ushort> webPorts;
		public override bool IsValid
		{
			get
			{
				// Valid when either the entry being edited passes or at least one credential is
				// already stored, and both port flags are set; e.g. two stored entries plus a
				// blank new one still give true if the ports are valid.
				return (this.credentialsValid || this.credentials.Count > 0) && this.cimPortValid && this.webPortValid;
			}
		}
		public bool ExistingCredentialsSelected
		{
			get
			{
				// Reference comparison, since UserPass does not override Equals: true after
				// ChangeCredential, false for a fresh entry even if its text equals a stored one.
				return this.credentials.Contains(this.currentCreds);
			}
		}
		/// <summary>
		/// An existing entry is already in the list, so only a new one is committed; then a blank
		/// entry starts, and setting NewCredential true clears all three validity flags.
		/// </summary>
		public void AddCredential()
		{
			if (this.newCredentials)
			{
				this.AddCredential(this.currentCreds);
			}
			this.currentCreds = new UserPass();
			this.NewCredential = true;
		}
		public void AddCredential(string username, string password)
		{
			this.AddCredential(new UserPass(username, password));
		}
		public void AddCredential(UserPass credential)
		{
			this.credentials.Add(credential);
		}
		public bool RemoveCredential(string username, string password)
		{
			// Matches exact, case-sensitive username and password; if nothing matches, Find yields
			// null and Remove returns false unless a null entry was stored.
			return this.RemoveCredential(this.credentials.Find(c => c.Username == username && c.Password == password));
		}
		public bool RemoveCredential(UserPass credential)
		{
			return this.credentials.Remove(credential);
		}
		public void RemoveCredential(int index)
		{
			this.credentials.RemoveAt(index);
		}
		/// <summary>
		/// An index of -1 skips the removal. Afterwards the first stored entry becomes current, or
		/// a blank new entry if the list is empty; e.g. removing index 0 of two entries selects the
		/// one that was at index 1.
		/// </summary>
		public void RemoveCurrent(int index)
		{
			if (index > -1)
			{
				this.RemoveCredential(index);
			}
			if (this.credentials.Count > 0)
			{
				this.ChangeCredential(0);
				return;
			}
			this.currentCreds = new UserPass();
			this.NewCredential = true;
		}
		/// <summary>
		/// Checks whether some other stored entry has this username, ignoring case and skipping the
		/// entry at index so an entry does not clash with itself; -1 checks all. Null or empty
		/// names return true, as if they clashed. E.g. with "Admin" at 0, ("admin", 0) gives false
		/// and ("admin", 1) gives true.
		/// </summary>
		public bool CredentialExists(string username, int index)
		{
			if (string.IsNullOrEmpty(username))
			{
				return true;
			}
			for (int i = 0; i < this.credentials.Count; i++)
			{
				if (i != index)
				{
					if (username.Equals(this.credentials[i].Username, System.StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}
			return false;
		}
		public UserPass GetCredential(int index)
		{
			return this.credentials[index];
		}
		/// <summary>
		/// Makes the stored entry at index current by reference, and setting NewCredential false
		/// recomputes the validity flags from that entry's fields. An index outside the list
		/// throws.
		/// </summary>
		public void ChangeCredential(int index)
		{
			this.currentCreds = new UserPass();
			this.currentCreds = this.credentials[index];
			this.NewCredential = false;
		}
		public System.Collections.Generic.List<string> UserNames()
		{
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			foreach (UserPass current in this.credentials)
			{
				list.Add(current.Username);
			}
			return list;
		}
		public int CredentialCount
		{
			get
			{
				return this.credentials.Count;
			}
		}
		public string Username
		{
			get
			{
				return this.currentCreds.Username;
			}
			set
			{
				this.currentCreds.Username = value;
			}
		}
		public string Password
		{
			get
			{
				return this.currentCreds.Password;
			}
			set
			{
				this.currentCreds.Password = value;
			}
		}
		public bool NewCredential
		{
			get
			{
				return this.newCredentials;
			}
			set
			{
				this.newCredentials = value;
				if (value)
				{
					this.usernameValid = false;
					this.passwordValid = false;
					this.credentialsValid = false;
					return;
				}
				// For a stored entry, each flag is simply whether that field is non-empty.
				this.usernameValid = !string.IsNullOrEmpty(this.currentCreds.Username);
				this.passwordValid = !string.IsNullOrEmpty(this.currentCreds.Password);
				this.credentialsValid = (this.usernameValid && this.passwordValid);
			}
		}
		public bool ValidCredentials
		{
			get
			{
				return this.credentialsValid;
			}
		}
		public bool ValidUsername
		{
			get
			{
				return this.usernameValid;
			}
			set
			{
				this.usernameValid = value;
				this.credentialsValid = (this.usernameValid && this.passwordValid);
			}
		}
		public bool ValidPassword
		{
			get
			{
				return this.passwordValid;
			}
			set
			{
				this.passwordValid = value;
				this.credentialsValid = (this.usernameValid && this.passwordValid);
			}
		}
		public bool CIMPortValid
		{
			get
			{
				return this.cimPortValid;
			}
			set
			{
				this.cimPortValid = value;
			}
		}
		public bool WebPortValid
		{
			get
			{
				return this.webPortValid;
			}
			set
			{
				this.webPortValid = value;
			}
		}
		public string CIMPortString
		{
			get
			{
				string text = string.Empty;
				foreach (ushort current in this.cimPorts)
				{
					// Appends every port followed by a comma, then trims the last comma; e.g.
					// [5989, 5988] gives "5989,5988" and an empty list gives an empty string.
					text = text + current.ToString() + ",";
				}
				if (text.Length > 0)
				{
					text = text.Remove(text.Length - 1);
				}
				return text;
			}
		}
		public string WebPortString
		{
			get
			{
				string text = string.Empty;
				foreach (ushort current in this.webPorts)
				{
					// Same joining as CIMPortString, over webPorts.
					text = text + current.ToString() + ",";
				}
				if (text.Length > 0)
				{
					text = text.Remove(text.Length - 1);
				}
				return text;
			}
		}
		/// <summary>
		/// The setter keeps the caller's list object itself, so later changes to that list show
		/// here; a null list makes CIMPortString throw in its foreach.
		/// </summary>
		public System.Collections.Generic.List<ushort> CIMPorts
		{
			get
			{
				return this.cimPorts;
			}
			set
			{
				this.cimPorts = value;
			}
		}
		public System.Collections.Generic.List<ushort> WebPorts
		{
			get
			{
				return this.webPorts;
			}
			set
			{
				this.webPorts = value;
			}
		}
		public VMSettings()
		{
			this.currentCreds = new UserPass();
			this.newCredentials = true;
			this.cimPortValid = true;
			this.webPortValid = true;
			this.credentials = new System.Collections.Generic.List<UserPass>();
			this.cimPorts = new System.Collections.Generic.List<ushort>();
			// Each list starts with one port, the values of DEFAULT_VM_CIM_SECURE_PORT and
			// DEFAULT_VM_SSL_PORT; the insecure CIM and plain web defaults are not added.
			this.cimPorts.Add(5989);
			this.webPorts = new System.Collections.Generic.List<ushort>();
			this.webPorts.Add(443);
		}
	}
}
