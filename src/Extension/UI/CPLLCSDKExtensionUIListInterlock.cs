/*
 * Adds a single selection to the button list. A press or setMode makes one label current, and a
 * press is still reported through onPressed.
 */
using System;

namespace SOLNOTEC.SDK.Extension
{
    //  a list of buttons of which one item is selected at a time

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(string program, string coverType, int join, string item, int number)
            : base(program, coverType, join, item, number)
        {
        }

        public string Current { get; private set; }

        public void setMode(string mode)
        {
            // A label not in Items is ignored and Current keeps its value, which is null until the
            // first valid selection.
            if (Array.IndexOf(Items, mode) >= 0)
            {
                Current = mode;
            }
        }

        public override void press(int index)
        {
            // The selection is set before onPressed runs, so the handler already sees the new
            // Current. An index outside Items throws here, before any handler is called.
            setMode(Items[index]);
            base.press(index);
        }
    }
}
