/*
 * Wraps a device button list so that its backing list is an interlock list extension. It reports
 * that list's current value and forwards mode changes to it, logging each step through onConsole
 * when a handler is attached.
 */
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        {
        }

        /// <summary>
        /// The base class uses this override to build its list.
        /// </summary>
        protected override Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(StringResources.Get(-1979969263), this.Name, item, number));
            return new Extension.CPLLCSDKExtensionUIListInterlock(this._SOLNOTECOwner, this._SOLNOTECDevice.coverType, 100, item, number);
        }

        public string Current
        {
            get {
                // Gives an empty string when _list is not an interlock list or its Current is
                // null.
                return (this._list as Extension.CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            }
        }

        /// <summary>
        /// Does nothing beyond logging when _list is not an interlock list.
        /// </summary>
        public void setMode(string mode)
        {
            onConsole?.Invoke(StringResources.Get(-1979969192) + this.Name + StringResources.Get(-1979935029) + mode);
            (this._list as Extension.CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
