// STAND-IN: a local replacement for the AlwaysAwake licence server, which cannot be had here.
// Written from the calls of the app's A2ApiClient. It records registrations, acceptances, purchase
// sessions and e-mail codes for real, but never grants a licence: every check answers
// TRIAL_EXPIRED without a signed lease, every activation and transfer is refused, and a purchase
// session stays unpaid until it expires. No route marks a session paid.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlwaysAwake.LicenseServer;

public static class LicenseServerStandIn
{
    private const string DeviceTokenHeader = "X-Device-Token";
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ResendDelay = TimeSpan.FromSeconds(60);
    private const int MaxOtpAttempts = 5;

    private sealed record Installation(Guid Id, string DeviceToken, string SupportId, DateTimeOffset RegisteredAt);
    private sealed record Session(string Id, Guid InstallationId, string PlanCode, string? Email, DateTimeOffset ExpiresAt);
    private sealed class Challenge(Guid installationId, string email, string code, DateTimeOffset expiresAt)
    {
        public Guid InstallationId { get; } = installationId;
        public string Email { get; } = email;
        public string Code { get; } = code;
        public DateTimeOffset ExpiresAt { get; } = expiresAt;
        public int Attempts { get; set; }
        public bool Verified { get; set; }
    }

    private sealed record Body(JsonElement Json)
    {
        public string? Text(string name) =>
            Json.ValueKind == JsonValueKind.Object && Json.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        public Guid? Id(string name) => Guid.TryParse(Text(name), out var id) ? id : null;
    }

    public static WebApplication Build(string[] args, TimeProvider time)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        var app = builder.Build();

        var installations = new ConcurrentDictionary<Guid, Installation>();
        var sessions = new ConcurrentDictionary<string, Session>();
        var sessionsByKey = new ConcurrentDictionary<string, Session>();
        var challenges = new ConcurrentDictionary<Guid, Challenge>();
        var legalAcceptances = new ConcurrentDictionary<string, Guid>();
        var installerAcceptances = new ConcurrentDictionary<Guid, JsonElement>();

        IResult Error(int status, string code, string detail) =>
            Results.Json(new { ErrorCode = code, Detail = detail }, statusCode: status);

