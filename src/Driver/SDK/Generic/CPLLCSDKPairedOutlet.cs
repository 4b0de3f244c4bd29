using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
    //  an outlet: a relay that shows on or off and takes on and off

    public class CPLLCSDKPairedOutlet : CPLLCSDKPairedBinarySensor
    {
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
            : base(owner, device, testing, "on", "off")
        {
            _module = "CPLLCSDKPairedOutlet";
            UxCategory = Definitions.DeviceUxCategory.Outlet;
            Settings.ui = "outlet";
            Settings.hasActions = true;
        }
    }
}
