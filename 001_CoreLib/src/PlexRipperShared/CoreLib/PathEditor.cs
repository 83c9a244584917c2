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
		public event SelectionAttribute Progress;
		public event SymbolConverter Log;
		public event DriveInvoker Status;
		public event ResourceAttribute Change;
		public System.Threading.CancellationTokenSource CancelToken
		{ get; private set; } = new CancellationTokenSource();
		public string LastStatusMessage
		{ get; private set; }
		public void OnProgress( IProgressChangedEventArgs e )
		{
			if( e.StatusMessage != null )
			{
				LastStatusMessage = e.StatusMessage;
				Log?.Invoke( e.StatusMessage );
			}
			Progress?.Invoke( e );
		}
		public void OnLog( string message )
		{
			Log?.Invoke( message );
		}
		public void OnStatus( string message, Exception ex )
		{
			Status?.Invoke( message, ex );
		}
	}
}
