// The host's part for the plug-in: a small store seeded into the nopCommerce stand-in, and the two payment methods
// the host has installed. Prices are without tax; the tax is 15% (GST) on products, shipping and the payment fee.
using System.Xml.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace Example;

public class CheckMoneyOrderPaymentMethod : BasePlugin, IPaymentMethod
{
    public const string SystemName = "Payments.CheckMoneyOrder";
}

public class ManualPaymentMethod : BasePlugin, IPaymentMethod
{
    public const string SystemName = "Payments.Manual";
}

/// <summary>
/// One line of an order: a product, or one of its attribute combinations, and the quantity.
/// </summary>
public record OrderLine(Product Product, ProductAttributeCombination Combination, int Quantity);

public static class StoreSeed
{
    public const decimal TaxRate = 0.15m;

    private static readonly string[] Colours = ["Red", "Blue"];

    public static async Task SeedAsync(IServiceProvider services, string storeUrl)
    {
        T Service<T>() => services.GetRequiredService<T>();

        await Service<IRepository<Store>>().InsertAsync(new Store { Name = "Example store", Url = storeUrl.Split(';')[0].TrimEnd('/') + "/" });

        var currency = new Currency { CurrencyCode = "NZD" };
        await Service<IRepository<Currency>>().InsertAsync(currency);

        var country = new Country { Name = "New Zealand", Published = true };
        await Service<IRepository<Country>>().InsertAsync(country);
        var states = new List<StateProvince>();
        foreach (var name in new[] { "Auckland", "Wellington", "Canterbury" })
        {
            var state = new StateProvince { CountryId = country.Id, Name = name, Published = true };
            await Service<IRepository<StateProvince>>().InsertAsync(state);
            states.Add(state);
        }

        var standard = new TaxCategory { Name = "Standard" };
        var shipping = new TaxCategory { Name = "Shipping" };
        var exempt = new TaxCategory { Name = "Exempt" };
        foreach (var category in new[] { standard, shipping, exempt })
            await Service<IRepository<TaxCategory>>().InsertAsync(category);

        var settings = Service<ISettingService>();
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });
        await settings.SaveSettingAsync(new TaxSettings
        {
            TaxBasedOn = TaxBasedOn.BillingAddress,
            ShippingTaxClassId = shipping.Id,
            PaymentMethodAdditionalFeeTaxClassId = standard.Id
        });

        //nopCommerce's own texts that the plug-in's pages show
        await Service<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Admin.Plugins.Saved"] = "The plugin has been saved.",
            ["Admin.Configuration.Settings.GeneralCommon.None"] = "None"
        });

        var products = Service<IRepository<Product>>();
        var widget = new Product
        {
            Name = "Widget", ShortDescription = "A widget in two colours", Price = 19.95m, TaxCategoryId = standard.Id,
            ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes
        };
        var giftWrap = new Product { Name = "Gift Wrapping", Sku = "GIFT-WRAP", Gtin = "9400000000017", Price = 4.50m, TaxCategoryId = standard.Id };
        var gnome = new Product
        {
            Name = "Garden Gnome", Sku = "GNOME-01", Gtin = "9400000000024", ManufacturerPartNumber = "GG-100", Price = 35m,
            TaxCategoryId = standard.Id, ManageInventoryMethod = ManageInventoryMethod.ManageStock, StockQuantity = 12
        };
        foreach (var product in new[] { widget, giftWrap, gnome })
            await products.InsertAsync(product);

        var red = new ProductAttributeCombination
        {
            ProductId = widget.Id, AttributesXml = ColourXml(1), Sku = "WIDGET-RED", Gtin = "9400000000031", StockQuantity = 20
        };
        var blue = new ProductAttributeCombination
        {
            ProductId = widget.Id, AttributesXml = ColourXml(2), Sku = "WIDGET-BLUE", Gtin = "9400000000048", StockQuantity = 5,
            OverriddenPrice = 24.50m
        };
        foreach (var combination in new[] { red, blue })
            await Service<IRepository<ProductAttributeCombination>>().InsertAsync(combination);

        var customers = new List<Customer>();
        foreach (var (first, last, company, state, city, street) in new[]
        {
            ("Aroha", "Ngata", null, states[0], "Auckland", "12 Queen Street"),
            ("Sam", "Taylor", "Taylor Garden Supplies Ltd", states[2], "Christchurch", "5 Colombo Street")
        })
        {
            var email = $"{first}.{last}@example.com".ToLowerInvariant();
            var customer = new Customer { Email = email };
            await Service<IRepository<Customer>>().InsertAsync(customer);
            await Service<IRepository<Address>>().InsertAsync(new Address
            {
                FirstName = first, LastName = last, Email = email, Company = company, CountryId = country.Id,
                StateProvinceId = state.Id, City = city, Address1 = street, ZipPostalCode = "1010", PhoneNumber = "021 555 0100"
            });
            customers.Add(customer);
        }

        await PlaceOrderAsync(services, customers[0], CheckMoneyOrderPaymentMethod.SystemName, [new(widget, red, 2)]);
        var paid = await PlaceOrderAsync(services, customers[1], ManualPaymentMethod.SystemName,
            [new(widget, blue, 1), new(gnome, null, 2), new(giftWrap, null, 1)], discount: 5m, fee: 2m);
        paid.PaymentStatus = PaymentStatus.Paid;
        paid.PaidDateUtc = paid.CreatedOnUtc;
        paid.OrderStatus = OrderStatus.Processing;
        await Service<IRepository<Order>>().UpdateAsync(paid);
        await PlaceOrderAsync(services, customers[0], ManualPaymentMethod.SystemName, [new(gnome, null, 1)]);
    }

    /// <summary>
    /// Stores a new pending order of the customer with its items, shipping (10.00), a discount off the subtotal and a
    /// payment method fee, all without tax, as the checkout does; the caller publishes the events.
    /// </summary>
    public static async Task<Order> PlaceOrderAsync(IServiceProvider services, Customer customer, string paymentMethod,
        IList<OrderLine> lines, decimal shipping = 10m, decimal discount = 0m, decimal fee = 0m)
    {
        var address = services.GetRequiredService<IRepository<Address>>().Table.First(address => address.Email == customer.Email);
        var items = lines.Select(line =>
        {
            var unitPrice = line.Combination?.OverriddenPrice ?? line.Product.Price;
            return new OrderItem
            {
                ProductId = line.Product.Id,
                Quantity = line.Quantity,
                UnitPriceExclTax = unitPrice,
                PriceExclTax = unitPrice * line.Quantity,
                PriceInclTax = WithTax(unitPrice * line.Quantity),
                AttributesXml = line.Combination?.AttributesXml,
                AttributeDescription = line.Combination is null ? null
                    : "Colour: " + Colours[int.Parse(XElement.Parse(line.Combination.AttributesXml).Descendants("Value").First().Value) - 1]
            };
        }).ToList();

        var order = new Order
        {
            StoreId = services.GetRequiredService<IRepository<Store>>().Table.First().Id,
            CustomerId = customer.Id,
            OrderStatus = OrderStatus.Pending,
            PaymentStatus = PaymentStatus.Pending,
            PaymentMethodSystemName = paymentMethod,
            CustomerCurrencyCode = "NZD",
            CurrencyRate = 1m,
            BillingAddressId = address.Id,
            ShippingAddressId = address.Id,
            ShippingMethod = "Courier",
            OrderSubtotalExclTax = items.Sum(item => item.PriceExclTax),
            OrderSubtotalInclTax = items.Sum(item => item.PriceInclTax),
            OrderSubTotalDiscountExclTax = discount,
            OrderSubTotalDiscountInclTax = WithTax(discount),
            OrderShippingExclTax = shipping,
            OrderShippingInclTax = WithTax(shipping),
            PaymentMethodAdditionalFeeExclTax = fee,
            PaymentMethodAdditionalFeeInclTax = WithTax(fee),
            CreatedOnUtc = DateTime.UtcNow
        };
        order.OrderTotal = order.OrderSubtotalInclTax - order.OrderSubTotalDiscountInclTax + order.OrderShippingInclTax + order.PaymentMethodAdditionalFeeInclTax;

        var orders = services.GetRequiredService<IRepository<Order>>();
        await orders.InsertAsync(order);
        order.CustomOrderNumber = order.Id.ToString();
        await orders.UpdateAsync(order);
        foreach (var item in items)
        {
            item.OrderId = order.Id;
            await services.GetRequiredService<IRepository<OrderItem>>().InsertAsync(item);
        }

        return order;
    }

    private static decimal WithTax(decimal amount) => Math.Round(amount * (1 + TaxRate), 2);

    private static string ColourXml(int valueId) =>
        $"<Attributes><ProductAttribute ID=\"1\"><ProductAttributeValue><Value>{valueId}</Value></ProductAttributeValue></ProductAttribute></Attributes>";
}
