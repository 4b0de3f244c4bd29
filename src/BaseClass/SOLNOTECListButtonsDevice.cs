namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        //  button btn of the list pressed, with the values the list gives it

        public virtual void setPress(int btn, string[] values)
        {
            onConsole?.Invoke($"{GetType()}.setPress: {Name}: {btn}: {string.Join(", ", values)}");
        }
    }
}
