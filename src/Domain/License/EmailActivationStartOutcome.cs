/*
 * Three results of starting email activation, from OTP sent to technical error.
 */
namespace AlwaysAwake.App.Domain.License;

public enum EmailActivationStartOutcome
{
    OtpSent,
    BusinessError,
    TechnicalError
}
