// Stand-in for nopCommerce, the host program (not on NuGet): the payment status of an order.
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus
{
    Pending = 10,
    Authorized = 20,
    Paid = 30,
    PartiallyPaid = 35,
    PartiallyRefunded = 40,
    Refunded = 50,
    Voided = 60
}
