using System;
using System.Runtime.InteropServices;
using System.Text;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// The agent's wrapper of Intel's IMR library (imrsdk.dll): IDE redirection of a boot image and a floppy image to an
    /// Intel AMT device. Where the library is missing (not Windows) the calls throw DllNotFoundException.
    /// </summary>
    public static class IDERWrapper
    {
        public enum IMRResult
        {
            IMR_SUCCEEDED = 0,
            IMR_ERROR = 1,
            IMR_INVALID_PARAMETER = 2,
            IMR_NOT_INITIALIZED = 3,
            IMR_CLIENT_NOT_FOUND = 7,
            IMR_EDIT_REQUIRED = 8,          // the client/session is already there: disconnect first
            IMR_CONNECTION_NOT_ESTABLISHED = 13,
            IMR_DEVICE_DISABLED = 22
        }

        private const string IMR_DLL = "imrsdk.dll";
        public const uint INVALID_CLIENT = 0xffffffff;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct ClientInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string ip;
            public int type;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct TCPSessionParams
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string user_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string user_pswd;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IDERTout
        {
            public ushort rx_timeout;
            public ushort tx_timeout;
            public ushort hb_interval;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IDERDeviceState
        {
            public int pri_default;
            public int pri_current;
            public int sec_default;
            public int sec_current;
        }

        [DllImport(IMR_DLL)] private static extern IMRResult IMR_Init(ref int version, string iniFile);
        [DllImport(IMR_DLL)] private static extern IMRResult IMR_AddClient(int type, string ip, IntPtr guid, ref uint clientId);
        [DllImport(IMR_DLL)] private static extern IMRResult IMR_RemoveClient(uint clientId);
        [DllImport(IMR_DLL)] private static extern IMRResult IMR_IDEROpenTCPSession(uint clientId, ref TCPSessionParams param, ref IDERTout tout, string driveName0, string driveName1);
        [DllImport(IMR_DLL)] private static extern IMRResult IMR_IDERCloseSession(uint clientId);
        [DllImport(IMR_DLL)] private static extern IMRResult IMR_IDERSetDeviceState(uint clientId, ref IDERDeviceState state, ref IDERDeviceState result);
        [DllImport(IMR_DLL)] private static extern IMRResult IMR_GetErrorStringLen(IMRResult res, ref int len);
        [DllImport(IMR_DLL)] private static extern IMRResult IMR_GetErrorString(IMRResult res, StringBuilder str);

        private const int CLI_TCP = 1;
        private const int IDER_ENABLE = 1, IDER_DISABLE = 2;
        private static bool initialized;

        private static void Init()
        {
            if (initialized) return;
            int version = 0;
            IMRResult result = IMR_Init(ref version, "imrsdk.ini");
            if (result != IMRResult.IMR_SUCCEEDED && result != IMRResult.IMR_EDIT_REQUIRED)
                throw new InvalidOperationException("IMR_Init failed: " + result);
            initialized = true;
        }

        /// <summary>Registers the device with the library; INVALID_CLIENT when it cannot.</summary>
        public static uint AddClient(string host)
        {
            Init();
            uint clientId = INVALID_CLIENT;
            IMRResult result = IMR_AddClient(CLI_TCP, host, IntPtr.Zero, ref clientId);
            return result == IMRResult.IMR_SUCCEEDED || result == IMRResult.IMR_EDIT_REQUIRED ? clientId : INVALID_CLIENT;
        }

        public static IMRResult RemoveClient(uint clientId)
        {
            return IMR_RemoveClient(clientId);
        }

        /// <summary>Opens the IDE-redirection session: drive 0 and drive 1 images (ISO/IMG paths or drive letters).</summary>
        public static IMRResult IDERConnect(uint clientId, string userName, string password, string drive0, string drive1, int timeout)
        {
            var param = new TCPSessionParams { user_name = userName, user_pswd = password };
            var tout = new IDERTout { rx_timeout = (ushort)timeout, tx_timeout = (ushort)timeout, hb_interval = (ushort)Math.Min(timeout, 5000) };
            return IMR_IDEROpenTCPSession(clientId, ref param, ref tout, drive0, drive1);
        }

        public static IMRResult IDERDisconnect(uint clientId)
        {
            return IMR_IDERCloseSession(clientId);
        }

        public static IMRResult SetDeviceStateToEnabled(uint clientId)
        {
            return SetDeviceState(clientId, IDER_ENABLE);
        }

        public static IMRResult SetDeviceStateToDisabled(uint clientId)
        {
            return SetDeviceState(clientId, IDER_DISABLE);
        }

        private static IMRResult SetDeviceState(uint clientId, int state)
        {
            var request = new IDERDeviceState { pri_default = state, pri_current = state, sec_default = state, sec_current = state };
            var result = new IDERDeviceState();
            return IMR_IDERSetDeviceState(clientId, ref request, ref result);
        }

        public static string GetErrorString(IMRResult code)
        {
            try
            {
                int length = 0;
                if (IMR_GetErrorStringLen(code, ref length) != IMRResult.IMR_SUCCEEDED || length <= 0) return code.ToString();
                var text = new StringBuilder(length + 1);
                return IMR_GetErrorString(code, text) == IMRResult.IMR_SUCCEEDED ? text.ToString() : code.ToString();
            }
            catch (Exception)
            {
                return code.ToString();
            }
        }
    }
}