        // The installation must be registered and the device token must be its own.
        Installation? Authenticate(Guid? installationId, string? deviceToken) =>
            installationId is { } id && installations.TryGetValue(id, out var found)
                && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(found.DeviceToken), Encoding.UTF8.GetBytes(deviceToken ?? string.Empty))
                ? found
                : null;

        app.MapPost("/api/installations/register", (JsonElement json) =>
        {
            var body = new Body(json);
            if (body.Id("installation_id") is not { } id || string.IsNullOrEmpty(body.Text("device_token")) || string.IsNullOrEmpty(body.Text("fingerprint_hash")))
                return Error(400, "INVALID_REQUEST", "installation_id, device_token and fingerprint_hash are required.");

            var supportId = "AA-" + Convert.ToHexString(SHA256.HashData(id.ToByteArray()))[..10];
            var installation = installations.AddOrUpdate(
                id,
                _ => new Installation(id, body.Text("device_token")!, supportId, time.GetUtcNow()),
                (_, existing) => existing with { DeviceToken = body.Text("device_token")! });
            return Results.Json(new { installation.SupportId });
        });

        app.MapPost("/api/licenses/check", (JsonElement json) =>
        {
            var body = new Body(json);
            if (body.Id("installation_id") is not { } id || !installations.ContainsKey(id))
                return Error(404, "INSTALLATION_UNKNOWN", "This installation is not registered.");
            if (Authenticate(id, body.Text("device_token")) is not { } installation)
                return Error(401, "DEVICE_AUTHENTICATION", "The device token does not match.");

            return Results.Json(new
            {
                installation.SupportId,
                LicenseState = "TRIAL_EXPIRED",
                ReasonCode = "TRIAL_EXPIRED",
                SignedLease = (string?)null,
                TrialExpiresAt = installation.RegisteredAt,
            });
        });

        app.MapPost("/api/legal/installer-acceptance", (JsonElement json) =>
        {
            if (new Body(json).Id("installation_id") is not { } id)
                return Error(400, "INVALID_REQUEST", "installation_id is required.");
            installerAcceptances[id] = json.Clone();
            return Results.Json(new { Recorded = true });
        });

        app.MapPost("/api/legal/acceptances", (JsonElement json) =>
        {
            if (new Body(json).Id("installation_id") is not { } id)
                return Error(400, "INVALID_REQUEST", "installation_id is required.");
            var acceptanceId = Guid.NewGuid().ToString("D");
            legalAcceptances[acceptanceId] = id;
            return Results.Json(new { LegalAcceptanceId = acceptanceId });
        });

        app.MapPost("/api/requests/purchase", (JsonElement json, HttpRequest request) =>
        {
            var body = new Body(json);
            if (Authenticate(body.Id("installation_id"), request.Headers[DeviceTokenHeader]) is not { } installation)
                return Error(401, "DEVICE_AUTHENTICATION", "Unknown installation or device token.");
            if (body.Text("legal_acceptance_id") is not { } acceptanceId || !legalAcceptances.TryGetValue(acceptanceId, out var acceptedBy) || acceptedBy != installation.Id)
                return Error(422, "LEGAL_ACCEPTANCE_REQUIRED", "A legal acceptance of this installation is required.");
            // An e-mail that another installation already bought with needs an owner challenge of
            // this installation, verified for that e-mail; a challenge that is sent must be one.
            var email = body.Text("email");
            var ownerChallengeId = body.Id("owner_challenge_id");
            var ownedElsewhere = sessions.Values.Any(s => s.InstallationId != installation.Id && string.Equals(s.Email, email, StringComparison.OrdinalIgnoreCase));
            var ownerVerified = ownerChallengeId is { } challengeId && challenges.TryGetValue(challengeId, out var challenge)
                && challenge.Verified && challenge.InstallationId == installation.Id && string.Equals(challenge.Email, email, StringComparison.OrdinalIgnoreCase);
            if ((ownedElsewhere || ownerChallengeId is not null) && !ownerVerified)
                return Error(409, "OWNER_AUTH_REQUIRED", "The owner e-mail is not verified.");
            // The program's plans (PurchasePlans): 199, 399 and 599 RUB.
            var planCode = body.Text("plan_code");
            var amount = planCode switch { "PC_1" => 199m, "PC_3" => 399m, "PC_5" => 599m, _ => 0m };
            if (amount == 0m)
                return Error(422, "PLAN_UNKNOWN", "Unknown plan code.");

            // The same idempotency key returns the session it created before.
            var key = installation.Id.ToString("N") + ":" + request.Headers["Idempotency-Key"];
            var session = sessionsByKey.GetOrAdd(key, _ =>
            {
                var created = new Session(Guid.NewGuid().ToString("N"), installation.Id, planCode!, email, time.GetUtcNow() + SessionLifetime);
                sessions[created.Id] = created;
                return created;
            });
            return Results.Json(new
            {
                PurchaseSessionId = session.Id,
                IdempotencyKey = request.Headers["Idempotency-Key"].ToString(),
                ConfirmationUrl = $"{request.Scheme}://{request.Host}/pay/{session.Id}",
                Status = StatusOf(session, time),
                AmountRub = amount,
                Currency = "RUB",
                session.ExpiresAt,
            });
        });

        app.MapGet("/api/requests/purchase/{id}", (string id, HttpRequest request) =>
        {
            if (!sessions.TryGetValue(id, out var session))
                return Error(404, "PURCHASE_SESSION_UNKNOWN", "Unknown purchase session.");
            if (Authenticate(session.InstallationId, request.Headers[DeviceTokenHeader]) is null)
                return Error(401, "DEVICE_AUTHENTICATION", "The device token does not match.");
            return Results.Json(new { Status = StatusOf(session, time) });
        });

        app.MapGet("/pay/{id}", (string id) => Results.Content(
            sessions.ContainsKey(id)
                ? "<html><body><h1>Licence server stand-in</h1><p>No payment can be made here; this session stays unpaid until it expires.</p></body></html>"
                : "<html><body><h1>Unknown purchase session</h1></body></html>",
            "text/html"));

        app.MapPost("/api/requests/purchase/owner/start", (JsonElement json) =>
        {
            var body = new Body(json);
            if (Authenticate(body.Id("installation_id"), body.Text("device_token")) is not { } installation)
                return Error(401, "DEVICE_AUTHENTICATION", "Unknown installation or device token.");
            if (body.Text("email") is not { Length: > 0 } email || !email.Contains('@'))
                return Error(422, "EMAIL_INVALID", "A valid e-mail address is required.");

            var challengeId = Guid.NewGuid();
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            var now = time.GetUtcNow();
            challenges[challengeId] = new Challenge(installation.Id, email, code, now + ChallengeLifetime);
            Console.WriteLine($"[stand-in] owner code for {email} (challenge {challengeId:D}): {code}");
            return Results.Json(new { ChallengeId = challengeId, ResendAvailableAt = now + ResendDelay, ExpiresAt = now + ChallengeLifetime });
        });

        app.MapPost("/api/requests/purchase/owner/verify", (JsonElement json) =>
        {
            var body = new Body(json);
            if (Authenticate(body.Id("installation_id"), body.Text("device_token")) is not { } installation)
                return Error(401, "DEVICE_AUTHENTICATION", "Unknown installation or device token.");
            var challengeId = body.Id("challenge_id") ?? Guid.Empty;
            string? reason;
            if (!challenges.TryGetValue(challengeId, out var challenge) || challenge.InstallationId != installation.Id)
                reason = "OTP_INVALID";
            else
            {
                lock (challenge)
                {
                    reason = time.GetUtcNow() >= challenge.ExpiresAt ? "OTP_EXPIRED"
                        : ++challenge.Attempts > MaxOtpAttempts ? "OTP_ATTEMPTS_EXCEEDED"
                        : challenge.Code != body.Text("otp") ? "OTP_INVALID"
                        : null;
                    challenge.Verified |= reason is null;
                }
            }

            return Results.Json(new { Success = reason is null, ChallengeId = challengeId, ReasonCode = reason });
        });

        // Activation and transfer: the stand-in holds no licences, so every step is refused.
        app.MapPost("/api/activation/email/start", (JsonElement json) =>
            Refuse(json, _ => Results.Json(new { Success = false, ReasonCode = "LICENSE_NOT_AVAILABLE" })));
        app.MapPost("/api/activation/email/verify", (JsonElement json) =>
            Refuse(json, _ => Results.Json(new { Success = false, ReasonCode = "OTP_INVALID" })));
        app.MapPost("/api/activation/existing", (JsonElement json) =>
            Refuse(json, installation => Results.Json(new
            {
                installation.SupportId,
                LicenseState = (string?)null,
                ReasonCode = "LICENSE_KEY_INVALID",
                SignedLease = (string?)null,
            })));
        app.MapPost("/api/transfer/email/start", (JsonElement json) =>
            Refuse(json, _ => Results.Json(new { Success = false, ReasonCode = "LICENSE_KEY_INVALID" })));
        app.MapPost("/api/transfer/email/verify", (JsonElement json) =>
            Refuse(json, _ => Results.Json(new { Success = false, ReasonCode = "OTP_INVALID", ChallengeId = (Guid?)null })));
        app.MapGet("/api/transfer/devices", (Guid installation_id, HttpRequest request) =>
            Authenticate(installation_id, request.Headers[DeviceTokenHeader]) is null
                ? Error(401, "DEVICE_AUTHENTICATION", "Unknown installation or device token.")
                : Results.Json(new { Success = false, ReasonCode = "LICENSE_NOT_AVAILABLE" }));
        app.MapPost("/api/transfer/confirm", (JsonElement json) =>
            Refuse(json, _ => Results.Json(new { Success = false, ReasonCode = "LICENSE_NOT_AVAILABLE" })));

        return app;

        IResult Refuse(JsonElement json, Func<Installation, IResult> answer)
        {
            var body = new Body(json);
            return Authenticate(body.Id("installation_id"), body.Text("device_token")) is { } installation
                ? answer(installation)
                : Error(401, "DEVICE_AUTHENTICATION", "Unknown installation or device token.");
        }
    }

    private static string StatusOf(Session session, TimeProvider time) =>
        time.GetUtcNow() >= session.ExpiresAt ? "EXPIRED" : "WAITING_FOR_PAYMENT";
}
