using SOLNOTEC.SDK.API;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// The list of number buttons for item.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(string item, int number)
        {
            this.item = item;
            this.number = number;
        }
        public string item { get; private set; }
        public int number { get; private set; }
    }

    /// <summary>
    /// A button list whose buttons are interlocked: setMode selects one mode, and Current is the
    /// selected one, null before any.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number) :
            base(item, number)
        {
        }
        public string Current { get; private set; }
        public void setMode(string mode)
        {
            Current = mode;
        }
    }
}
