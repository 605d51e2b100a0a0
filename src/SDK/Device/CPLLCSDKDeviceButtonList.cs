using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device's button list for the control system's UI; the list itself is built through
    /// newList, which a derived list overrides to build its own kind.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;

        public string Name { get; }

        protected readonly ICPLLCOwner _SOLNOTECOwner;
        protected readonly SOLNOTECListButtonsDevice _SOLNOTECDevice;
        protected readonly Extension.CPLLCSDKExtensionUIButtonList _list;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10)
        {
            this._SOLNOTECOwner = owner;
            this._SOLNOTECDevice = device;
            this.Name = item;
            this._list = this.newList(item, number);
        }

        protected virtual Extension.CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new Extension.CPLLCSDKExtensionUIButtonList();
        }
    }
}
