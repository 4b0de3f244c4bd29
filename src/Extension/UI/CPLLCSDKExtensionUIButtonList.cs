/*
 * Holds a device's button labels, numbered from 1 after the item name, and reports each press by
 * its zero-based index through onPressed.
 */
using System;
using System.Linq;

namespace SOLNOTEC.SDK.Extension
{
    //  the list of buttons a device shows, named after its item

    public class CPLLCSDKExtensionUIButtonList
    {
        public Action<int> onPressed;

        public CPLLCSDKExtensionUIButtonList(string program, string coverType, int join, string item, int number)
        {
            Program = program;
            CoverType = coverType;
            Join = join;
            // For example, item "Scene" with number 3 gives "Scene 1", "Scene 2" and "Scene 3".
            // Number 0 gives an empty array, and a negative number throws.
            Items = Enumerable.Range(1, number).Select(i => $"{item} {i}").ToArray();
        }

        public string Program { get; }
        public string CoverType { get; }
        public int Join { get; }
        public string[] Items { get; set; }

        public virtual void press(int index)
        {
            // The index is passed on unchecked.
            onPressed?.Invoke(index);
        }
    }
}
