/*
 * Adapts a relay device to the light interface as a non-dimmable light. The constructor copies the
 * relay's identity and polling settings, and sync mirrors its name, on and available state, while
 * every command is forwarded to the relay.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    public class SOLNOTECRelayAsLight : SOLNOTECLightDevice
    {
        public SOLNOTECRelayAsLight(SOLNOTECRelayDevice relay)
        {
            Relay = relay;
            ID = relay.ID;
            Name = relay.Name;
            Manufacturer = relay.Manufacturer;
            Model = relay.Model;
            SerialNumber = relay.SerialNumber;
            Address = relay.Address;

            //  polling

            hasPolling = relay.hasPolling;
            pollingSeconds = relay.pollingSeconds;
            pollingMin = relay.pollingMin;
            pollingMax = relay.pollingMax;

            //  settings

            isDimmable = false;

            //  gained...

            isInitialized = true;
            onConsole = relay.onConsole;

            // Syncing here gives the light the relay's current state from the start.
            sync();
        }

        public SOLNOTECRelayDevice Relay { get; }

        public void sync()
        {
            onConsole?.Invoke($"{GetType()}.sync: {Relay.Name}: {Relay.isOn}");
            Name = Relay.Name;
            isOn = Relay.isOn;
            isAvailable = Relay.isAvailable;
            // Intensity is binary: 1.0 when the relay is on, 0.0 when off.
            I = Relay.isOn ? 1.0 : 0.0;
        }

        public override void setOn()
        {
            onConsole?.Invoke($"{GetType()}.setOn: {Name}");
            // This object's isOn is not changed here; it follows the relay only when sync runs
            // again.
            Relay.setOn();
        }

        public override void setOff()
        {
            onConsole?.Invoke($"{GetType()}.setOff: {Name}");
            Relay.setOff();
        }

        public override void setI()
        {
            onConsole?.Invoke($"{GetType()}.setI: {Name}: {I}");
            // Any positive intensity turns the relay on, so 0.3 switches it fully on; zero or
            // below turns it off.
            if (I > 0)
            {
                Relay.setOn();
            }
            else
            {
                Relay.setOff();
            }
        }

        //  polling

        public override void pollingUpdate()
        {
            onConsole?.Invoke($"{GetType()}.pollingUpdate: {Name}");
            Relay.pollingUpdate();
        }
    }
}
