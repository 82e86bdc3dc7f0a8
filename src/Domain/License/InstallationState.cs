/*
 * Immutable record holding an installation's identifiers, device token and registration flag.
 */
using System;

namespace AlwaysAwake.App.Domain.License;

public sealed record InstallationState(
	Guid InstallationId,
	string SupportId,
	string DeviceToken,
	bool IsRegistered);
