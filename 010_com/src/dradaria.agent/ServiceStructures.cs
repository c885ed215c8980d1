/*
 * Declares seven 32-bit service status fields, kept in declaration order for passing to native
 * code.
 */
using System;
using System.Runtime.InteropServices;

namespace dradaria.agent
{
	[StructLayout(LayoutKind.Sequential)]
	public struct SERVICE_STATUS
	{
		public Int32 serviceType;
		public Int32 currentState;
		public Int32 controlsAccepted;
		public Int32 win32ExitCode;
		public Int32 serviceSpecificExitCode;
		public Int32 checkPoint;
		public Int32 waitHint;
	};

}
