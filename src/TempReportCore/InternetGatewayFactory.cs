/*
 * Connects to the MQTT broker named by Settings.CloudUrl and lets callers exchange
 * request/response messages with cloud gateways identified by MAC. A background connection thread
 * creates, connects and subscribes the client, retrying after failures, and EventPublished routes
 * what arrives: pings refresh the shared gateway table, public messages go to the prompt handler,
 * and private replies are parked in incomingMessages. A second thread prunes silent gateways every
 * 5 seconds. SendMessage picks a gateway from the table, publishes the payload with a CRC and
 * polls incomingMessages for the reply; both tables are locked on themselves.
 */
using System;
using System.Collections.Generic;
using uPLibrary.Networking.M2Mqtt;
using System.Threading;
using System.Diagnostics;
using uPLibrary.Networking.M2Mqtt.Messages;
using System.Security.Cryptography.X509Certificates;
using TempReport.API.PlugIns;

namespace TempReportCore
{
    class InternetGatewayFactory : TempReport.API.GatewayFactory
    {
		/// <summary>
		/// Generated once per process and used as the MQTT client ID and inside every private
		/// topic, so replies are addressed to it.
		/// </summary>
		private static string CloudClientID = Guid.NewGuid().ToString();
		private static string PrivateMessageTopic = "";
		private Thread connectionThread;
		private Thread managerThread;


		public class GatewayInfo
		{
			public string MacAddress { get; set; }
			public DateTime LastPing { get; set; }
		}
		public class IncomingMessage
		{
			public byte[] Data { get; set; }
			public DateTime Received { get; set; }
		}

		/// <summary>
		/// Both workers run for the life of the process as background threads, so they do not keep
		/// it alive.
		/// </summary>
		public InternetGatewayFactory(OnPromtMessageEventHandler promtHandler)
			: base(promtHandler)
        {
			connectionThread = new Thread(connectionThreadWorker);
			connectionThread.IsBackground = true;
			connectionThread.Start();

			managerThread = new Thread(ManagerWorker);
			managerThread.IsBackground = true;
			managerThread.Start();
		}
		/// <summary>
		/// Set by UsedCanceledNotification and cleared at the start of each SendMessage, ending its
		/// reply wait early.
		/// </summary>
		bool isCancelRequested;
		public override void UsedCanceledNotification()
		{
			isCancelRequested = true;
		}
		public override Type GetCurrentGatewayClass(string mac)
		{
			return typeof(InternetGatewayFactory);
		}
		/// <summary>
		/// Times the SendMessage reply wait; EventPublished restarts it while running when a
		/// message led by 0x04 arrives, which extends the 60-second window.
		/// </summary>
		private Stopwatch sw = new Stopwatch();
		private Dictionary<string, GatewayInfo> gateways = new Dictionary<string, GatewayInfo>();
		/// <summary>
		/// Private replies keyed by full topic; only the first per topic is kept until SendMessage
		/// takes it.
		/// </summary>
		private Dictionary<string, IncomingMessage> incomingMessages = new Dictionary<string, IncomingMessage>();

