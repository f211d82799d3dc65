// Stand-in for the TwinCAT.Ads library: the enums that the service uses, with ADS's own values.
namespace TwinCAT.Ads
{
    public enum AdsState
    {
        Invalid = 0, Idle = 1, Reset = 2, Init = 3, Start = 4, Run = 5, Stop = 6, SaveConfig = 7, LoadConfig = 8,
        PowerFailure = 9, PowerGood = 10, Error = 11, Shutdown = 12, Suspend = 13, Resume = 14, Config = 15, Reconfig = 16
    }

    public enum AdsTransMode
    {
        NoTrans = 0, ClientCycle = 1, ClientOnChange = 2, Cyclic = 3, OnChange = 4, CyclicInContext = 5, OnChangeInContext = 6
    }

    public enum AmsRouterState
    {
        Stop = 0, Start = 1, Removed = 2
    }

    public enum AdsErrorCode
    {
        NoError = 0,
        DeviceInvalidSize = 0x705,
        DeviceSymbolNotFound = 0x710,
        DeviceNotifyHandleInvalid = 0x714
    }

    // The three below are only named as known types of the service contracts.
    public enum AmsPort
    {
    }

    public enum AdsReservedIndexGroups
    {
    }

    public enum AdsReservedIndexOffset
    {
    }
}
