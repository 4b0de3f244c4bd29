/*
 * Binds a button model to the host: a "press" command that calls setPress, a "pressed" event
 * raised by triggerEvent, and the button number in the state.
 */
using System.Collections.Generic;

using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButton : CPLLCSDKDevice
    {
        public CPLLCSDKDeviceButton(ICPLLCOwner owner, SOLNOTECButtonDevice device)
            : base(owner, device)
        {
            Button = device;
        }

        public SOLNOTECButtonDevice Button { get; }

        public override void establishActions()
        {
            base.establishActions();
            // The command value is ignored; any value counts as one press.
            command("press", v => Button.setPress());
        }

        //  the button's event, raised in the host

        public void triggerEvent()
        {
            onConsole?.Invoke($"{GetType()}.triggerEvent: {Button.Name}");
            Owner.raise("pressed");
        }

        protected override void fill(IDictionary<string, string> state)
        {
            state["number"] = Button.Number.ToString();
        }
    }
}
