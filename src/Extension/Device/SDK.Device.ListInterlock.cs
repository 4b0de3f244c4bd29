/*
 * Makes the button-list device build an interlock list, then reads that list's current value and
 * passes mode changes to it through the base class's _list field.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : 
			base(owner, device, item, number)
		{}
		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke(string.Format("{0} {1} {2} newList", Device.Name, item, number));
			return new CPLLCSDKExtensionUIListInterlock(Owner.Program, Location.coverType, 100, item, number);
		}

        public string Current
		{
			get
			{
				// Returns an empty string when _list is null or is not an interlock list.
				return (_list as CPLLCSDKExtensionUIListInterlock)?.Current??string.Empty;
			}
		}
		/// <summary>
		/// Logs the call first; if _list is not an interlock list, the mode change is skipped.
		/// </summary>
		public void setMode(string mode)
		{
			onConsole?.Invoke("CPLLCSDKDeviceListInterlock " + Device.Name + " " + mode);
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}

    }
}
