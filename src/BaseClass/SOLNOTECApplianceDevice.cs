namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        //  an alert from the host: true when the appliance took it

        public virtual bool alert(string name)
        {
            onConsole?.Invoke($"{GetType()}.alert: {Name}: {name}");
            return false;
        }
    }
}
