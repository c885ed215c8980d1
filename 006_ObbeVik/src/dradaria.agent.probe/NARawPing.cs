using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace dradaria.agent.probe {
	/// <summary>
	/// Sends one ICMP echo request over a raw IPv4 socket and reports whether any reply arrived.
	/// </summary>
	public class NARawPing {
		private static readonly dradaria.agent.framework.AgentLog Logger = new dradaria.agent.framework.AgentLog(log4net.LogManager.GetLogger(typeof(NARawPing)));
		public NARawPing () {
			if(Logger.IsDebugEnabled) {
				Logger.Debug("NARawPing ctor");
			}
		}
		/// <summary>
		/// Returns false on any SocketException, including a receive timeout; other exceptions
		/// propagate.
		/// </summary>
		public bool DoRawPing(IPAddress ipaddr) {
			bool retVal = false;
			Socket s = null;
			try {
				const int MINIMUM_PACKET_SIZE = 1024;

				byte[] data = new byte[MINIMUM_PACKET_SIZE];
				// Raw sockets usually need elevated privileges; if creation fails, the result is
				// false.
				s = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp);
				IPEndPoint destinationHost = new IPEndPoint (ipaddr, 0);
				EndPoint destinationHostEP = (EndPoint)destinationHost;
				int bytesRead = 0;
				// create the ICMP packet we want to send, containing an Echo REQUEST
				// frame.  DO NOT FORGET THE CHECKSUM!
				ICMP packet = new ICMP ();
				packet.Type = 0x08; 	// echo request
				packet.Code = 0x00; 	// must be zero
				packet.Checksum = 0x00;	// set chksum field to zero
				// Identifier and sequence are both 1, written in host byte order.
				Buffer.BlockCopy (BitConverter.GetBytes ((short)1), 0, packet.Message, 0, 2);
				Buffer.BlockCopy (BitConverter.GetBytes ((short)1), 0, packet.Message, 2, 2);
				data = Encoding.ASCII.GetBytes ("test packet");
				Buffer.BlockCopy (data, 0, packet.Message, 4, data.Length);
				packet.MessageSize = data.Length + 4;
				// Adds the 4 header bytes. For "test packet": 11 + 4 = 15 message bytes, 19 bytes
				// sent.
				int packetsize = packet.MessageSize + 4;

				// The checksum must be computed while the field is still zero, before it is
				// assigned.
				UInt16 chcksum = packet.getChecksum ();
				// assign the checksum number to the ICMP packet's class variable
				packet.Checksum = chcksum;
				s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 3000);
				int recv = s.SendTo (packet.getBytes (), packetsize, SocketFlags.None, destinationHost);
				data = new byte[MINIMUM_PACKET_SIZE];
				bytesRead =  s.ReceiveFrom (data, ref destinationHostEP);
				ICMP respPacket = new ICMP (data, bytesRead);
				if(Logger.IsDebugEnabled) {                     
					Logger.DebugFormat("{0} response from: {1}, Type {2}, Code: {3}", ipaddr.ToString(), destinationHostEP.ToString(), respPacket.Type, respPacket.Code);
				}
				int identifier = BitConverter.ToInt16(respPacket.Message, 0);
				int sequence = BitConverter.ToInt16 (respPacket.Message, 2);
				if(Logger.IsDebugEnabled) {                     
					Logger.DebugFormat("{0} Identifier: {1}, Sequence: {2}",     ipaddr.ToString(), identifier, sequence);
				}
				string respData = Encoding.ASCII.GetString (respPacket.Message, 4, respPacket.MessageSize - 4);
				if(Logger.IsDebugEnabled) {                     
					Logger.DebugFormat("{0} data: {1}",  ipaddr.ToString(), respData);
				}
				// Any received packet counts as success; its Type and Code are only logged.
				retVal = true;
				s.Close();
			}catch(SocketException se) {
				if(Logger.IsDebugEnabled) {
					Logger.DebugFormat("{0} NARawPing: {1} : {2}", ipaddr.ToString(), se.Message, se.SocketErrorCode);
				}
			} finally {			
				// close the socket if it was created and is still not closed.  We don't
				// want to eat up sockets by leaving these open after the check has been
				// completed.
				if (s != null) {
					s.Close();
				}
			}
			return retVal;
		}
	}
}
