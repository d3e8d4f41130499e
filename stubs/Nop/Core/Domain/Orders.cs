// Stand-in for nopCommerce, the host program (not on NuGet): orders, their items and notes, gift cards.
using Nop.Core.Domain.Payments;

namespace Nop.Core.Domain.Orders;

public enum OrderStatus
{
    Pending = 10,
    Processing = 20,
    Complete = 30,
    Cancelled = 40
}

public class Order : BaseEntity
{
    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public int AffiliateId { get; set; }

    public string CustomOrderNumber { get; set; }

    public int OrderStatusId { get; set; }

    public OrderStatus OrderStatus
    {
        get => (OrderStatus)OrderStatusId;
        set => OrderStatusId = (int)value;
    }

    public int PaymentStatusId { get; set; }

    public PaymentStatus PaymentStatus
    {
        get => (PaymentStatus)PaymentStatusId;
        set => PaymentStatusId = (int)value;
    }

    /// <summary>
    /// Unlike nopCommerce, whose Order also has a ShippingStatus enum property over this id, this
    /// stub has only the raw number, so code built against it reads and writes the int.
    /// </summary>
    public int ShippingStatusId { get; set; }

    public string PaymentMethodSystemName { get; set; }

    public string CustomerCurrencyCode { get; set; }

    public decimal CurrencyRate { get; set; }

    public string VatNumber { get; set; }

    public int BillingAddressId { get; set; }

    public int? ShippingAddressId { get; set; }

    public int? PickupAddressId { get; set; }

    public bool PickupInStore { get; set; }

    public string ShippingMethod { get; set; }

    public decimal OrderSubtotalInclTax { get; set; }

    public decimal OrderSubtotalExclTax { get; set; }

    public decimal OrderSubTotalDiscountInclTax { get; set; }

    public decimal OrderSubTotalDiscountExclTax { get; set; }

    public decimal OrderShippingInclTax { get; set; }

    public decimal OrderShippingExclTax { get; set; }

    public decimal PaymentMethodAdditionalFeeInclTax { get; set; }

    public decimal PaymentMethodAdditionalFeeExclTax { get; set; }

    public decimal OrderDiscount { get; set; }

    public decimal OrderTotal { get; set; }

    public int? RedeemedRewardPointsEntryId { get; set; }

    public string CheckoutAttributeDescription { get; set; }

    public string AuthorizationTransactionId { get; set; }

    public string CaptureTransactionId { get; set; }

    public DateTime? PaidDateUtc { get; set; }

    public bool Deleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class OrderItem : BaseEntity
{
    public int OrderId { get; set; }

    public int ProductId { get; set; }

    public int Quantity { get; set; }

    public decimal UnitPriceExclTax { get; set; }

    public decimal PriceInclTax { get; set; }

    public decimal PriceExclTax { get; set; }

    public string AttributeDescription { get; set; }

    public string AttributesXml { get; set; }
}

public class OrderNote : BaseEntity
{
    public int OrderId { get; set; }

    public string Note { get; set; }

    public bool DisplayToCustomer { get; set; }

    public DateTime CreatedOnUtc { get; set; }
}

public class GiftCard : BaseEntity
{
    public string GiftCardCouponCode { get; set; }
}

public class GiftCardUsageHistory : BaseEntity
{
    public int GiftCardId { get; set; }

    public int UsedWithOrderId { get; set; }

    public decimal UsedValue { get; set; }
}
