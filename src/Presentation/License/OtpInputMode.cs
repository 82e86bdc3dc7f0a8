/*
 * Which flow an OTP entry serves: activation, transfer owner or purchase owner.
 */
namespace AlwaysAwake.App.Presentation.License;

public enum OtpInputMode
{
    Activation,
    TransferOwner,
    PurchaseOwner
}
