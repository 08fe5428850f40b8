namespace CalroDor.Services.Core.Entities;

/// <summary>
/// Outcome of a subscription request
/// </summary>
public class CreateSubscriptionResult
{
    public bool IsSuccess { get; private init; }
    public Subscription? Subscription { get; private init; }
    public bool RequiresPayment { get; private init; }
    public string? ErrorMessage { get; private init; }

    public static CreateSubscriptionResult Success(Subscription subscription, bool requiresPayment) =>
        new() { IsSuccess = true, Subscription = subscription, RequiresPayment = requiresPayment };

    public static CreateSubscriptionResult Failure(string error) => new() { ErrorMessage = error };
}
