/*
 * Binds a relay model to the host. Its state shows as the settings' open or close text, and when
 * hasActions is set it takes on and off commands.
 */
using System.Collections.Generic;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay : CPLLCSDKDevice
    {
        public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device)
            : base(owner, device)
        {
            Relay = device;
        }

        public SOLNOTECRelayDevice Relay { get; }

        //  an outlet takes on and off, a sensor only shows its state

        public override void establishActions()
        {
            base.establishActions();
            if (Location.hasActions)
            {
                command("on", v => Relay.setOn());
                command("off", v => Relay.setOff());
            }
        }

        protected override void fill(IDictionary<string, string> state)
        {
            // With default settings, isOn true shows "on" and false shows "off".
            state["state"] = Relay.isOn ? Location.textClose : Location.textOpen;
        }
    }
}
