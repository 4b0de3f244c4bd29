/*
 * A numbered button whose press only logs unless a subclass overrides setPress.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECButtonDevice : SOLNOTECBaseDevice
    {
        public int Number { get; set; }

        public virtual void setPress() { onConsole?.Invoke($"{GetType()}.setPress: {Name}"); }
    }
}
