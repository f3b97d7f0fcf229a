/*
 * Presents two factories as one: GetInfo lists both and points each entry's Factory at this
 * aggregator, and every per-MAC call goes to the factory For picks. Cancellation is passed on to
 * both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TempReport.API;

namespace USB3GatewayFactory
{
    /// <summary>
    /// Lists the old USB and the USB3 gateways as one factory and hands each call to the one that
    /// holds the MAC.
    /// </summary>
    public class UsbAgregatorGatewayFactory : GatewayFactory
    {
        GatewayFactory usb;
        GatewayFactory usb3;

        public UsbAgregatorGatewayFactory(OnPromtMessageEventHandler promtHandler, GatewayFactory usb, GatewayFactory usb3)
            : base(promtHandler)
        {
            this.usb = usb;
            this.usb3 = usb3;
        }

        GatewayFactory For(string mac)
        {
            // Re-enumerates usb's devices on each call; any MAC that usb does not list, even one
            // that neither factory knows, goes to usb3.
            return usb.GetInfo().Any(info => info.Mac == mac) ? usb : usb3;
        }

        public override IEnumerable<RegisteredGatewayInfo> GetInfo()
        {
            foreach (var info in usb.GetInfo().Concat(usb3.GetInfo()))
            {
                // Rewriting Factory makes callers route later calls back through this aggregator.
                info.Factory = this;
                yield return info;
            }
        }

        public override bool IsAvailable(string mac)
        {
            return For(mac).IsAvailable(mac);
        }

        public override List<byte> SendMessage(string mac, List<byte> dataToSend)
        {
            return For(mac).SendMessage(mac, dataToSend);
        }

        public override Type GetCurrentGatewayClass(string mac)
        {
            return For(mac).GetCurrentGatewayClass(mac);
        }

        public override void UsedCanceledNotification()
        {
            usb.UsedCanceledNotification();
            usb3.UsedCanceledNotification();
        }
    }
}
