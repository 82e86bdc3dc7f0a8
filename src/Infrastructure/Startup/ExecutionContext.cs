/*
 * Three execution contexts; the name also exists in System.Threading, so qualify when both are
 * imported.
 */
namespace AlwaysAwake.App.Infrastructure.Startup;

public enum ExecutionContext
{
    InstalledCurrentExecutable = 0,
    PortableOrNotInstalled = 1,
    VerificationError = 2,
}
