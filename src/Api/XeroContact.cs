namespace MelveVo.Plugin.Misc.XeroAccounting.Api;

/// <summary>
/// Represents a contact (the customer of an invoice)
/// </summary>
public class XeroContact
{
    public string ContactID { get; set; }

    public string ContactStatus { get; set; }

    public string Name { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string EmailAddress { get; set; }

    public string TaxNumber { get; set; }

    public bool? IsCustomer { get; set; }

    public List<XeroAddress> Addresses { get; set; }

    public List<XeroPhone> Phones { get; set; }
}

public class XeroAddress
{
    public string AddressType { get; set; }

    public string AttentionTo { get; set; }

    public string AddressLine1 { get; set; }

    public string AddressLine2 { get; set; }

    public string City { get; set; }

    public string Region { get; set; }

    public string PostalCode { get; set; }

    public string Country { get; set; }
}

public class XeroPhone
{
    public string PhoneType { get; set; }

    public string PhoneNumber { get; set; }
}
