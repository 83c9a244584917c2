/*
 * Holds caller-set callbacks for finished packet results and engine exceptions.
 */
using System;
using Seldevel.PacketGenerator;

namespace CoreLib
{
	public class ServerSerializer
	{
		public ServerSerializer ()
		{
		}

		public Action<PacketInformation> PacketResponseCallback { get; set; }

		public Action<Exception> EngineContextExceptionCallback { get; set; }
	}
}
