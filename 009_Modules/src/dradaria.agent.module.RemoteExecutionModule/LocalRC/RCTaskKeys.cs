/*
 * Constant key names used to read values from a remote-control task's parameter table, plus the
 * separator used in lists of target IPs.
 */
using System;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC {
	class RCTaskKeys {
		public const char IP_SEPARATOR = ';'; //For ipv6, we can't use ,

		public const String KEY_TARGETIPS			= "TargetIPs";
		public const String KEY_UNIQUEID			= "UniqueID";
		public const String KEY_REMOTE_CONTROL_TASK_ID = "RemoteControlTaskId";

		public const String KEY_RCTCONNECT_SSHUSERNAME = "SshServerUsername";
		/// <summary>
		/// This has the same text as PRIVATEKEY_FILENAME, but the two are separate constants, so
		/// changing one does not change the other.
		/// </summary>
		public const String KEY_RCTCONNECT_PRIVATEKEY = "PrivateKey";
		public const String PRIVATEKEY_FILENAME = "PrivateKey";

		public const String KEY_RCTCONNECT_HOSTPORT = "HostPort";	//the local machine's port
		public const String KEY_RCTCONNECT_REMOTEPORT = "RemotePort";	//the target vnc or rdp port

		public const String KEY_RCTCONNECT_SSHSERVERIP = "SshServerIp4Address";
		public const String KEY_RCTCONNECT_TARGETIP = "TargetIp4Address";

		public const String KEY_REMOTE_EXECUTION_TASK_ID = "RemoteExecutionTaskID";

		public const String SSHPassword = "SSHPassword";
	}
}
