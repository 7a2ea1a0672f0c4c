/*
 * Gives a button-list device an interlocking UI list, reports that list's current entry, and
 * passes mode changes on to it. Both members work only when the stored list is a
 * CPLLCSDKExtensionUIListInterlock; otherwise they fall back quietly.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.API;
using SOLNOTEC.SDK.Extension;


namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList 
    {

        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) :
            base(owner, device, item, number)
        {

        }
        /// <summary>
        /// Logs the class name, item and count, then builds the interlock list from the device's
        /// coverType.
        /// </summary>
        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke(string.Format(ad.iv(-2048107454), getClassType().Name, item, number));

            return new CPLLCSDKExtensionUIListInterlock(getOwner(), getDevice().coverType, 100,  item, number);
        }

        public string Current
        { 
            get
            {
                // A null or differently typed _list yields an empty string, and so does a null
                // Current.
                if (_list is CPLLCSDKExtensionUIListInterlock list) 
                {
                    return list.Current ?? string.Empty;
                } 
                else
                {
                    return string.Empty;
                }
            }
        }

        public void setMode(string mode)
        {
            onConsole?.Invoke(ad.iv(-2048107125) + getClassType().Name + ad.iv(-2048077732) + mode);

            // The mode is logged even when it is then dropped because _list is not an interlock
            // list.
            if (_list is CPLLCSDKExtensionUIListInterlock list)
            {
                list.setMode(mode);
            }
        }
    }

}
