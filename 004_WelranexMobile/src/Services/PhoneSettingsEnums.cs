/*
 * Choice values for BLF display and transfer, CRM trigger timing and dialing device.
 */
namespace Welranex.Mobile.Services;

public enum BlfDisplayMode
{
    Initials,
    Label
}

public enum BlfTransferMethod
{
    Blind,
    Attended
}

public enum CrmTrigger
{
    Ringing,
    Answered
}

public enum DialDevice
{
    App,
    DeskPhone
}
