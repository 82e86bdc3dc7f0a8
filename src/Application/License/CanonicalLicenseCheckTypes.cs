/*
 * Carries per-check identifiers, the shutdown token and the request origin into each physical
 * check.
 */
namespace AlwaysAwake.App.Application.License;

internal readonly record struct CanonicalCheckExecutionContext(
    long RequestGeneration,
    long InputEpoch,
    CancellationToken CancellationToken,
    LicenseCheckOrigin Origin);
