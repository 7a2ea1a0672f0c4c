/*
 * Keeps a device's button list with its owner and device. The constructor builds the list through
 * the virtual newList, so a derived class picks the list kind; owner and device are fixed then and
 * only read back.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.API;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// A device's button list. The list is made by newList, which a derived list overrides to
    /// build its own kind.
    /// </summary>
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole { get; set; }

        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            // An override of newList runs here, before a derived constructor's body, so it cannot
            // rely on fields that body sets.
            _list = newList(item, number);
        }
        public ICPLLCOwner getOwner()
        {
            return owner;
        }
        public SOLNOTECListButtonsDevice getDevice()
        {
            return device;
        }
        public Type getClassType()
        {
            // GetType gives the runtime type, so a derived list reports its own class.
            return GetType();
        }
        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(item, number);
        }
    }
}
