namespace SOLNOTEC.SDK.Device.Extension
{
    /// <summary>
    /// A list of buttons on the control system's UI.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList
    {
    }
}
