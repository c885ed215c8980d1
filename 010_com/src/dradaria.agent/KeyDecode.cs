/*
 * Turns a Base64 activation key into agent settings. Decode splits the decoded text into
 * pipe-separated fields and checks each one. It then writes the appliance id, server endpoints and
 * registration token into the ApplianceConfig, ServerConfig and CredentialsConfig singletons.
 * EndPoint holds the host, port and scheme that DecodeEndPoint parses from one endpoint entry.
 * ValidateAndSetEndpoints calls DecodeEndPoint once per comma-separated entry. Each failed check
 * throws an Exception whose message includes the offending value.
 */
using System;
using System.Text;
using dradaria.agent.framework;

namespace dradaria.agent
{
	/// <summary>
	/// Port is kept as text here; ValidateAndSetEndpoints converts it to an int.
	/// </summary>
	internal class EndPoint
	{
		private string m_ipAddress;

		private string m_port;

		private string m_protocol;

		public string IPAddress
		{
			get
			{
				return m_ipAddress;
			}
			set
			{
				m_ipAddress = value;
			}
		}

		public string Port
		{
			get
			{
				return m_port;
			}
			set
			{
				m_port = value;
			}
		}

		public string Protocol
		{
			get
			{
				return m_protocol;
			}
			set
			{
				m_protocol = value;
			}
		}
	}
	public class KeyDecode
	{
		/// <summary>
		/// Returns null for empty input, more than one "://" part pair, a scheme other than http or
		/// https (case-insensitive), or a port that is not an unsigned number.
		/// </summary>
		private static EndPoint DecodeEndPoint(string endPoint)
		{
			EndPoint result = null;
			if (!string.IsNullOrEmpty(endPoint))
			{
				string[] array = endPoint.Split(new string[1] { "://" }, StringSplitOptions.RemoveEmptyEntries);
				if (array.Length <= 2)
				{
					string text = null;
					string text2 = null;
					string text3 = null;
					string text4 = null;
					// With no "://" the whole entry is the host and the scheme defaults to http.
					if (array.Length == 1)
					{
						text = "http";
						text2 = array[0].Trim();
					}
					else if (array.Length == 2)
					{
						text = array[0].Trim();
						text2 = array[1].Trim();
					}
					if (string.Compare(text, "http", ignoreCase: true) == 0 || string.Compare(text, "https", ignoreCase: true) == 0)
					{
						if (text2.IndexOf(':') != -1)
						{
							text3 = text2.Substring(0, text2.IndexOf(':'));
							text4 = text2.Substring(text2.IndexOf(':') + 1);
							bool flag = false;
							try
							{
								// Only a successful unsigned 32-bit parse sets the flag;
								// "host:abc" leaves result null.
								Convert.ToUInt32(text4);
								flag = true;
							}
							catch
							{
							}
							if (flag)
							{
								result = new EndPoint
								{
									IPAddress = text3,
									Port = text4,
									Protocol = text
								};
							}
						}
						else
						{
							text3 = text2;
							// Without an explicit port, http gets 80 and https gets 443, so "host"
							// alone becomes http, host, 80.
							text4 = ((string.Compare(text, "http", ignoreCase: true) != 0) ? "443" : "80");
							result = new EndPoint
							{
								IPAddress = text3,
								Port = text4,
								Protocol = text
							};
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Settings are written as each step passes, so an exception in a later step leaves the
		/// earlier config values already assigned.
		/// </summary>
		public static void Decode(string activationKey)
		{
			ParseActivationKey(activationKey, out var agentActivationKey, out var endpoints, out var applianceId, out var applianceType, out var registrationToken);
			ValidateApplianceType(agentActivationKey, applianceType);
			ApplianceConfig.Instance.ApplianceID = ValidateAndGetApplianceId(agentActivationKey, applianceId);
			ValidateAndSetEndpoints(agentActivationKey, endpoints, ServerConfig.Instance);
			CredentialsConfig.Instance.RegistrationToken = ValidateAndGetRegistrationToken(agentActivationKey, registrationToken);
		}

		private static void ParseActivationKey(string activationKey, out string agentActivationKey, out string endpoints, out string applianceId, out string applianceType, out string registrationToken)
		{
			try
			{
				// Invalid Base64 is rethrown as a generic Exception carrying the raw key.
				agentActivationKey = Encoding.ASCII.GetString(Convert.FromBase64String(activationKey));
			}
			catch
			{
				throw new Exception("Unable to decode activation key: " + activationKey);
			}
			if (string.IsNullOrWhiteSpace(agentActivationKey))
			{
				throw new Exception("Decoded activation key is empty or blank.");
			}
			string[] array = agentActivationKey.Split('|');
			if (array.Length < 4 || array.Length > 5)
			{
				throw new Exception("Invalid format of activation key: " + agentActivationKey);
			}
			endpoints = array[0].Trim();
			applianceId = array[1].Trim();
			applianceType = array[2].Trim();
			registrationToken = array[3].Trim();
		}

		private static void ValidateApplianceType(string agentActivationKey, string applianceType)
		{
			if (string.IsNullOrWhiteSpace(applianceType))
			{
				throw new Exception("No appliance type is defined in the activation key: " + agentActivationKey);
			}
			// Exactly these three strings are accepted; the comparison is ordinal, after trimming
			// in ParseActivationKey.
			if (applianceType != "1" && applianceType != "8" && applianceType != "9")
			{
				throw new Exception("Invalid appliance type  " + applianceType + " is defined in activation key " + agentActivationKey);
			}
		}

		private static int ValidateAndGetApplianceId(string agentActivationKey, string applianceId)
		{
			if (string.IsNullOrWhiteSpace(applianceId))
			{
				throw new Exception("No appliance id is defined in the activation key: " + agentActivationKey);
			}
			try
			{
				// Non-numeric or out-of-range ids are rewrapped with the key text in the message.
				return Convert.ToInt32(applianceId);
			}
			catch
			{
				throw new Exception("Invalid appliance id  " + applianceId + " defined in the activation key: " + agentActivationKey);
			}
		}

		private static void ValidateAndSetEndpoints(string agentActivationKey, string endpoints, ServerConfig serverConfig)
		{
			if (string.IsNullOrWhiteSpace(endpoints))
			{
				throw new Exception("No endpoint defined in the activation key: " + agentActivationKey);
			}
			// The first entry is the primary server and must decode; the later entries are
			// backups.
			string[] array = endpoints.Split(',');
			if (array.Length == 0)
			{
				throw new Exception("No endpoint defined in the activation key: " + agentActivationKey);
			}
			EndPoint endPoint = DecodeEndPoint(array[0]);
			if (endPoint == null)
			{
				throw new Exception("Invalid endpoint " + array[0] + " defined in activation key: " + agentActivationKey);
			}
			serverConfig.ServerIP = endPoint.IPAddress;
			serverConfig.Protocol = endPoint.Protocol;
			serverConfig.Port = Convert.ToInt32(endPoint.Port);
			// Cleared first so the comma-joining below starts from an empty list.
			serverConfig.BackupServerIP = "";
			if (array.Length > 1)
			{
				for (int i = 1; i < array.Length; i++)
				{
					EndPoint endPoint2 = DecodeEndPoint(array[i]);
					if (endPoint2 != null)
					{
						if (serverConfig.BackupServerIP.Length > 0)
						{
							serverConfig.BackupServerIP += ",";
						}
						serverConfig.BackupServerIP += endPoint2.IPAddress;
					}
				}
			}
			// With no usable backups, the primary host doubles as the backup.
			if (serverConfig.BackupServerIP.Length == 0)
			{
				serverConfig.BackupServerIP = endPoint.IPAddress;
			}
		}

		private static string ValidateAndGetRegistrationToken(string agentActivationKey, string registrationToken)
		{
			if (string.IsNullOrWhiteSpace(registrationToken))
			{
				throw new Exception("No registration token is defined in the activation key: " + agentActivationKey);
			}
			return registrationToken;
		}
	}
}
