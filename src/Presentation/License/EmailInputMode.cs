/*
 * Whether email input serves activation or a transfer-owner step.
 */
namespace AlwaysAwake.App.Presentation.License;

public enum EmailInputMode
{
    Activation,
    TransferOwner
}
