/*
 * Handles all traffic between the application and a data-logger gateway and the RF nodes behind
 * it, and decodes the unsolicited messages the gateway pushes. The typed sendMessage overloads go
 * through _sendMessage<T>, which calls the locked _sendMessage. That method frames the request,
 * passes it to the selected factory through SendToDevice, and turns the answer's status byte into
 * exceptions. sendMessageToNode wraps this path in a retry loop that wakes the node, raises
 * transmit power and gives up after repeated failures. port_OnPromtMessage is registered with the
 * gateway factories; it updates node records, stores data-log pages, keeps the shared
 * pages-to-download tables and raises OnReport and OnAlarm. The public factory field must point to
 * a registered gateway before anything is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZenlaVo.Lib;
using System.Diagnostics;
using USB3GatewayFactory;
using USBGatewayFactory;
using TempReport.API;
using System.Threading;


namespace TempReportCore
{
    public static class Gateway
    {
        //--------------------------------------------------
        // API with RF node data logger
        //--------------------------------------------------
        private static Random rnd = new Random();

        /// <summary>
        /// Subscribers get sensor reports decoded from unsolicited message codes 5 and 14. They are
        /// called from inside port_OnPromtMessage, on the thread the gateway factory uses for its
        /// callback.
        /// </summary>
        public delegate void OnReportEventHandler(Classes.ReadRFReportAnswer report);
        /// <summary>
        /// Subscribers get alarm records decoded from unsolicited message code 6, with the
        /// timestamp, alarm source and flags filled in.
        /// </summary>
        public delegate void OnAlarmEventHandler(Classes.GetRFTAlarmAnswer report);
        public static event OnReportEventHandler OnReport;
        public static event OnAlarmEventHandler OnAlarm;

        /// <summary>
        /// Records the local time of the last successful sendMessageToNode for each node serial. It
        /// is written only after the retry loop ends without throwing, and no lock guards it.
        /// </summary>
        public static Dictionary<uint, DateTime> nodesLastAnswers = new Dictionary<uint, DateTime>();

        /// <summary>
        /// Runs the full retry path with VoidNodeAnswer as the answer type, so every attempt calls
        /// sendMessageVoid and throws the reply away. TxPower is passed by reference and may come
        /// back raised.
        /// </summary>
        public static void sendMessageToNodeVoid(AccessControl.Password access, uint nodeSerialID, ref Classes.Range TxPower, Classes.SerializedStuct request)
        {
            Gateway.sendMessageToNode<Classes.VoidNodeAnswer>(access, nodeSerialID, ref TxPower, request);
        }
        /// <summary>
        /// Sends one request to a node, retrying until it succeeds or more than 20 counted failures
        /// occur. exInLoop counts failed rounds and drives the schedule. At 1, 6 and 10 the node is
        /// woken before the send. At 6, 8, 9 and 10 TxPower goes up one level. The caller's TxPower
        /// variable keeps the raised level. For a void answer type, or when the raw reply is null,
        /// the result is default(T).
        /// </summary>
        public static T sendMessageToNode<T>(AccessControl.Password access, uint nodeSerialID, ref Classes.Range TxPower, Classes.SerializedStuct request) where T:Classes.NodeAnswerStuct
        {
            T answer = default(T);

            bool repeat = false;
            bool isBusy = false;
            int exInLoop = 0;

            do
            {
                repeat = false;

                // Example: starting at Low, failures 6, 8, 9 and 10 step TxPower to Medium, High,
                // VeryHigh and then Extreme. A value of Extreme, or any value outside the four
                // listed cases, is left unchanged.
                if ((exInLoop == 6) || (exInLoop == 8) || (exInLoop == 9) || (exInLoop == 10))
                {
                    switch (TxPower)
                    {
                        case Classes.Range.Low:
                            TxPower = Classes.Range.Medium;
                            break;
                        case Classes.Range.Medium:
                            TxPower = Classes.Range.High;
                            break;
                        case Classes.Range.High:
                            TxPower = Classes.Range.VeryHigh;
                            break;
                        case Classes.Range.VeryHigh:
                            TxPower = Classes.Range.Extreme;
                            break;
                    }
                }


                // With exInLoop at 0 the first attempt is sent without a wake-up. After the first
                // failure the node is woken, and again after the sixth and tenth. A low-battery
                // answer also forces a wake-up on the next round.
                if ((exInLoop == 1) || (exInLoop == 6) || (exInLoop == 10)) isBusy = true;

                if (isBusy)
                {
                    // Lets any running gateway script finish before the revision queries and the
                    // wake-up use the link.
                    RFPort.WaitForScriptComplete();

                    try
                    {
                        Classes.DongleGetRevisionAnswer dongleRevision = sendMessage(new Classes.DongleGetRevisionRequest());
                        // The RFT revision polling below runs only when the dongle's
                        // FirmwareRevision is above 2014, or equals 2014 with build number 5 or
                        // more. Older dongles go straight to the wake-up. Any exception from these
                        // queries is swallowed, so a failed check never stops the wake-up.
                        if (
                            (dongleRevision.FirmwareRevision.ToInt() > 2014) ||
                            ((dongleRevision.FirmwareRevision.ToInt() == 2014) && (dongleRevision.FirmwareBuildNumber >= 5))
                            )
                        {
                            Stopwatch sw = new Stopwatch();
                            sw.Start();
                            while (sw.ElapsedMilliseconds < 10000)
                            {
                                Classes.RFTRevisionAnswer rftRevision = sendMessage(new Classes.RFTRevisionRequest());
                                // Polling stops once both SINCE_RPLY and SINCE_RQ exceed 5, or
                                // after 10 seconds on the stopwatch, whichever comes first.
                                if ((rftRevision.SINCE_RPLY > 5) && (rftRevision.SINCE_RQ > 5)) break;
                                // Pauses a random 0 to 390 ms, in steps of 10 ms, between polls.
                                System.Threading.Thread.Sleep(rnd.Next(40) * 10);
                            }
                            sw.Stop();
                        }
                    }
                    catch (Exception) { }
                    // Wakes the node with the current TxPower. The call takes it by reference, so
                    // it may change the level again.
                    RFPort.wakeUpNode(ref TxPower, nodeSerialID, access);
                    isBusy = false;
                }

                try
                {
                    // The inner try retries once at once after a size or timeout error. Only a
                    // second failure of the same kinds reaches the outer handlers and counts
                    // toward exInLoop. Other exceptions, such as ArgumentException, leave the
                    // method directly.
                    try
                    {
                        RFPort.WaitForScriptComplete();

                        // The answer type picks the path: VoidNodeAnswer sends without parsing,
                        // and any other type is parsed from the reply by _sendMessage<T>.
                        if (typeof(T) == typeof(Classes.VoidNodeAnswer)) sendMessageVoid(request);
                        else answer = _sendMessage<T>(request);
                    }
                    catch (Serializer.Serializer.WrongMessageSizeException)
                    {
                        RFPort.WaitForScriptComplete();

                        if (typeof(T) == typeof(Classes.VoidNodeAnswer)) sendMessageVoid(request);
                        else answer = _sendMessage<T>(request);
                    }
                    catch (TimeoutException)
                    {
                        RFPort.WaitForScriptComplete();

                        if (typeof(T) == typeof(Classes.VoidNodeAnswer)) sendMessageVoid(request);
                        else answer = _sendMessage<T>(request);
                    }
                }
                catch (Serializer.Serializer.WrongMessageSizeException)
                {
                    // A size mismatch or a timeout costs one counted round and a 50 ms pause
                    // before the loop repeats.
                    repeat = true;
                    exInLoop++;
                    System.Threading.Thread.Sleep(50);
                }
                catch (TimeoutException)
                {
                    repeat = true;
                    exInLoop++;
                    System.Threading.Thread.Sleep(50);
                }
                catch (RFLinkBusyException)
                {
                    // A busy RF link gets a longer 150 ms pause but counts the same as any other
                    // failure.
                    repeat = true;
                    exInLoop++;
                    System.Threading.Thread.Sleep(150);
                }
                catch (Gateway.LowBatteryException)
                {
                    (new RFNode(nodeSerialID)).LowBatteryState = -20;
                    // A low-battery answer also counts as a failure and sets isBusy, so the next
                    // round waits, checks revisions and wakes the node again.
                    repeat = true;
                    exInLoop++;
                    isBusy = true;

                    try
                    {
                        // Tries to send the node a Sleep prescript. Failures are ignored so that
                        // the 5-second back-off still happens.
                        sendMessage(new Classes.RunPrescriptRequest()
                        {
                            NodeSerialID = nodeSerialID,
                            Group = 0,
                            PrescriptParam = 0,
                            PrescriptCommand = Classes.PrescriptCommand.Sleep
                        });
                    }
                    catch (Exception) { }

                    System.Threading.Thread.Sleep(5000);
                }

                // The counter grows by one per failed round, so the TimeoutException comes on the
                // 21st counted failure. Each round may have made two sends.
                if (exInLoop > 20) throw new TimeoutException("Logger is unavailable.");
            }
            while (repeat == true);

            // Reached only when the last attempt did not throw, so the map records successful
            // exchanges only.
            nodesLastAnswers[nodeSerialID] = DateTime.Now;

            return answer;
        }

        /// <summary>
        /// Writes the owner only when the selected gateway's current class is UsbGatewayFactory;
        /// for other gateway types nothing is sent. factory must be non-null.
        /// </summary>
        public static void setGatewayOwner(uint newOwnerID)
        {
            if (Gateway.factory.Factory.GetCurrentGatewayClass(Gateway.factory.Mac).Equals(typeof(USBGatewayFactory.UsbGatewayFactory)))
            {
                Gateway.sendMessage(new Classes.WriteGatewayOwnerRequest() { OwnerID = newOwnerID });
            }
        }
        /// <summary>
        /// Returns 0 both for gateways that are not UsbGatewayFactory and when the dongle gives no
        /// usable reply.
        /// </summary>
        public static uint readGatewayOwner()
        {
            if (Gateway.factory.Factory.GetCurrentGatewayClass(Gateway.factory.Mac).Equals(typeof(USBGatewayFactory.UsbGatewayFactory)))
            {
                Classes.ReadGatewayOwnerAnswer answer = Gateway.sendMessage(new Classes.ReadGatewayOwnerRequest());
                if (answer == null) return 0;
                return answer.OwnerID;
            }
            return 0;
        }

        //--------------------------------------------------
        // API with RF gateway (dongle)
        //--------------------------------------------------
        #region BEGIN_GATEWAY

        public static Classes.DongleRestarWiFiAnswer sendMessage(Classes.DongleRestarWiFiRequest request)
        {
            return _sendMessage<Classes.DongleRestarWiFiAnswer>(request);
        }

        /// <summary>
        /// Under overload resolution, any request type with no more specific overload here binds to
        /// this one, and its reply is parsed as RefreshBatchAnswer.
        /// </summary>
        public static Classes.RefreshBatchAnswer sendMessage(Classes.SerializedStuct request)
        {
            return Gateway._sendMessage<Classes.RefreshBatchAnswer>(request);
        }


        public static Classes.DongleMezRevisionAnswer sendMessage(Classes.DongleMezRevisionRequest request)
        {
            return _sendMessage<Classes.DongleMezRevisionAnswer>(request);
        }

        public static Classes.DongleMezStatusAnswer sendMessage(Classes.DongleMezStatusRequest request)
        {
            return _sendMessage<Classes.DongleMezStatusAnswer>(request);
        }

        public static Classes.GetDatalogReportAnswer sendMessage(Classes.GetDatalogReportRequest request)
        {
            return _sendMessage<Classes.GetDatalogReportAnswer>(request);
        }

        public static Classes.GetRFTAlarmAnswer sendMessage(Classes.GetRFTAlarmRequest request)
        {
            return _sendMessage<Classes.GetRFTAlarmAnswer>(request);
        }

        public static Classes.DongleGetRevisionAnswer sendMessage(Classes.DongleGetRevisionRequest request)
        {
            return _sendMessage<Classes.DongleGetRevisionAnswer>(request);
        }

        public static Classes.DongleGetEEPROMTextAnswer sendMessage(Classes.DongleGetEEPROMTextRequest request)
        {
            return _sendMessage<Classes.DongleGetEEPROMTextAnswer>(request);
        }

        public static Classes.DongleSetEEPROMTextAnswer sendMessage(Classes.DongleSetEEPROMTextRequest request)
        {
            return _sendMessage<Classes.DongleSetEEPROMTextAnswer>(request);
        }

        public static Classes.GetRFTStatusAnswer sendMessage(Classes.GetRFTStatusRequest request)
        {
            return _sendMessage<Classes.GetRFTStatusAnswer>(request);
        }

        public static Classes.DongleGetStatusAnswer sendMessage(Classes.DongleGetStatusRequest request)
        {
            return _sendMessage<Classes.DongleGetStatusAnswer>(request);
        }

        /// <summary>
        /// Overloads that return void send through sendMessageVoid. Status-byte checks and
        /// exceptions still apply, and only the reply data is dropped.
        /// </summary>
        public static void sendMessage(Classes.RFTSessionStartRequest request)
        {
            sendMessageVoid(request);
        }

        public static void sendMessage(Classes.RFTSessionStopRequest request)
        {
            sendMessageVoid(request);
        }

        public static Classes.ReadGatewayOwnerAnswer sendMessage(Classes.ReadGatewayOwnerRequest request)
        {
            return _sendMessage<Classes.ReadGatewayOwnerAnswer>(request);
        }

        public static void sendMessage(Classes.WriteGatewayOwnerRequest request)
        {
            sendMessageVoid(request);
        }

        public static void sendMessage(Classes.RFCollectRequest request)
        {
            sendMessageVoid(request);
        }

        public static Classes.ReadCollectedAnswer sendMessage(Classes.ReadCollectedRequest request)
        {
            return _sendMessage<Classes.ReadCollectedAnswer>(request);
        }

        public static Classes.ReadRFReportAnswer sendMessage(Classes.ReadRFReportRequest request)
        {
            return _sendMessage<Classes.ReadRFReportAnswer>(request);
        }

        public static Classes.DongleWatchdogAnswer sendMessage(Classes.DongleWatchdogRequest request)
        {
            return _sendMessage<Classes.DongleWatchdogAnswer>(request);
        }

        public static void sendMessage(Classes.DongleSetTimeRequest request)
        {
            sendMessageVoid(request);
        }

        public static void sendMessage(Classes.WriteNodeTextUDBRequest request)
        {
            sendMessageVoid(request);
        }

        public static void sendMessage(Classes.DongleSetOutputRequest request)
        {
            sendMessageVoid(request);
        }

        public static void sendMessage(Classes.RFTRelayRequest request)
        {
            sendMessageVoid(request);
        }

        public static Classes.RFTRevisionAnswer sendMessage(Classes.RFTRevisionRequest request)
        {
            return _sendMessage<Classes.RFTRevisionAnswer>(request);
        }

        /// <summary>
        /// These node-directed overloads route through the generic retry loop. They differ from the
        /// plain sendMessage overloads, which make a single attempt.
        /// </summary>
        public static Classes.ReadNodeTasksUDBAnswer sendMessageToNode(AccessControl.Password access, uint nodeSerialID, ref Classes.Range TxPower, Classes.ReadNodeTasksUDBRequest request)
        {
            return sendMessageToNode<Classes.ReadNodeTasksUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static Classes.ReadNodeLogsUDBAnswer sendMessageToNode(AccessControl.Password access, uint nodeSerialID, ref Classes.Range TxPower, Classes.ReadNodeLogsUDBRequest request)
        {
            return sendMessageToNode<Classes.ReadNodeLogsUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static Classes.ReadNodeBinaryUDBAnswer sendMessageToNode(AccessControl.Password access, uint nodeSerialID, ref Classes.Range TxPower, Classes.ReadNodeBinaryUDBRequest request)
        {
            return sendMessageToNode<Classes.ReadNodeBinaryUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static Classes.ReadNodeTextUDBAnswer sendMessageToNode(AccessControl.Password access, uint nodeSerialID, ref Classes.Range TxPower, Classes.ReadNodeTextUDBRequest request)
        {
            return sendMessageToNode<Classes.ReadNodeTextUDBAnswer>(access, nodeSerialID, ref TxPower, request);
        }

        public static void sendMessage(Classes.RunPrescriptRequest request)
        {
            sendMessageVoid(request);
        }

        public static Classes.WakeUpNodeAnswer sendMessage(Classes.WakeUpNodeRequest request)
        {
            return _sendMessage<Classes.WakeUpNodeAnswer>(request);
        }

        /// <summary>
        /// Parses a typed answer from the raw reply. _sendMessage pads replies to at least 16
        /// bytes, so index 10 and the 15-byte strip are always in range. A null raw reply gives
        /// default(T). Exceptions thrown while parsing happen outside _sendMessage's catch-all and
        /// reach the caller unchanged.
        /// </summary>
        public static T _sendMessage<T>(Classes.SerializedStuct request) where T : Classes.SerializedStuct
        {
            List<byte> answer = _sendMessage(request);
            if (answer != null)
            {
                // Byte 10 of the header holds the battery impedance in its low four bits. It is
                // read before the header is removed.
                byte bat = answer[10];
                // Drops the 15-byte reply header, so the struct is parsed from what was byte 15
                // onward.
                answer.RemoveRange(0, 15);
                T s = Classes.SerializedStuct.fromBytes<T>(answer.ToArray(), 0);
                // Only answers that derive from NodeAnswerStuct get the impedance copied in; other
                // answer types ignore byte 10.
                if (s is Classes.NodeAnswerStuct)
                {
                    (s as Classes.NodeAnswerStuct).BatteryImpedance = (Classes.BatteryImpedance)(bat & 0x0F);
                }
                return s;
            }
            return default(T);
        }
        /// <summary>
        /// Gives the same checks and exceptions as the typed path but ignores the reply bytes.
        /// </summary>
        public static void sendMessageVoid(Classes.SerializedStuct request)
        {
            _sendMessage(request);
        }

        #endregion

        #region GATEWAY_USE

        /// <summary>
        /// Thrown by _sendMessage when the reply status byte is 0xE9. sendMessageToNode reacts to
        /// it by putting the node to sleep and backing off.
        /// </summary>
        public class LowBatteryException : Exception
        {
            public override string Message
            {
                get
                {
                    return "Low battery, operation terminated.";
                }
            }
        }

        #endregion

        #region GATEWAY_CONFIGURATION
        /// <summary>
        /// Set by _sendMessage each time a reply passes the status checks, including the tolerated
        /// non-zero statuses.
        /// </summary>
        public static DateTime LastGatewayCorrectAnswerTime { get; set; }

        #endregion

        /// <summary>
        /// Returns false when no gateway has been selected; otherwise the selected factory reports
        /// whether its MAC is reachable.
        /// </summary>
        public static bool IsConnected()
        {
            if (factory == null) return false;
            if (factory.Factory == null) return false;
            return factory.Factory.IsAvailable(factory.Mac);
        }

        /// <summary>
        /// Forwards a cancel notice to the selected factory. Nothing happens when no gateway or
        /// factory is set.
        /// </summary>
        public static void CancelGatewayRequest()
        {
            if (factory != null)
            {
                if (factory.Factory != null)
                {
                    factory.Factory.UsedCanceledNotification();
                }
            }
        }

        //--------------------------------------------------
        // Gateway management
        //--------------------------------------------------

        private static GatewayFactory staticIPFactory = new StaticIPGatewayFactory(port_OnPromtMessage);
        /// <summary>
        /// Every factory gets port_OnPromtMessage as its callback, so unsolicited messages from any
        /// gateway type are decoded the same way.
        /// </summary>
        private static GatewayFactory internetFactory = new InternetGatewayFactory(port_OnPromtMessage);
        private static GatewayFactory ethernetFactory = new EthernetGatewayFactory(port_OnPromtMessage);
        /// <summary>
        /// The USB entry combines two factories, each also given port_OnPromtMessage, behind one
        /// aggregating factory.
        /// </summary>
        private static GatewayFactory usbFactory = new USB3GatewayFactory.UsbAgregatorGatewayFactory(port_OnPromtMessage, new USBGatewayFactory.UsbGatewayFactory(port_OnPromtMessage), new USB3GatewayFactory.Usb3GatewayFactory(port_OnPromtMessage));
        /// <summary>
        /// The gateway that all sends target. Its Factory and Mac are used directly by SendToDevice
        /// and the owner methods, which need it to be non-null.
        /// </summary>
        public static RegisteredGatewayInfo factory = null;

        /// <summary>
        /// Lists registered gateways in order: USB, Ethernet, Internet, static IP. The iterator is
        /// lazy, so each factory's GetInfo runs only when enumeration reaches it.
        /// </summary>
        public static IEnumerable<RegisteredGatewayInfo> GetAllGateways()
        {
            foreach (RegisteredGatewayInfo item in usbFactory.GetInfo()) yield return item;
            foreach (RegisteredGatewayInfo item in ethernetFactory.GetInfo()) yield return item;
            foreach (RegisteredGatewayInfo item in internetFactory.GetInfo()) yield return item;
            foreach (RegisteredGatewayInfo item in staticIPFactory.GetInfo()) yield return item;
        }

        //--------------------------------------------------
        // Gateway communication

        private static object SendToDeviceLocker = new object();
        /// <summary>
        /// nonceLocker guards only the counter. SendToDeviceLocker, taken afterwards, serializes
        /// the actual exchange, so a nonce is never held while waiting for the device.
        /// </summary>
        private static object nonceLocker = new object();
        private static byte nonce = 0;

        /// <summary>
        /// Prefixes the request with a fresh nonce and hands it to the selected factory. It returns
        /// null when the gateway is unavailable. The nonce is inserted into the caller's list, so
        /// the list gains a leading byte.
        /// </summary>
        public static List<byte> SendToDevice(List<byte> data)
        {
            byte my_nonce;
            lock (nonceLocker)
            {
                // Produces 1 to 0xFE in turn, skipping 0x1B. After 0x1A comes 0x1C, and after 0xFE
                // the increment gives 0xFF, which is replaced by 1. 0x00 would appear only if 0xFF
                // were ever stored.
                nonce++;
                if (nonce == 0x00) nonce = 0x01;
                if (nonce == 0xFF) nonce = 0x01;
                if (nonce == 0x1B) nonce = 0x1C;
                my_nonce = nonce;
            }
            lock (SendToDeviceLocker)
            {
                List<byte> answer = null;
                if (Gateway.factory.Factory.IsAvailable(Gateway.factory.Mac))
                {
                    data.Insert(0, my_nonce);
                    answer = Gateway.factory.Factory.SendMessage(Gateway.factory.Mac, data);
                }

                return answer;
            }
        }

        private static readonly DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        
        /// <summary>
        /// Decodes an unsolicited gateway message. Byte 0 is the message code and bytes 1 to 3 give
        /// the node serial. Messages shorter than 4 bytes, from nodes not in the database list, or
        /// too short for their code are dropped without an error.
        /// </summary>
        private static void port_OnPromtMessage(List<byte> message)
        {
            if (message == null || message.Count < 4) return;
            int code = message[0];
            // The serial is big-endian. For example, bytes 0x01 0x02 0x03 give 3 + 2×256 + 1×65536
            // = 66051.
            uint sid = message[3] + message[2] * 256U + message[1] * 65536U;
            if (!TempReport.API.PlugIns.Database.IsNodeInList(sid)) return;
            // Text codes store a string on the node: 1 sets Location, 2 sets MissionComment, and 8
            // to 11 set Password0Comment through Password3Comment.
            if ((code == 1) || (code == 2) || (code == 8) || (code == 9) || (code == 10) || (code == 11))
            {
                if (message.Count < 29) return;
                // The length is big-endian in bytes 27 and 28 and is capped to the bytes after
                // offset 29. The text ends at the first zero byte. Example: a length of 10 with a
                // zero at byte 33 gives a 4-byte UTF-8 string.
                int payLoadLength = message[28] + message[27] * 256;
                payLoadLength = Math.Min(payLoadLength, message.Count - 29);
                int i = 0;
                for (i = 0; i < payLoadLength; i++) if (message[i + 29] == 0x00) break;
                string s = Encoding.UTF8.GetString(message.ToArray(), 29, i);
                if (code == 1)
                {
                    (new RFNode(sid)).Location = s;
                }
                else if (code == 2)
                {
                    (new RFNode(sid)).MissionComment = s;
                }
                else if (code == 8)
                {
                    (new RFNode(sid)).Password0Comment = s;
                }
                else if (code == 9)
                {
                    (new RFNode(sid)).Password1Comment = s;
                }
                else if (code == 10)
                {
                    (new RFNode(sid)).Password2Comment = s;
                }
                else if (code == 11)
                {
                    (new RFNode(sid)).Password3Comment = s;
                }
            }
            else if (code == 3)
            {
                if (message.Count < 29) return;
                int payLoadLength = message[28] + message[27] * 256;
                // The AlarmTasks struct is parsed straight from offset 29; the declared length is
                // not used to limit it.
                Classes.AlarmTasks s = Classes.SerializedStuct.fromBytes<Classes.AlarmTasks>(message.ToArray(), 29);
                (new RFNode(sid)).AlarmTask = s;
            }
            else if (code == 5)
            {
                // Code 5 is a live sensor report. The alarm source starts at byte 26 and the flags
                // are at byte 27. Byte 28 holds presence bits for up to three sensors.
                byte[] b = message.ToArray();
                if (b.Length < 29) return;
                Classes.ReadRFReportAnswer report = new Classes.ReadRFReportAnswer();
                report.NodeSerialID = sid;
                report.ReportTime = DateTime.Now;
                
                report.AlarmSrc = Classes.SerializedStuct.fromBytes<Classes.AlarmSrc>(b, 26);
                report.AlarmFlags = (Classes.AlarmFlags)b[27];

                // Sensors whose presence bit is clear keep NoSensor, Disabled and value 0.
                report.Sensor1Format = Classes.DataFormat.NoSensor;
                report.Sensor1Type = Classes.SensorType.Disabled;
                report.Sensor1Value = 0;
                report.Sensor2Format = Classes.DataFormat.NoSensor;
                report.Sensor2Type = Classes.SensorType.Disabled;
                report.Sensor2Value = 0;
                report.Sensor3Format = Classes.DataFormat.NoSensor;
                report.Sensor3Type = Classes.SensorType.Disabled;
                report.Sensor3Value = 0;

                byte present = b[28];
                int q = 29;

                // Bits 0x40, 0x20 and 0x10 mark sensors 1, 2 and 3. Each present sensor takes 4
                // bytes in order: type, format, then a big-endian 16-bit value. Example: presence
                // 0x50 reads sensor 1 from bytes 29 to 32 and sensor 3 from 33 to 36. A truncated
                // block drops the whole report.
                if ((present & 0x40) != 0)
                {
                    if (q + 4 > b.Length) return;
                    report.Sensor1Type = (Classes.SensorType)b[q++];
                    report.Sensor1Format = (Classes.DataFormat)b[q++];
                    report.Sensor1Value = b[q++] * 256U;
                    report.Sensor1Value += b[q++];
                }
                if ((present & 0x20) != 0)
                {
                    if (q + 4 > b.Length) return;
                    report.Sensor2Type = (Classes.SensorType)b[q++];
                    report.Sensor2Format = (Classes.DataFormat)b[q++];
                    report.Sensor2Value = b[q++] * 256U;
                    report.Sensor2Value += b[q++];

                }
                if ((present & 0x10) != 0)
                {
                    if (q + 4 > b.Length) return;
                    report.Sensor3Type = (Classes.SensorType)b[q++];
                    report.Sensor3Format = (Classes.DataFormat)b[q++];
                    report.Sensor3Value = b[q++] * 256U;
                    report.Sensor3Value += b[q++];
                }

                // Handler exceptions are swallowed so decoding never fails. If one subscriber
                // throws, later subscribers in the invocation list are not called for that report.
                if (OnReport != null) { try { OnReport(report); } catch { } }
            }
            else if (code == 6)
            {
                byte[] b = message.ToArray();
                if (b.Length < 28) return;
                // Code 6 is an alarm. Its timestamp is parsed from byte 4; the source and flags
                // use the same offsets as code 5.
                Classes.GetRFTAlarmAnswer AlarmReport = new Classes.GetRFTAlarmAnswer();
                AlarmReport.SerialNumber = sid;
                AlarmReport.AlarmTimeStamp = Classes.SerializedStuct.fromBytes<Classes.DateTimeWrapper>(b, 4).Value;
                AlarmReport.AlarmSrc = Classes.SerializedStuct.fromBytes<Classes.AlarmSrc>(b, 26);
                AlarmReport.AlarmFlags = (Classes.AlarmFlags)b[27];

                if (OnAlarm != null) { try { OnAlarm(AlarmReport); } catch { } }
            }
            else if (code == 7)
            {
                byte[] b = message.ToArray();
                
                // Code 7 carries a fixed 256-byte page at offset 38 and its timestamp at offset
                // 34. The page id is read with DataLog.extractInt3 from page offset 1. The
                // timestamp, formatted as day-month-year plus time, is the key the page is stored
                // under.
                byte[] page = new byte[256];
                if (b.Length < 38 + page.Length) return;
                Array.Copy(b, 38, page, 0, 256);

                DateTime dt = Classes.SerializedStuct.fromBytes<Classes.DateTimeWrapper>(b, 34).Value;
                string ts = dt.ToString("ddMMyyyyHHmmss");
                uint pid = DataLog.extractInt3(page, 1);

                // save page
                DataLogHistory.RegisterPage(sid, ts, pid, page);
                // Every page is saved both to the local history and to the MQTT export.
                MQTTExport.RegisterPage(sid, ts, pid, page);

                // check again for exported mark
                RFNode node = new RFNode(sid);
                if (node != null)
                {
                    // When the page belongs to the node's current mission, an extra page with id
                    // pid+1 is added to history only; it holds the node's Location.
                    if (node.MissionTimeStamp == dt)
                    {
                        // save modified
                        uint nextpid = DataLog.extractInt3(page, 1) + 1;
                        // Layout of the added page: page[0], the 24-bit next id big-endian, the
                        // pair 27,1, the Location message-type byte, then the encoded text and a
                        // closing 0.
                        List<byte> d = new List<byte>();
                        d.Add(page[0]);
                        d.Add((byte)((nextpid & 0x00FF0000) >> 16));
                        d.Add((byte)((nextpid & 0x0000FF00) >> 8));
                        d.Add((byte)((nextpid & 0x000000FF)));
                        d.Add(27);
                        d.Add(1);
                        d.Add((byte)Classes.SpecialMessageType.Location);
                        // Each 0 byte of the text is written as 27,2 and each 27 byte as 27,4. The
                        // body therefore holds no raw 0 or 27, and the trailing 0 ends it.
                        foreach (byte z in Encoding.UTF8.GetBytes(node.Location))
                        {
                            if (z == 0)
                            {
                                d.Add(27);
                                d.Add(2);
                                continue;
                            }

                            if (z == 27)
                            {
                                d.Add(27);
                                d.Add(4);
                                continue;
                            }

                            d.Add(z);
                        }
                        d.Add(0);
                        // A page that comes out at exactly 256 bytes gets one more zero, so its
                        // length differs from the fixed 256-byte pages copied from messages.
                        if (d.Count == 256) d.Add(0);
                        DataLogHistory.RegisterPage(sid, ts, nextpid, d.ToArray());
                    }
                }
            }
            else if (code == 4)
            {
                // Code 4 carries a page of variable length. The big-endian length is at bytes 27
                // and 28 and must lie between 4 and the bytes remaining after offset 29; otherwise
                // the message is dropped.
                byte[] b = message.ToArray();
                if (b.Length < 29) return;
                int payLoadLength = (int)DataLog.extractInt2(message, 27);
                if (payLoadLength < 4 || payLoadLength > b.Length - 29) return;
                byte[] page = new byte[payLoadLength];
                Array.Copy(b, 29, page, 0, payLoadLength);

                DateTime dt = Classes.SerializedStuct.fromBytes<Classes.DateTimeWrapper>(b, 4).Value;
                string ts = dt.ToString("ddMMyyyyHHmmss");
                uint pid = DataLog.extractInt3(page, 1);

                DataLogHistory.RegisterPage(sid, ts, pid, page);
                MQTTExport.RegisterPage(sid, ts, pid, page);

                // Missing-page tracking for this node runs only if some other caller has already
                // put it in pagesToDownload. The lock covers the list and both counters.
                lock (pagesToDownload)
                {
                    // calculate missing pages
                    if (pagesToDownload.ContainsKey(sid))
                    {
                        List<uint> np = pagesToDownload[sid];
                        // An init value of -1 means no page has arrived yet. The list is then
                        // filled up to this pid. Example: an empty list and pid 5 gives 0 to 4
                        // with init 5. A list whose maximum is 3 and pid 10 adds 4 to 9. Later
                        // pages skip this step and only prune.
                        if (pagesToDownload_init[sid] == -1)
                        {
                            // select max pid as start
                            uint start_pid = 0;
                            foreach (uint pid0 in np) if (pid0 > start_pid) start_pid = pid0;
                            // decompose, from the page after the max pid already listed
                            for (uint pid0 = np.Count == 0 ? 0 : start_pid + 1; pid0 < pid; pid0++) np.Add(pid0);
                            // store total count
                            if (pagesToDownload_init.ContainsKey(sid)) pagesToDownload_init[sid] = Math.Min(np.Count, 509);
                        }
                        // drop this pid, and other unnecessary
                        np.RemoveAll(delegate(uint pageToDelete)
                        {
                            // Pages at or above the received pid are removed, and so are pages
                            // more than 509 below it. For pid 600 anything below 91 goes. For pid
                            // 5 the unsigned subtraction wraps and the int cast gives -504, so
                            // nothing is removed from below.
                            if (pageToDelete >= pid) return true;
                            if (pageToDelete < (int)(pid - 509)) return true;
                            return false;
                        });
                        // save update count
                        if (pagesToDownload_count.ContainsKey(sid)) pagesToDownload_count[sid] = Math.Min(np.Count, 509);
                    }
                }
            }
            else if (code == 14)
            {
                // Code 14 carries three sensor blocks at fixed offsets 34, 38 and 42, each with
                // type, format and a big-endian 16-bit value. It is checked for length 46 only
                // after the database check on the serial in bytes 1 to 3.
                byte[] b = message.ToArray();
                if (b.Length < 46) return;
                UInt32 serial;
                // The reported serial comes from Utilities.PICUDID2SerialNumber applied from byte
                // 15, not from the header bytes used for the database check.
                Utilities.PICUDID2SerialNumber(b, 15, 15, out serial);

                Classes.ReadRFReportAnswer report = new Classes.ReadRFReportAnswer();
                report.NodeSerialID = serial;
                report.ReportTime = DateTime.Now;

                report.Sensor1Type = (Classes.SensorType)b[34];
                report.Sensor1Format = (Classes.DataFormat)b[35];
                report.Sensor1Value = b[36] * 256U;
                report.Sensor1Value += b[37];

                report.Sensor2Type = (Classes.SensorType)b[38];
                report.Sensor2Format = (Classes.DataFormat)b[39];
                report.Sensor2Value = b[40] * 256U;
                report.Sensor2Value += b[41];

                report.Sensor3Type = (Classes.SensorType)b[42];
                report.Sensor3Format = (Classes.DataFormat)b[43];
                report.Sensor3Value = b[44] * 256U;
                report.Sensor3Value += b[45];

                if (OnReport != null) { try { OnReport(report); } catch { } }
            }
        }
        
        /// <summary>
        /// Shared missing-page tables keyed by node serial, updated by the code 4 handler under a
        /// lock on pagesToDownload. _init holds -1 until the first page arrives and afterwards the
        /// starting count; _count holds the remaining count. Both are capped at 509.
        /// </summary>
        public static Dictionary<uint, List<uint>> pagesToDownload = new Dictionary<uint, List<uint>>();
        public static Dictionary<uint, Int32> pagesToDownload_init = new Dictionary<uint, Int32>();
        public static Dictionary<uint, Int32> pagesToDownload_count = new Dictionary<uint, Int32>();

        /// <summary>
        /// Serializes whole request-and-reply exchanges in _sendMessage, so replies cannot
        /// interleave between callers.
        /// </summary>
        private static readonly object Locker = new object();

        /// <summary>
        /// Sends TempReport messages with the Dongle
        /// </summary>
        /// <param name="request">The request to send.</param>
        /// <returns>Platform dependent.</returns>
        /// <remarks>Locks the data port (serial, ethernet, USB, etc) for the whole duration of the USB operation.</remarks>
        private static List<byte> _sendMessage(Classes.SerializedStuct request)
        {
            lock (Locker)
            {
                try
                {
                    // Frequent status and report polls are not logged unless
                    // Settings.IsDumpAllMessages forces logging of every message.
                    bool showLog = true;
                    if (request is Classes.DongleGetStatusRequest) showLog = false;
                    if (request is Classes.ReadRFReportRequest) showLog = false;
                    if (Settings.IsDumpAllMessages) showLog = true;

                    List<byte> bytesToSend = new List<byte>();

                    // Short requests are padded with zeros to at least 15 bytes before
                    // SendToDevice adds the nonce.
                    bytesToSend.AddRange(request.ToBytes());
                    while (bytesToSend.Count < 15) bytesToSend.Add(0);

                    if (showLog) TextLog.Write("Sending to port: " + request.GetType() + "    " + bytesToSend.ToArray().ToHexString());
                    List<byte> buff = Gateway.SendToDevice(bytesToSend);
                    // An unavailable gateway or a reply shorter than 3 bytes gives null. Callers
                    // then return default values instead of throwing.
                    if (buff == null) return null;
                    if (buff.Count < 3) return null;
                    if (showLog) TextLog.Write("Received bytes: " + buff.ToArray().ToHexString());

                    // Padding to 16 bytes keeps the status and header reads, and the 15-byte strip
                    // in _sendMessage<T>, inside the buffer.
                    while (buff.Count < 16)
                    {
                        buff.Add(0);
                    }

                    // Byte 1 is the status. 0xE9, 0xE2 and 0xF1 always throw: low battery, link
                    // busy and timeout.
                    if (buff[1] == 0xE9) throw new Gateway.LowBatteryException();
                    if (buff[1] == 0xE2) throw new RFLinkBusyException();
                    if (buff[1] == 0xF1) throw new TimeoutException();
                    // 0xE1 is accepted only for GetRFTAlarmRequest; for every other request it
                    // becomes a timeout.
                    if (buff[1] == 0xE1)
                    {
                        if (!(request is Classes.GetRFTAlarmRequest)) throw new TimeoutException();
                    }
                    else if (buff[1] == 0xE8)
                    {
                        // 0xE8 is accepted only for a RunPrescriptRequest with the StopOrRun
                        // command and parameter 0; every other request gets a timeout.
                        bool correct = false;
                        if (request is Classes.RunPrescriptRequest)
                        {
                            Classes.RunPrescriptRequest h = request as Classes.RunPrescriptRequest;
                            if (h != null)
                            {
                                if (h.PrescriptCommand == Classes.PrescriptCommand.StopOrRun)
                                {
                                    if (h.PrescriptParam == 0x00)
                                    {
                                        correct = true;
                                    }
                                }
                            }
                        }
                        if(!correct) throw new TimeoutException();
                    }
                    else if (buff[1] == 0xE3) throw new ArgumentException("Dongle answer: Illegal parameters on "+request.ToString());
                    else if(buff[1] != 0)
                    {
                        // For other non-zero statuses, a GetDatalogReportRequest returns null, a
                        // GetRFTAlarmRequest is accepted as a normal reply, and every other
                        // request raises a timeout carrying the status value.
                        if (request is Classes.GetDatalogReportRequest)
                        {
                            return null;
                        }
                        else if (request is Classes.GetRFTAlarmRequest)
                        {
                        }
                        else
                        {
                            if (showLog) TextLog.Write(String.Format("!!!!!!!!!!! Received error = 0x{0:X}", buff[1]));
                            throw new TimeoutException("RF Node error : "+buff[1]);
                        }
                    }

                    // Reached for status 0 and for each tolerated non-zero status. The full padded
                    // buffer, header included, goes back to the caller.
                    Gateway.LastGatewayCorrectAnswerTime = DateTime.Now;
                    return buff;
                }
                catch (TimeoutException)
                {
                    throw;
                }
                catch (RFLinkBusyException)
                {
                    throw;
                }
                catch (Gateway.LowBatteryException)
                {
                    throw;
                }
                catch (ArgumentException)
                {
                    // Illegal parameters: the dongle's own answer, which no retry changes.
                    throw;
                }
                catch (Exception)
                {
                    // Any other failure, such as a transport error, becomes a TimeoutException.
                    // Callers therefore see only timeout, link-busy, low-battery or argument
                    // exceptions, and sendMessageToNode retries on the timeouts.
                    throw new TimeoutException();
                }
            }
        }
    }
}
