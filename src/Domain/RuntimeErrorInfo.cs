namespace AlwaysAwake.App.Domain;

/// <summary>
/// Машинная диагностика ошибки runtime (Win32 и/или описание провалившейся операции).
/// Не человекочитаемое сообщение для UI; локализация — задача presentation-слоя.
/// </summary>
public sealed record RuntimeErrorInfo(int Win32ErrorCode, string FailedOperation);
