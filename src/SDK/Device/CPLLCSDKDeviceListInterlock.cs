/*
 * Backs the button list with an interlocked extension list, logs its creation, and reaches that
 * list's current selection and mode through casts of _list.
 */
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
    {
        public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
        { }

        protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{Name} :: Creating List '{item}' of {number} buttons, interlocked");

            return new CPLLCSDKExtensionUIListInterlock(Owner, Device.coverType, 100, item, number);
        }

        /// <summary>
        /// Gives an empty string when _list is not an interlocked list or has no current value.
        /// </summary>
        public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;

        public void setMode(string mode)
        {
            // The mode is logged even when _list is not interlocked and the call below does
            // nothing.
            onConsole?.Invoke($"{Name} :: Set Mode '{mode}'");

            (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
        }
    }
}
