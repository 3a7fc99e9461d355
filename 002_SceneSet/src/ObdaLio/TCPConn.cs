/*
 * Sends text commands over TCP to one or more devices and matches their replies back to the
 * commands. SendMessage queues a command on a fast or slow queue; a send thread writes it framed
 * as ">command#", moves it to the expected-reply list, polls sockets for replies and retries or
 * times out old ones. Matched replies go on a reply queue that a second thread hands to the
 * caller's delegate. Three mutexes guard the send-side queues, the reply queue and the per-address
 * client maps, and Dispose nulls the queues, which is why most methods check for null.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace ObdaLio
{
	/// <summary>
	/// Pairs a sent command with its reply text and outcome on its way to the reply thread.
	/// </summary>
	internal class Reply
	{
		public TargetedMessage targetedMessage;
		public string data;
		public TargetedMessage.MessageError success;

		public Reply(TargetedMessage TargetedMessage, string Data, TargetedMessage.MessageError Success)
		{
			targetedMessage = TargetedMessage;
			data = Data;
			success = Success;
		}
	}

	public class TCPConn : IDisposable
	{
		/// <summary>
		/// Seconds a sent command may wait for a reply before ExpireOld retries it or reports a
		/// timeout.
		/// </summary>
		const double MESSAGE_TIMEOUT_IN_SECONDS = 20;
		const int MESSAGE_MAXIMUM_RETRY_COUNT = 10;

		bool iAmAlive;
		/// <summary>
		/// When set, the connection stops after the first reply data arrives, after a command is
		/// dropped for send errors, or after a command expires.
		/// </summary>
		bool oneShot;
		TCPReplyDelegate tcpReplyDelegate;
		Thread sendThread = null;
		Thread replyThread = null;
		int receivedMessages;
		int sentMessages;
		/// <summary>
		/// Queue sizes recorded by PeriodicTrace.
		/// </summary>
		int prevfQ, prevsQ, preveQ, prevrQ;
		Queue<TargetedMessage> slowQueue = new Queue<TargetedMessage>();
		Queue<TargetedMessage> fastQueue = new Queue<TargetedMessage>();
		Queue<Reply> replyQueue = new Queue<Reply>();
		/// <summary>
		/// Commands written to a socket and still awaiting a reply; sendQueueMutex guards it
		/// together with both send queues.
		/// </summary>
		List<TargetedMessage> expectedReplyQueue = new List<TargetedMessage>();
		Mutex sendQueueMutex = new Mutex();
		Mutex replyQueueMutex = new Mutex();
		/// <summary>
		/// Set when a priority command is queued or on dispose, waking the send loop before its
		/// timed wait ends.
		/// </summary>
		AutoResetEvent dataSendEvent = new AutoResetEvent(false);
		AutoResetEvent replyEvent = new AutoResetEvent(false);
		Dictionary<IPAddress, TcpClient> ip2tcp = new Dictionary<IPAddress, TcpClient>();
		/// <summary>
		/// Last time each address's client was fetched; GetClient reconnects if the gap exceeds 25
		/// seconds.
		/// </summary>
		Dictionary<IPAddress, DateTime> ip2tcpDateTime = new Dictionary<IPAddress, DateTime>();
		Mutex ip2tcpMutex = new Mutex();
		/// <summary>
		/// Rotating list of addresses that RecvData polls, rebuilt from the expected-reply list
		/// when empty and used only on the send thread.
		/// </summary>
		List<IPAddress> ListOfIPAddresses = new List<IPAddress>();
		Random rnd = new Random();

		/// <summary>
		/// The first address is registered with no client; a connection is opened lazily on first
		/// send.
		/// </summary>
		public TCPConn(IPAddress IPAddress, TCPReplyDelegate TCPReplyDelegate, bool OneShot)
		{
			oneShot = OneShot;
			ip2tcp.Add(IPAddress, null);
			tcpReplyDelegate = TCPReplyDelegate;
			sendThread = new Thread(new ThreadStart(SendMessages));
			replyThread = new Thread(new ThreadStart(ProcessReplies));
			iAmAlive = true;
			sendThread.Start();
			replyThread.Start();
		}

		/// <summary>
		/// Clears iAmAlive first so both thread loops end after their current pass, then clears and
		/// nulls the send queues under their lock.
		/// </summary>
		public void Dispose()
		{
			bool wasAlive = iAmAlive;
			iAmAlive = false;
			sendQueueMutex.WaitOne();
			if (fastQueue != null)
			{
				fastQueue.Clear();
				fastQueue = null;
			}
			if (expectedReplyQueue != null)
			{
				expectedReplyQueue.Clear();
				expectedReplyQueue = null;
			}
			if (slowQueue != null)
			{
				slowQueue.Clear();
				slowQueue = null;
			}
			sendQueueMutex.ReleaseMutex();
			if (sendThread != null)
			{
				// If the connection was alive, waking the send thread lets it leave its loop and
				// disconnect itself; otherwise this thread disconnects directly.
				if (wasAlive)
				{
					dataSendEvent.Set();
				}
				else
				{
					Disconnect();
				}
				sendThread.Join(20000);
			}

			// The reply queue is torn down only after the send thread has had up to 20 seconds to
			// finish.
			replyQueueMutex.WaitOne();
			replyQueue.Clear();
			replyQueue = null;
			replyQueueMutex.ReleaseMutex();
			if (replyThread != null)
			{
				replyEvent?.Set();
				replyThread.Join(20000);
			}
		}

		/// <summary>
		/// Creates or reuses the client for the address and connects to port 50000, waiting at most
		/// 5 seconds. Any failure, including the timeout, returns null. The map lock is held during
		/// the attempt, so other map users can block for that long.
		/// </summary>
		public TcpClient Connect(IPAddress IPAddress)
		{
			TcpClient tcpClient = null;
			if (IPAddress == null)
			{
				return null;
			}

			ip2tcpMutex.WaitOne();
			try
			{
				ip2tcp.TryGetValue(IPAddress, out tcpClient);
				if (tcpClient == null)
				{
					tcpClient = new TcpClient();
					ip2tcp[IPAddress] = tcpClient;
				}
				if (tcpClient != null)
				{
					tcpClient.ReceiveBufferSize = 65535;
					tcpClient.SendBufferSize = 65535;
					tcpClient.ReceiveTimeout = 5000;

					IAsyncResult result = tcpClient.BeginConnect(IPAddress, 50000, null, null);
					System.Threading.WaitHandle waitHandle = result.AsyncWaitHandle;

					try
					{
						if (!result.AsyncWaitHandle.WaitOne(5000, false))
						{
							tcpClient.Close();
							throw new TimeoutException("Connection timed out");
						}

					}
					finally
					{
						tcpClient.EndConnect(result);
						waitHandle.Close();
					}
				}
			}
			catch (Exception)
			{
				tcpClient = null;
			}
			ip2tcpMutex.ReleaseMutex();
			return tcpClient;
		}

		internal int GetReplyQueueLength()
		{
			if (replyQueue != null)
			{
				return replyQueue.Count;
			}
			else
			{
				return 0;
			}
		}

		/// <summary>
		/// Returns null when the queue is empty or already disposed, which ends the reply thread's
		/// inner loop.
		/// </summary>
		Reply DequeueReply()
		{
			Reply reply = null;
			replyQueueMutex.WaitOne();
			if (replyQueue != null)
			{
				if (replyQueue.Count > 0)
				{
					reply = replyQueue.Dequeue();
				}
			}
			replyQueueMutex.ReleaseMutex();
			return reply;
		}

		/// <summary>
		/// Each signal drains every queued reply, so a signal raised while the delegate runs is
		/// still handled.
		/// </summary>
		void ProcessReplies()
		{
			while (iAmAlive)
			{
				replyEvent.WaitOne();
				Reply replyInfo;
				while ((replyInfo = DequeueReply()) != null)
				{
					DateTime start = DateTime.Now;
					tcpReplyDelegate(replyInfo.targetedMessage, replyInfo.data, replyInfo.success);
					var seconds = (DateTime.Now - start).TotalSeconds;
				}
			}
		}

		/// <summary>
		/// Each pass sends, receives and then expires old commands, so sending, receiving and
		/// retries all run on this one thread. When the loop ends, every socket is closed.
		/// </summary>
		void SendMessages()
		{
			while (iAmAlive)
			{
				var replyCount = replyQueue == null ? 0 : replyQueue.Count;
				// Waits 250 ms, or 2 s when more than 1000 replies are backlogged, so sending
				// slows down while the delegate falls behind.
				dataSendEvent.WaitOne(replyCount > 1000 ? 2000 : 250);
				var fCount = fastQueue == null ? 0 : fastQueue.Count;
				var slCount = slowQueue == null ? 0 : slowQueue.Count;
				var sendQueueLength = fCount + slCount;
				var recvQueueLength = expectedReplyQueue == null ? 0 : expectedReplyQueue.Count;
				// True when more commands are queued than are awaiting replies; the pass then
				// favours sending over receiving.
				bool inSendRecvBacklog = sendQueueLength > recvQueueLength;

				bool moreToDo = SendData();

				if (inSendRecvBacklog)
				{
					// Sends about half the backlog more; for example, 6 queued gives one send plus
					// three loop sends (6, 4, 2), stopping early if a send fails.
					while (moreToDo && sendQueueLength > 0)
					{
						moreToDo = SendData();
						sendQueueLength -= 2;
					}
				}
				RecvData();
				// Otherwise reads about half the outstanding replies; for example, 5 awaiting
				// gives one read plus three more (5, 3, 1).
				if (!inSendRecvBacklog)
				{
					while (recvQueueLength > 0)
					{
						RecvData();
						recvQueueLength -= 2;
					}
				}

				ExpireOld();
			}
			Disconnect();
		}
		/// <summary>
		/// Sends the command at the head of the fast queue, or else the slow queue. A failed write
		/// counts a send error and leaves the command queued for another try. Returns true only
		/// when a write succeeded.
		/// </summary>
		bool SendData()
		{
			bool ret = false;
			TargetedMessage message = PeekMessage();

			if (message != null)
			{
				message.txTime = DateTime.Now;
				TcpClient tcpClient = GetClient(message.ipaddress);

				if (tcpClient != null)
				{
					try
					{

						ASCIIEncoding asciiEncoding = new ASCIIEncoding();
						string toSend = ">" + message.message + "#";
						byte[] byteArray = asciiEncoding.GetBytes(toSend);

						tcpClient.GetStream().Write(byteArray, 0, byteArray.Length);

						// The command leaves the send queue only after a successful write, and
						// then waits for its reply.
						SwapQueues(message);

						ret = true;
					}
					catch (Exception)
					{
						message.commsNoSendErrors += 1;
						Disconnect(message.ipaddress);
					}
				}
				else
				{
					message.commsNoSendErrors += 1;
				}
			}

			return ret;
		}
		/// <summary>
		/// Moves a sent command to the expected-reply list and removes the head of the queue its
		/// priority picks. This matches what PeekMessage returned, because only the send thread
		/// removes from these queues and priority only changes on that thread.
		/// </summary>
		void SwapQueues(TargetedMessage targetedMessage)
		{
			sendQueueMutex.WaitOne();
			if (expectedReplyQueue != null)
			{
				expectedReplyQueue.Add(targetedMessage);
			}
			if (targetedMessage.priority)
			{
				if (fastQueue != null && fastQueue.Count > 0)
				{
					fastQueue.Dequeue();
				}
			}
			else
			{
				if (slowQueue != null && slowQueue.Count > 0)
				{
					slowQueue.Dequeue();
				}
			}
			sendQueueMutex.ReleaseMutex();
		}
		/// <summary>
		/// Fast queue first; a head with too many send errors is dropped and reported, and the slow
		/// queue is then tried.
		/// </summary>
		TargetedMessage PeekMessage()
		{
			TargetedMessage targetedMessage = null;
			sendQueueMutex.WaitOne();
			if (fastQueue != null && fastQueue.Count > 0)
			{
				targetedMessage = fastQueue.Peek();
				if (ExcessiveCommsErrors(targetedMessage))
				{
					fastQueue.Dequeue();
					targetedMessage = null;
				}
			}
			if (targetedMessage == null)
			{
				if (slowQueue != null && slowQueue.Count > 0)
				{
					targetedMessage = slowQueue.Peek();
					if (ExcessiveCommsErrors(targetedMessage))
					{
						slowQueue.Dequeue();
						targetedMessage = null;
					}
				}
			}
			sendQueueMutex.ReleaseMutex();
			return targetedMessage;
		}

		/// <summary>
		/// The fifth send failure drops a command, except for loopback ones, and reports it to the
		/// delegate as a TCPError on the send thread.
		/// </summary>
		bool ExcessiveCommsErrors(TargetedMessage targetedMessage)
		{
			if (targetedMessage != null)
			{
				if (targetedMessage.commsNoSendErrors > 4)
				{
					if (!targetedMessage.ipaddress.Equals(IPAddress.Loopback))
					{
						if (oneShot)
						{
							iAmAlive = false;
						}
						tcpReplyDelegate(targetedMessage, "Excessive Comms Errors", TargetedMessage.MessageError.TCPError);
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Polls one address per call. An address stays at the head of the rotation while it has
		/// data and moves off when it has none or fails. Returns whether any replies are still
		/// awaited.
		/// </summary>
		bool RecvData()
		{
			if (expectedReplyQueue == null)
			{
				return false;
			}
			IPAddress lookOnIPaddress = IPAddress.None;
			sendQueueMutex.WaitOne();
			if (expectedReplyQueue != null)
			{
				if (expectedReplyQueue.Count > 0)
				{
					if (ListOfIPAddresses.Count() == 0)
					{
						ListOfIPAddresses =
							(from mess in expectedReplyQueue
							 select mess.ipaddress).Distinct().ToList();
					}
					lookOnIPaddress = ListOfIPAddresses.ElementAt(0);
				}
			}
			sendQueueMutex.ReleaseMutex();
			if (lookOnIPaddress == IPAddress.None)
			{
				return false;
			}
			TcpClient tcpClient = GetClient(lookOnIPaddress);
			try
			{
				if (tcpClient != null)
				{
					NetworkStream networkStream = tcpClient.GetStream();
					if (networkStream.DataAvailable)
					{
						if (oneShot)
						{
							iAmAlive = false;
						}

						Byte[] recvIntoBytes = new Byte[4096];
						string BigString = "";

						// Reads until the text ends with '#', so a reply split across several
						// reads is joined; a closed stream throws and disconnects.
						while (!BigString.EndsWith("#"))
						{
							int bytesRecv = networkStream.Read(recvIntoBytes, 0, recvIntoBytes.Length);
							if (bytesRecv <= 0)
							{
								throw new System.IO.EndOfStreamException("Connection closed before reply was complete");
							}
							string recvString = Encoding.ASCII.GetString(recvIntoBytes, 0, bytesRecv);
							BigString += recvString;
						}

						// Each '$' whose '=' comes before the next '#' has the span from '$' to
						// '=' replaced by a comma; for example, "?A$x=1#" becomes "?A,1#".
						int dollaPos = BigString.IndexOf('$');
						while (dollaPos >= 0)
						{
							int equalsPos = BigString.IndexOf('=', dollaPos);
							if (equalsPos >= 0 && equalsPos < BigString.IndexOf('#', dollaPos))
							{
								BigString = BigString.Substring(0, dollaPos) + "," + BigString.Substring(equalsPos + 1);
							}
							dollaPos = BigString.IndexOf('$', dollaPos + 1);
						}

						// Each '#'-terminated part is "marker command=value"; for example,
						// "?CMD=42" gives command "CMD", value "42" and Success, while a leading
						// '!' gives ObdaLioError.
						var replies = BigString.Split(new char[] { '#' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (var reply in replies)
						{
							var buffer = reply.Split(new char[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
							if (buffer.Count() > 0)
							{
								string msg = buffer[0];
								TargetedMessage.MessageError success = TargetedMessage.MessageError.Success;
								if (msg.Length > 0)
								{
									if (msg[0] == '?')
									{
										success = TargetedMessage.MessageError.Success;
									}

									if (msg[0] == '!')
									{
										success = TargetedMessage.MessageError.ObdaLioError;
									}

									// The first character is always removed, whatever it is, so
									// the command text can be compared with the one that was sent.
									msg = msg.Remove(0, 1);

									string callback = "";
									if (buffer.Count() > 1)
									{
										callback = buffer[1];
									}
									TargetedMessage targetedMessage = null;
									// Matches the first awaiting command with the same text and
									// address, so duplicate commands to one device are answered in
									// send order.
									sendQueueMutex.WaitOne();
									if (expectedReplyQueue != null)
									{
										foreach (var mess in expectedReplyQueue)
										{
											if (msg.Equals(mess.message) && lookOnIPaddress.Equals(mess.ipaddress))
											{
												targetedMessage = mess;
												break;
											}
										}
									}
									sendQueueMutex.ReleaseMutex();
									if (targetedMessage != null)
									{
										receivedMessages++;

										targetedMessage.rxTime = DateTime.Now;
										try
										{
											EnqueueReply(new Reply(targetedMessage, callback, success));
										}
										catch (Exception)
										{
											Disconnect(lookOnIPaddress);
										}

										sendQueueMutex.WaitOne();
										if (expectedReplyQueue != null)
										{
											expectedReplyQueue.Remove(targetedMessage);
										}
										sendQueueMutex.ReleaseMutex();
									}
								}
							}
						}
					}
					else
					{
						// No data yet: rotate to the next address on the next call.
						ListOfIPAddresses.RemoveAt(0);
					}
				}
				else
				{
					ListOfIPAddresses.RemoveAt(0);
				}
			}
			catch (Exception)
			{
				Disconnect(lookOnIPaddress);
				ListOfIPAddresses.RemoveAt(0);
			}
			int queueCount = 0;
			sendQueueMutex.WaitOne();
			if (expectedReplyQueue != null)
			{
				queueCount = expectedReplyQueue.Count;
			}
			sendQueueMutex.ReleaseMutex();

			return (queueCount > 0);
		}

		/// <summary>
		/// Handles one expired command per scan, because the list can't change during its foreach;
		/// the loop rescans until none is older than the timeout. A retry disconnects the address
		/// and requeues the command, unless its nonzero time-to-live has run out since submission
		/// or it has been retried 10 times; either of those reports Timeout.
		/// </summary>
		bool ExpireOld()
		{
			TargetedMessage targetedMessage = null;

			do
			{
				targetedMessage = null;
				sendQueueMutex.WaitOne();
				if (expectedReplyQueue != null)
				{
					foreach (var targmess in expectedReplyQueue)
					{
						if ((DateTime.Now - targmess.txTime).TotalSeconds > MESSAGE_TIMEOUT_IN_SECONDS)
						{
							targetedMessage = targmess;
							break;
						}
					}
				}
				sendQueueMutex.ReleaseMutex();
				if (targetedMessage != null)
				{
					if (iAmAlive)
					{
						bool retry = true;
						Disconnect(targetedMessage.ipaddress);

						TimeSpan time = DateTime.Now - targetedMessage.submitTime;
						if (targetedMessage.timeToLive.Ticks != 0 && time > targetedMessage.timeToLive)
						{
							retry = false;
						}

						if (targetedMessage.retryCount >= MESSAGE_MAXIMUM_RETRY_COUNT)
						{
							retry = false;
						}

						if (retry)
						{
							// Retries of commands with no time-to-live move to the fast queue so
							// they go ahead of new slow traffic.
							if (targetedMessage.timeToLive.Ticks == 0)
							{
								targetedMessage.priority = true;
							}
							targetedMessage.retryCount++;
							EnqueueMessage(targetedMessage);
						}
						else
						{
							EnqueueReply(new Reply(targetedMessage, "", TargetedMessage.MessageError.Timeout));
						}
					}
					sendQueueMutex.WaitOne();
					if (expectedReplyQueue != null)
					{
						expectedReplyQueue.Remove(targetedMessage);
					}
					sendQueueMutex.ReleaseMutex();
					if (oneShot)
					{
						iAmAlive = false;
					}
				}
			} while (targetedMessage != null);

			return true;
		}

		/// <summary>
		/// The reply thread is woken even when nothing was queued.
		/// </summary>
		void EnqueueReply(Reply reply)
		{
			replyQueueMutex.WaitOne();
			if (replyThread != null)
			{
				replyQueue.Enqueue(reply);
			}
			replyQueueMutex.ReleaseMutex();
			replyEvent.Set();
		}

		/// <summary>
		/// Closes every client and empties the map, removing all known addresses.
		/// </summary>
		public void Disconnect()
		{
			ip2tcpMutex.WaitOne();
			foreach (var elem in ip2tcp)
			{
				TcpClient tcpClient = elem.Value;
				if (tcpClient != null)
				{
					try
					{
						NetworkStream networkStream = tcpClient.GetStream();
						tcpClient.Close();
						networkStream.Close();
					}
					catch (Exception)
					{
						tcpClient.Close();
					}
				}
			}
			ip2tcp.Clear();
			ip2tcpMutex.ReleaseMutex();
		}

		void Disconnect(IPAddress IPAddress)
		{
			ip2tcpMutex.WaitOne();

			ip2tcp.TryGetValue(IPAddress, out TcpClient tcpClient);
			if (tcpClient != null)
			{
				try
				{
					NetworkStream networkStream = tcpClient.GetStream();
					tcpClient.Client.Shutdown(SocketShutdown.Both);
					tcpClient.Close();
					networkStream.Close();
				}
				catch (Exception)
				{
					tcpClient.Close();
				}
			}

			// The address key stays, with no client, so it can still be chosen and reconnected
			// later.
			ip2tcp[IPAddress] = null;

			ip2tcpMutex.ReleaseMutex();
		}
		/// <summary>
		/// Only priority commands wake the send thread at once; slow ones wait for the next timed
		/// pass.
		/// </summary>
		void EnqueueMessage(TargetedMessage message)
		{
			if (iAmAlive)
			{
				sendQueueMutex.WaitOne();
				if (message.priority)
				{
					if (fastQueue != null)
					{
						fastQueue.Enqueue(message);
						dataSendEvent.Set();
					}
				}
				else
				{
					if (slowQueue != null)
					{
						slowQueue.Enqueue(message);
					}
				}
				sendQueueMutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Ignored once the connection is shut down. With no address given, picks one of the known
		/// addresses at random.
		/// </summary>
		internal void SendMessage(Object sender, string Message, Object userObject, bool priority, IPAddress IPAddress, TimeSpan ts)
		{
			if (!iAmAlive)
			{
				return;
			}

			var mess = new TargetedMessage();
			if (IPAddress == null)
			{
				ip2tcpMutex.WaitOne();
				int ran = rnd.Next(ip2tcp.Count);
				mess.ipaddress = ip2tcp.Keys.ElementAt(ran);
				ip2tcpMutex.ReleaseMutex();
			}
			else
			{
				mess.ipaddress = IPAddress;
			}
			mess.message = Message;
			mess.userObject = userObject;
			mess.sender = sender;
			mess.priority = priority;
			mess.timeToLive = ts;
			mess.submitTime = DateTime.Now;
			sentMessages += 1;
			EnqueueMessage(mess);
		}

		/// <summary>
		/// Reads each queue size under its lock and stores it in the prev fields.
		/// </summary>
		internal void PeriodicTrace()
		{
			int fCount = 0;
			int slCount = 0;
			int eCount = 0;
			int rCount = 0;

			sendQueueMutex.WaitOne();
			if (fastQueue != null)
			{
				fCount = fastQueue.Count;
			}
			if (slowQueue != null)
			{
				slCount = slowQueue.Count;
			}
			if (expectedReplyQueue != null)
			{
				eCount = expectedReplyQueue.Count;
			}
			sendQueueMutex.ReleaseMutex();
			replyQueueMutex.WaitOne();
			if (replyThread != null)
			{
				rCount = replyQueue.Count;
			}
			replyQueueMutex.ReleaseMutex();

			prevfQ = fCount;
			prevsQ = slCount;
			preveQ = eCount;
			prevrQ = rCount;
		}

		/// <summary>
		/// Updates the last-use time on every call, then drops a client that is disconnected or
		/// idle over 25 seconds and reconnects. On an address's first use, any existing client is
		/// replaced.
		/// </summary>
		private TcpClient GetClient(IPAddress ipAddress)
		{
			TcpClient tcpClient;
			bool needsReconnect = false;
			ip2tcpMutex.WaitOne();
			ip2tcp.TryGetValue(ipAddress, out tcpClient);
			if (ip2tcpDateTime.TryGetValue(ipAddress, out DateTime lastTimeUsed))
			{
				needsReconnect = (DateTime.Now - lastTimeUsed).TotalSeconds > 25;
			}
			else
			{
				needsReconnect = true;
			}
			ip2tcpDateTime[ipAddress] = DateTime.Now;
			ip2tcpMutex.ReleaseMutex();
			if (tcpClient != null && (!tcpClient.Connected || needsReconnect))
			{
				Disconnect(ipAddress);
				tcpClient = null;
			}
			if (tcpClient == null)
			{
				tcpClient = Connect(ipAddress);
			}
			return tcpClient;
		}

		/// <summary>
		/// Adding an address already present does nothing.
		/// </summary>
		internal void AddIP(IPAddress ipAddress)
		{
			if (ip2tcp.ContainsKey(ipAddress))
			{
				return;
			}
			ip2tcpMutex.WaitOne();
			ip2tcp.Add(ipAddress, null);
			ip2tcpMutex.ReleaseMutex();
			string msg = $"TCPCon now has {ip2tcp.Count} IPs:";
		}
	}
}
