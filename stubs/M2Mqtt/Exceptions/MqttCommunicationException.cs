// Stand-in: replaces the M2Mqtt package's exception type, which NuGet does not serve here.
using System;

namespace uPLibrary.Networking.M2Mqtt.Exceptions
{
    /// <summary>
    /// The broker cannot be reached, or the client is used before it is connected.
    /// </summary>
    public class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
