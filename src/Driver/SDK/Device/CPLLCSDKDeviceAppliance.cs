/*
 * Forwards a host alert to the appliance model and raises an "alert <name>" event, such as "alert
 * smoke", only when the model takes it; the base model returns false, so nothing is raised unless
 * overridden.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceAppliance : CPLLCSDKDevice
    {
        public CPLLCSDKDeviceAppliance(ICPLLCOwner owner, SOLNOTECApplianceDevice device)
            : base(owner, device)
        {
            Appliance = device;
        }

        public SOLNOTECApplianceDevice Appliance { get; }

        //  the alert reaches the appliance; the host hears the one it took

        public bool alert(string name)
        {
            onConsole?.Invoke($"{GetType()}.alert: {Appliance.Name}: {name}");
            var took = Appliance.alert(name);
            if (took)
            {
                Owner.raise($"alert {name}");
            }
            return took;
        }
    }
}
