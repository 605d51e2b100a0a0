using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device.Extension
{
    /// <summary>
    /// A button list in which one mode is selected at a time: selecting a mode clears the one
    /// before.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
        {
        }

        public string Current { get; private set; } = string.Empty;

        public void setMode(string mode)
        {
            this.Current = mode ?? string.Empty;
        }
    }
}
