// Stand-in for nopCommerce, the host program (not on NuGet): the gift card service, reading the gift card repositories.
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Orders;

public interface IGiftCardService
{
    Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);

    /// <summary>
    /// The gift card amounts used to pay the order.
    /// </summary>
    Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
}

public class GiftCardService : IGiftCardService
{
    private readonly IRepository<GiftCard> _giftCardRepository;
    private readonly IRepository<GiftCardUsageHistory> _giftCardUsageHistoryRepository;

    public GiftCardService(IRepository<GiftCard> giftCardRepository, IRepository<GiftCardUsageHistory> giftCardUsageHistoryRepository)
    {
        _giftCardRepository = giftCardRepository;
        _giftCardUsageHistoryRepository = giftCardUsageHistoryRepository;
    }

    public Task<GiftCard> GetGiftCardByIdAsync(int giftCardId)
    {
        return _giftCardRepository.GetByIdAsync(giftCardId);
    }

    public Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order)
    {
        ArgumentNullException.ThrowIfNull(order);

        IList<GiftCardUsageHistory> usages = _giftCardUsageHistoryRepository.Table
            .Where(usage => usage.UsedWithOrderId == order.Id)
            .OrderBy(usage => usage.Id)
            .ToList();

        return Task.FromResult(usages);
    }
}
