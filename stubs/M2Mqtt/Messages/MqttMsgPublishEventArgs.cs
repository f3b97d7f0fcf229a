// Stand-in: replaces the M2Mqtt package's event arguments, which NuGet does not serve here.
using System;

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    /// <summary>
    /// A message the broker delivered for one of the client's subscriptions.
    /// </summary>
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public string Topic { get; private set; }
        public byte[] Message { get; private set; }
        public bool Retain { get; private set; }

        public MqttMsgPublishEventArgs(string topic, byte[] message, bool retain)
        {
            Topic = topic;
            Message = message;
            Retain = retain;
        }
    }
}