		public override IEnumerable<TempReport.API.RegisteredGatewayInfo> GetInfo()
		{
			foreach (var g in Database.getGateways())
			{
				TempReport.API.RegisteredGatewayInfo gatewayInfo = new TempReport.API.RegisteredGatewayInfo();
				gatewayInfo.Mac = g.MAC;

				if (string.IsNullOrEmpty(g.Name))
					gatewayInfo.Name = "(Cloud) " + g.MAC;
				else
					gatewayInfo.Name = "(Cloud) " + g.Name;

				gatewayInfo.Factory = this;
				yield return gatewayInfo;
			}
		}
		private void ManagerWorker()
		{
			while (true)
			{
				lock (gateways)
				{
					bool needToRecheck;
					// Removing inside a foreach invalidates the enumerator, so each removal breaks
					// out and the scan restarts until a pass removes nothing.
					do
					{
						needToRecheck = false;
						foreach (var kv in gateways)
						{
							var milliseconds = DateTime.UtcNow.Subtract(kv.Value.LastPing).TotalMilliseconds;
							// Stale after more than 60 s without a ping, or when the ping time
							// lies more than 5 minutes in the future.
							if (milliseconds > 60000 || milliseconds < -300000)
							{
								needToRecheck = true;
								gateways.Remove(kv.Key);
								break;
							}
						}
					} while (needToRecheck);
				}
				Thread.Sleep(5000);
			}
		}
		MqttClient clientSub;
		public void connectionThreadWorker()
		{
			while (true)
			{
				try
                {
					// One pass builds the client and a later pass connects and subscribes, so a
					// dropped connection is redone on the next loop.
					if (clientSub == null)
					{
						if (Settings.CloudUrl != null && Settings.CloudUrl.Length > 0) 
						{
							// An http URL is reduced to its host name, and Settings.CloudUrl
							// itself is rewritten with the result.
							if (Settings.CloudUrl.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
								try
								{
									var uri = new Uri(Settings.CloudUrl);
									Settings.CloudUrl = uri.Host.Trim();
								}  catch { }
				
							if (Settings.CloudUrl.EndsWith("/"))
								Settings.CloudUrl = Settings.CloudUrl.TrimEnd('/');

							var mqttServer = Settings.CloudUrl.Trim();
							PrivateMessageTopic = "zenlavo_cloud/private/" + CloudClientID;
							clientSub = new MqttClient(mqttServer);
							clientSub.MqttMsgPublishReceived += EventPublished;
						}
					}
					else if (!clientSub.IsConnected)
					{
						clientSub.Connect(CloudClientID);
						// Subscribes at QoS 2 to public broadcasts, gateway pings and replies on
						// this client's private topic.
						clientSub.Subscribe(new string[] {
								"zenlavo_cloud/public/+",
								"zenlavo_cloud/ping/+",
								PrivateMessageTopic + "/+" }, new byte[] { 2, 2, 2 });
					}

					Thread.Sleep(100);
				}
				catch
				{
					Thread.Sleep(1000);
				}
			}

		}
		void EventPublished(object sender, MqttMsgPublishEventArgs e)
		{
			try
			{
				if (e.Topic.StartsWith("zenlavo_cloud/ping/"))
				{
					// A ping carries a 64-bit count of seconds from a fixed UTC epoch, read in
					// machine byte order; other lengths are ignored.
					if (e.Message.Length == 8)
					{
						var l = BitConverter.ToInt64(e.Message, 0);
						DateTime lastPing = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(l);
						// Only a retained ping keeps its stored time; a live ping counts as
						// received now.
						if (!e.Retain)
							lastPing = DateTime.UtcNow;

						var mac = e.Topic.Substring("zenlavo_cloud/ping/".Length);
						lock (gateways)
						{
							if (gateways.ContainsKey(mac))
								gateways[mac].LastPing = lastPing;
							else
							{
								var g = new GatewayInfo();
								g.MacAddress = mac;
								g.LastPing = lastPing;
								gateways.Add(mac, g);
							}
						}
					}
				}
				else if (e.Topic.StartsWith("zenlavo_cloud/public/"))
				{
					if (e.Message != null && e.Message.Length > 0 && e.Message[0] == 0x04 && sw.IsRunning)
					{
						sw.Reset();
						sw.Start();
					}

					ProcessPublicMessage(e.Message, promtHandler);
				}
				else if (e.Topic.StartsWith(PrivateMessageTopic))
				{
					lock (incomingMessages)
					{

						if (e.Message != null && e.Message.Length > 0 && e.Message[0] == 0x04 && sw.IsRunning)
						{
							sw.Reset();
							sw.Start();
						}

						var m = new IncomingMessage();
						m.Data = e.Message;
						m.Received = DateTime.UtcNow;

						// A second reply on the same topic is dropped while the first is still
						// waiting.
						if (!incomingMessages.ContainsKey(e.Topic))
						incomingMessages.Add(e.Topic, m);
					}
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// Messages starting 0x1B 0x02 are unescaped and delivered only when the trailing
		/// big-endian CRC matches, e.g. decoded bytes ending 0x12 0x34 need a CRC of 0x1234 over
		/// all bytes before them; the handler still gets those two CRC bytes. Other messages are
		/// passed on unchanged.
		/// </summary>
		private void ProcessPublicMessage(byte[] message, OnPromtMessageEventHandler promtHandler)
		{
			if (promtHandler == null) return;
			if (message == null) return;
			if (message.Length < 2) return;

			if (message[0] == 0x1B && message[1] == 0x02)
			{
				var decodedMsg = DecodeMessage(message);
				if (decodedMsg == null || decodedMsg.Count < 2) return;
				var length = decodedMsg.Count;
				var calculatedCRC = CalculateCRC(decodedMsg, length - 2);

				var msgCRC = (UInt16)((decodedMsg[length - 2] << 8) + decodedMsg[length - 1]);

				if (msgCRC == calculatedCRC)
					promtHandler(decodedMsg);
			}
			else
			{
				promtHandler(new List<byte>(message));
			}
		}

		/// <summary>
		/// CRC-16 with polynomial 0x1021 and start value 0xFFFF, most significant bit first, over
		/// the first length bytes; a length of 0 returns 0xFFFF.
		/// </summary>
		public static ushort CalculateCRC(IList<byte> data, int length)
		{
			if (data == null) return 0;

			ushort crc = 0xFFFF;
			for (int i = 0; i < length; i++)
			{
				crc ^= (ushort)(data[i] << 8);
				for (int bit = 0; bit < 8; bit++)
					crc = ((crc & 0x8000) == 0x8000
						? (ushort)((crc << 1) ^ 0x1021)
						: (ushort)(crc << 1));
			}
			return crc;
		}
		/// <summary>
		/// Each 0x1B takes the next byte as a code that restarts the buffer, is skipped, or expands
		/// to one or two 0x1B or 0x2B bytes; an unknown code yields null. For example 1B 02 41 1B
		/// 04 42 decodes to 41 1B 42.
		/// </summary>
		private static List<byte> DecodeMessage(IList<byte> currentMessage)
		{
			var decodedMessage = new List<byte>();
			var enumerator = currentMessage.GetEnumerator();
			while (enumerator.MoveNext())
			{
				if (enumerator.Current == 0x1B)
				{
					enumerator.MoveNext();
					switch (enumerator.Current)
					{
						case 0x03:
							// do nothing. Just another EoT found
							break;
						case 0x02: // BoT found: Empty the buffer.
							decodedMessage.Clear();
							break;
						case 0x04: // escaped "ESC"
							decodedMessage.Add(0x1B);
							break;
						case 0x05: // escaped "ESC ESC"
							decodedMessage.Add(0x1B);
							decodedMessage.Add(0x1B);
							break;
						case 0x06: // escaped "+".

							decodedMessage.Add(0x2B);
							break;
						case 0x07: // escaped "++".
							decodedMessage.Add(0x2B);
							decodedMessage.Add(0x2B);
							break;
						default:
							return null;
					}
				}
				else
				{
					decodedMessage.Add(enumerator.Current);
				}
			}
			return decodedMessage;
		}
		/// <summary>
		/// Needs a connected client and the MAC in the gateway table, from which ManagerWorker
		/// removes entries after 60 s without a ping.
		/// </summary>
		public override bool IsAvailable(string mac)
		{
			if (clientSub == null) return false;
			if (!clientSub.IsConnected) return false;

			lock (gateways)
			{
				if (gateways.Count == 0) return false;
				GatewayInfo g = null;
				if (gateways.TryGetValue(mac, out g))
					if (g.LastPing.AddSeconds(60) > DateTime.UtcNow) return true;
				if (gateways.ContainsKey(mac)) return true;
				return false;
			}
		}
		/// <summary>
		/// Throws TimeoutException when the MAC is not tracked, and returns null when no reply
		/// arrives in time or the wait is cancelled.
		/// </summary>
		public override List<byte> SendMessage(string mac, List<byte> dataToSend)
		{
			isCancelRequested = false;
			GatewayInfo gatewayInfo = null;
			// choosing most fresh gateway
			lock (gateways)
			{
				// get the most fresh gateway
				foreach (var kv in gateways)
				{
					if (kv.Value.MacAddress.Equals(mac))
					{
						if (gatewayInfo == null)
							gatewayInfo = kv.Value;
						else if (kv.Value.LastPing > gatewayInfo.LastPing)
							gatewayInfo = kv.Value;
					}
				}
			}

			if (gatewayInfo == null)
				throw new TimeoutException("Cloud gateway not found.");

			// Requests go to private/MAC/client ID and replies return on the mirrored topic, which
			// the private subscription covers.
			var topic = "zenlavo_cloud/private/" + gatewayInfo.MacAddress + "/" + CloudClientID;
			lock (incomingMessages)
			{
				incomingMessages.Clear();
			}

			var size = dataToSend.Count;
			var dataToSendWithCrc = new byte[size + 2];
			dataToSend.CopyTo(dataToSendWithCrc);

			// Same CRC as CalculateCRC, appended high byte first as ProcessPublicMessage reads it.
			UInt16 crc = 0xFFFF;
			foreach (var b in dataToSend)
			{
				crc ^= (ushort)(b << 8);
				for (int bit = 0; bit < 8; bit++)
					crc = ((crc & 0x8000) == 0x8000
						? (ushort)((crc << 1) ^ 0x1021)
						: (ushort)(crc << 1));
			}
			dataToSendWithCrc[size] = (byte)((crc & 0xFF00) >> 8);
			dataToSendWithCrc[size + 1] = (byte)(crc & 0x00FF);

			clientSub.Publish(topic, dataToSendWithCrc, 2, false);
			var receivingTopic = "zenlavo_cloud/private/" + CloudClientID + "/" + gatewayInfo.MacAddress;

			sw.Reset();
			sw.Start();
			do
			{
				lock (incomingMessages)
				{
					if (incomingMessages.ContainsKey(receivingTopic))
					{
						var res = new List<byte>(incomingMessages[receivingTopic].Data);
						res.RemoveAt(0);


						incomingMessages.Remove(receivingTopic);
						return res;
					}
				}
				// Polls every 100 ms until a reply appears, the stopwatch passes 60 s, or the
				// cancel flag is set.
				Thread.Sleep(100);
			} while (sw.ElapsedMilliseconds <= 60000 && !isCancelRequested);
			sw.Stop();
			return null;
		}
	}
}
