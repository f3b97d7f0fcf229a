using TempReport.API;

namespace USBGatewayFactory
{
    /// <summary>
    /// Old USB gateways: serial devices /dev/ttyUSB*, with the same frames as the USB3 ones; only
    /// these keep an owner.
    /// </summary>
    public class UsbGatewayFactory : USB3GatewayFactory.Usb3GatewayFactory
    {
        protected override string DevicePattern { get { return "ttyUSB*"; } }

        protected override string NamePrefix { get { return "(USB) "; } }

        public UsbGatewayFactory(GatewayFactory.OnPromtMessageEventHandler promtHandler)
            : base(promtHandler)
        {
        }
    }
}
