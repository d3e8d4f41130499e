// Stand-in for nopCommerce, the host program (not on NuGet): customers and their reward point history.
namespace Nop.Core.Domain.Customers;

public class Customer : BaseEntity
{
    public string Email { get; set; }
}

public class RewardPointsHistory : BaseEntity
{
    public int Points { get; set; }

    public decimal UsedAmount { get; set; }
}
