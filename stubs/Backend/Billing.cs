// Stand-in for the payment side of the game's MATSCH web service (POST /auth/purchase-rc): no provider
// is connected, so every purchase stays unpaid; a test may register its own IRcBilling.
namespace Backend;

public record RcBillingResult(bool Paid, string Error);

public interface IRcBilling
{
    Task<RcBillingResult> ChargeAsync(int userId, string packId, int usd, int rcCoins);
}

public sealed class UnpaidBilling : IRcBilling
{
    public Task<RcBillingResult> ChargeAsync(int userId, string packId, int usd, int rcCoins) =>
        Task.FromResult(new RcBillingResult(false, "Payment not completed: no payment provider is connected"));
}
