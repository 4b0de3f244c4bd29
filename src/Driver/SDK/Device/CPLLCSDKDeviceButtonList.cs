/*
 * Binds a list of buttons to the host: a "press" command carries the button index, the list widget
 * handles the press, and its pressed callback is relayed to onButtonPressed.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : CPLLCSDKDevice
    {
        public Action<int> onButtonPressed;

        protected CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
            : base(owner, device)
        {
            // newList is virtual and runs from this constructor, so an override runs before a
            // derived constructor's body. Labels from the settings, when not null, replace the
            // list's items.
            _list = newList(item, number);
            _list.Items = Location.labels ?? _list.Items;
            _list.onPressed = btn => onButtonPressed?.Invoke(btn);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(Owner.Program, Location.coverType, 100, item, number);
        }

        public override void establishActions()
        {
            base.establishActions();
            command("press", v => press(int.Parse(v)));
        }

        //  the values of a button: its name

        public string[] getValues(int btn) => new[] { _list.Items[btn] };

        public void press(int index)
        {
            onConsole?.Invoke($"{GetType()}.press: {Device.Name}: {index}");
            _list.press(index);
        }
    }
}
