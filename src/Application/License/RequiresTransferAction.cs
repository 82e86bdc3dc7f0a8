/*
 * Follow-up step for a transfer-required result; None is the 0 default.
 */
namespace AlwaysAwake.App.Application.License;

public enum RequiresTransferAction
{
    None,
    LoadTransferDevices,
    ShowTransferOwnerEmail,
    BusinessError
}
