/*
 * Relays progress, log and status notifications to subscribers. OnProgress records any non-null
 * status message and raises it on the log event, then raises the progress event. OnLog raises only
 * the log event, and OnStatus passes a message and an exception on.
 */
using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Seldevel.Model;

namespace CoreLib
{
	public class PathEditor : ServerDictionary
	{
		public int Count
		{ get; set; }
		public System.Threading.Tasks.Task BatchTask
		{ get; set; }
		public event SelectionAttribute JoinDisk;
		public event SymbolConverter RemoveAspect;
		public event DriveInvoker Allocate;
		public event ResourceAttribute OrderStub;
		/// <summary>
		/// The setter is private and nothing here assigns it again, so once the source is cancelled
		/// it stays cancelled for this instance.
		/// </summary>
		public System.Threading.CancellationTokenSource CancelToken
		{ get; private set; } = new CancellationTokenSource();
		public string LastStatusMessage
		{ get; private set; }
		public void OnProgress( IProgressChangedEventArgs e )
		{
			if( e.StatusMessage != null )
			{
				LastStatusMessage = e.StatusMessage;
				RemoveAspect?.Invoke( e.StatusMessage );
			}
			JoinDisk?.Invoke( e );
		}
		public void OnLog( string message )
		{
			RemoveAspect?.Invoke( message );
		}
		public void OnStatus( string message, Exception ex )
		{
			Allocate?.Invoke( message, ex );
		}
	}
}
