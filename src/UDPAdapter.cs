using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace DRARIZO.UI
{
	public class UDPAdapter
	{
		#region Public methods

		public UDPAdapter(int throttleIntervall, DispatchMethodHandler dispatcher = null)
		{
			Dispatcher = dispatcher;
			TRXStacks = new ObservableCollection<TRXStack>();
			ThrottleIntervall = throttleIntervall;
		}

		/// <summary>
		/// Collection of possible Master Controllers detected on the network
		/// </summary>
		public ObservableCollection<TRXStack> TRXStacks
		{
			get { return trxStacks; }
			private set { trxStacks = value; }
		}

		public TRXStack this[IPAddress address]
		{
			get 
			{
				// Linear search by address equality; returns null when no stack matches. Locked,
				// since the receive thread searches while the UI thread adds and removes.
				lock (TRXStacks)
					foreach (var item in TRXStacks)
						if (item.Address.Equals(address)) return item;
				return null;
			}
		}

		public TRXStack AddTRX(IPAddress address)
		{
			var trx = this[address];
			// An address already present returns its existing stack, so each address appears at
			// most once.
			if (trx != null) return trx;

			var trxData = new TRXStack(this, address, ThrottleIntervall);
			lock (TRXStacks) TRXStacks.Add(trxData);
			return trxData;
		}

		public void RemoveTRX(TRXStack stack)
		{
			if (stack == null) return;
			lock (TRXStacks) TRXStacks.Remove(stack);
		}

		private void OnReceive(IAsyncResult ar)
		{
			// Placeholder only; EndReceive overwrites it with the sender's address.
			var endPoint = new IPEndPoint(IPAddress.None, 0);
			var udpClient = (UdpClient)ar.AsyncState;
			if (udpClient == null) return;
			try
			{
				// Only EndReceive holds the lock: the dispatch may wait for the UI thread, which
				// sends under the same lock, and BeginReceive may run the next OnReceive at once.
				byte[] data;
				lock (udpClient) data = udpClient.EndReceive(ar, ref endPoint);
				// Datagrams from addresses with no registered stack are dropped, but receiving
				// continues.
				var stack = this[endPoint.Address];
				if (stack != null)
				{
					// reset the timer
					stack.DataReceived.Set();

					// dispatch the received command
					if (Dispatcher == null)
						stack.DispatchMessage(data);
					else
					{
						var dispatchMethod = new Action<byte[]>(stack.DispatchMessage);
						// Invoke hands the message to the dispatcher, so stack handlers can
						// run on the UI thread.
						Dispatcher.Invoke(dispatchMethod, new object[] { data });
					}
				}

				// Receiving is re-armed only after a datagram is handled, so exactly one
				// receive is pending at a time and a slow dispatch delays the next read.
				udpClient.BeginReceive(OnReceive, udpClient);
			}
			catch (ObjectDisposedException) { /* ignore because the client was closed */ }
			catch (Exception ex)
			{
				Tracer.TraceEvent(TraceEventType.Error, 0, "Failed to read received message");
				Tracer.TraceEvent(TraceEventType.Error, 0, ex.Message);

				try
				{
					// try to re-establish the connection
					udpClient.BeginReceive(OnReceive, udpClient);
				}
				catch (Exception exx)
				{
					Tracer.TraceEvent(TraceEventType.Error, 0, "Failed to restart message receiving");
					Tracer.TraceEvent(TraceEventType.Error, 0, exx.Message);

					try
					{
						// clean-up
						UdpClient.Close();
					}
					catch {/* ignore */}
					UdpClient = null;
				}
			}
		}

		public void SendAll(IPEndPoint endPoint, byte[] data, int length)
		{
			if (length == 0) return;

			try
			{
				// lazy initialization
				if (UdpClient == null)
				{
					// The socket is created on the first send, so nothing is received before
					// something has been sent; the fixed local port lets stacks reply to a known
					// port.
					UdpClient = new UdpClient(50115);
					Tracer.TraceInformation("Listening at Port {0}", 50115);
					UdpClient.BeginReceive(OnReceive, UdpClient);
				}

				// send the data in a thread-safe way
				lock (UdpClient)
					UdpClient.Send(data, length, endPoint);
			}
			catch
			{
				// Any send failure closes and discards the client, freeing its port, so the next
				// call builds a new one; the exception still reaches the caller.
				if (UdpClient != null) UdpClient.Close();
				UdpClient = null;
				throw;
			}
		}

		private UdpClient UdpClient;

		#endregion

		#region Private fields

		private readonly DispatchMethodHandler Dispatcher;

		private int ThrottleIntervall;

		private ObservableCollection<TRXStack> trxStacks;
		#endregion

		/// <summary>
		/// static instance of the trace source to use for all output
		/// </summary>
		private static TraceSource Tracer = new TraceSource("TRX");
	}
}
