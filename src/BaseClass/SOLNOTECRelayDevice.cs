/*
 * A relay model whose isOn and open/closed state are plain properties; setOn and setOff forward to
 * setClose and setOpen, which only log unless overridden, so overriding those two covers both
 * pairs.
 */
namespace SOLNOTEC.BaseClass
{
    public enum SOLNOTECMoveState
    {
        opened,
        closed
    }

    public class SOLNOTECRelayDevice : SOLNOTECBaseDevice
    {
        public bool isOn { get; set; }
        public SOLNOTECMoveState state { get; set; }
        public bool hasTransition { get; set; }

        public virtual void setOpen() { onConsole?.Invoke($"{GetType()}.setOpen: {Name}"); }
        public virtual void setClose() { onConsole?.Invoke($"{GetType()}.setClose: {Name}"); }

        //  on closes the relay, off opens it

        public void setOn() => setClose();
        public void setOff() => setOpen();
    }
}
