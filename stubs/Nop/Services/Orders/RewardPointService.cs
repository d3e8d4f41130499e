// Stand-in for nopCommerce, the host program (not on NuGet): the reward point service, reading the reward points history repository.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Orders;

public interface IRewardPointService
{
    Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
}

public class RewardPointService : IRewardPointService
{
    private readonly IRepository<RewardPointsHistory> _rewardPointsHistoryRepository;

    public RewardPointService(IRepository<RewardPointsHistory> rewardPointsHistoryRepository)
    {
        _rewardPointsHistoryRepository = rewardPointsHistoryRepository;
    }

    public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId)
    {
        return _rewardPointsHistoryRepository.GetByIdAsync(rewardPointsHistoryId);
    }
}
