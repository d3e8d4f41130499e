// Stand-in for Xero's identity and Accounting API servers, which can't be reached from here.
// This file answers the Accounting API under /api.xro/2.0/: bearer and tenant checks, call limits,
// idempotency keys, and the organisation's settings, contacts, items, invoices, credit notes and payments.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace XeroStandIn;

public sealed record Answer(int Status, JsonNode? Body);

public static class Accounting
{
    public static void MapAccounting(this WebApplication app) => app.Map("/api.xro/2.0/{**path}", async (HttpContext context, StandInState state, string? path) =>
    {
        var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
        var call = new AccountingCall(state, context.Request, path ?? "", body);
        Answer answer;
        lock (state.Gate)
            answer = call.Run();

        context.Response.StatusCode = answer.Status;
        foreach (var (name, value) in call.Headers)
            context.Response.Headers[name] = value;
        if (answer.Body != null)
        {
            context.Response.ContentType = "application/json; charset=utf-8";
            await context.Response.WriteAsync(answer.Body.ToJsonString(J.Output));
        }
    });
}

/// <summary>One Accounting API request, run while holding the state's gate.</summary>
public sealed class AccountingCall(StandInState state, HttpRequest request, string path, string body)
{
    private static readonly string[] Collections = ["Organisation", "Accounts", "TaxRates", "TrackingCategories", "BrandingThemes", "Items", "Contacts", "Invoices", "CreditNotes", "Payments"];

    private static readonly Dictionary<string, string> IdFields = new()
    {
        ["Accounts"] = "AccountID", ["TrackingCategories"] = "TrackingCategoryID", ["BrandingThemes"] = "BrandingThemeID", ["Items"] = "ItemID",
        ["Contacts"] = "ContactID", ["Invoices"] = "InvoiceID", ["CreditNotes"] = "CreditNoteID", ["Payments"] = "PaymentID"
    };

    private Tenant _tenant = null!;
    private Grant _grant = null!;

    public Dictionary<string, string> Headers { get; } = [];

    private int UnitDecimals => request.Query["unitdp"] == "4" ? 4 : 2;

    private DateTime Today => state.Now.UtcDateTime.Date;

    public Answer Run()
    {
        _grant = state.Authenticate(request.Headers.Authorization)!;
        if (_grant == null)
        {
            Headers["WWW-Authenticate"] = "Bearer";
            return new Answer(401, Identity.Problem(401, "Unauthorized", "AuthenticationUnsuccessful"));
        }

        var tenantId = request.Headers["xero-tenant-id"].ToString().Trim();
        if (!state.MayUse(_grant, tenantId))
            return new Answer(403, Identity.Problem(403, "Forbidden", tenantId.Length == 0
                ? "AuthorizationUnsuccessful: the xero-tenant-id header is missing."
                : $"AuthorizationUnsuccessful: the tenant {tenantId} is not allowed for this token (it is not connected to this app)."));
        _tenant = state.Tenants[tenantId];

        var (problem, retryAfter, dayRemaining, minuteRemaining) = state.CountCall(_tenant);
        // Only the per-organisation day and minute counts are sent here, while Xero also sends
        // X-AppMinLimit-Remaining for the app-wide minute limit.
        Headers["X-DayLimit-Remaining"] = dayRemaining.ToString(CultureInfo.InvariantCulture);
        Headers["X-MinLimit-Remaining"] = minuteRemaining.ToString(CultureInfo.InvariantCulture);
        if (problem != null)
        {
            Headers["Retry-After"] = retryAfter.ToString(CultureInfo.InvariantCulture);
            Headers["X-Rate-Limit-Problem"] = problem;
            return new Answer(429, Identity.Problem(429, "Too Many Requests", $"The {problem} limit of calls for this organisation has been reached."));
        }

        var key = request.Headers["Idempotency-Key"].ToString();
        if (key.Length == 0 || HttpMethods.IsGet(request.Method))
            return Dispatch();

        var fingerprint = $"{request.Method.ToUpperInvariant()} {path.Trim('/').ToLowerInvariant()}\n{body}";
        if (_tenant.Idempotency.TryGetValue(key, out var remembered))
            return remembered.Fingerprint == fingerprint
                ? new Answer(remembered.Status, remembered.Body == null ? null : JsonNode.Parse(remembered.Body))
                : new Answer(400, Identity.Problem(400, "Bad Request", $"The Idempotency-Key '{key}' was already used for a different request."));

        var answer = Dispatch();
        if (answer.Status < 300 || answer.Status == 400)
            _tenant.Idempotency[key] = new RememberedAnswer(fingerprint, answer.Status, answer.Body?.ToJsonString());
        return answer;
    }

    private Answer Dispatch()
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var resource = segments.Length == 0 ? "" : Collections.FirstOrDefault(name => name.Equals(segments[0], StringComparison.OrdinalIgnoreCase)) ?? "";
        var method = request.Method.ToUpperInvariant();
        var sub = segments.Length == 3 ? segments[2].ToLowerInvariant() : null;

        if (method == "GET")
            return (resource, segments.Length) switch
            {
                ("Organisation", 1) => Ok(Envelope("Organisations", [_tenant.Organisation.DeepClone()])),
                ("", _) => NotFound(),
                (_, 1) => List(resource),
                (_, 2) when IdFields.ContainsKey(resource) => Single(resource, segments[1]),
                _ => NotFound()
            };

        JsonObject input;
        try
        {
            input = JsonNode.Parse(body.Length == 0 ? "{}" : body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }) as JsonObject
                ?? throw new JsonException("The body is not a JSON object.");
        }
        catch (JsonException exception)
        {
            return new Answer(400, new JsonObject { ["ErrorNumber"] = 14, ["Type"] = "PostDataInvalidException", ["Message"] = $"The request body could not be read: {exception.Message}" });
        }

        // Only these writes are answered, and every other call gets 404; Xero also creates and
        // updates through POST on the collections and serves more endpoints.
        return (method, resource, segments.Length, sub) switch
        {
            ("PUT", "Contacts", 1, _) => Batch("Contacts", input, NewContact),
            ("PUT", "Items", 1, _) => Batch("Items", input, PutItem),
            ("PUT", "Invoices", 1, _) => Batch("Invoices", input, (element, errors) => NewDocument(element, true, errors)),
            ("PUT", "CreditNotes", 1, _) => Batch("CreditNotes", input, (element, errors) => NewDocument(element, false, errors)),
            ("PUT", "Payments", 1, _) => Batch("Payments", input, NewPayment),
            ("POST", "Invoices", 2, _) => ChangeInvoiceStatus(segments[1], input),
            ("POST", "Invoices", 3, "email") => EmailInvoice(segments[1]),
            ("PUT", "CreditNotes", 3, "allocations") => Find("CreditNotes", "CreditNoteID", segments[1]) is { } creditNote
                ? Batch("Allocations", input, (element, errors) => Allocate(creditNote, element, errors))
                : NotFound(),
            _ => NotFound()
        };
    }

    #region Reading

    /// <summary>
    /// This stub reads only the where, order and includeArchived queries and returns every match at
    /// once, while Xero also honours paging, the IDs and Statuses filters and the If-Modified-Since
    /// header.
    /// </summary>
    private Answer List(string resource)
    {
        var filter = WhereFilter.Parse(request.Query["where"], out var error);
        if (filter == null)
            return QueryError(error!);
        var includeArchived = string.Equals(request.Query["includeArchived"], "true", StringComparison.OrdinalIgnoreCase);
        var elements = _tenant.List(resource).OfType<JsonObject>()
            .Where(element => includeArchived || resource != "Contacts" || (string?)element["ContactStatus"] != "ARCHIVED")
            .Where(filter.Matches)
            .ToList();
        if (!WhereFilter.TryOrder(elements, request.Query["order"], out var sorted, out error))
            return QueryError(error!);
        return Ok(Envelope(resource, sorted.Select(element => Shape((JsonObject)element.DeepClone()))));
    }

    private Answer Single(string resource, string id) =>
        Find(resource, IdFields[resource], id) is { } element ? Ok(Envelope(resource, [Shape((JsonObject)element.DeepClone())])) : NotFound();

    /// <summary>Rounds unit prices to 2 decimals unless the call asked for unitdp=4.</summary>
    private JsonObject Shape(JsonObject element)
    {
        if (UnitDecimals == 4)
            return element;
        foreach (var line in J.Arr(element, "LineItems")?.OfType<JsonObject>() ?? [])
            if (J.Dec(line, "UnitAmount") is { } unit)
                line["UnitAmount"] = Round(unit, 2);
        foreach (var details in new[] { J.Obj(element, "SalesDetails"), J.Obj(element, "PurchaseDetails") })
            if (J.Dec(details, "UnitPrice") is { } price)
                details!["UnitPrice"] = Round(price, 2);
        return element;
    }

    #endregion

    #region Writing

    /// <summary>
    /// Runs one element handler per element. By default any bad element fails the whole request (nothing is kept);
    /// with summarizeErrors=false the good ones are kept and each bad one carries its own ValidationErrors.
    /// </summary>
    private Answer Batch(string name, JsonObject input, Func<JsonObject, List<string>, JsonObject> handle)
    {
        var elements = J.Arr(input, name)?.OfType<JsonObject>().ToList() ?? [];
        if (elements.Count == 0)
            return Invalid([WithErrors(new JsonObject(), [$"No {name} were found in the request."])]);

        var summarize = !string.Equals(request.Query["summarizeErrors"], "false", StringComparison.OrdinalIgnoreCase);
        var snapshot = (JsonObject)_tenant.Data.DeepClone();
        var results = new List<(JsonObject Element, List<string> Errors)>();
        foreach (var element in elements)
        {
            var errors = new List<string>();
            results.Add((handle(element, errors), errors));
        }

        if (summarize && results.Any(result => result.Errors.Count > 0))
        {
            _tenant.Data = snapshot;
            return Invalid(results.Where(result => result.Errors.Count > 0).Select(result => WithErrors(result.Element, result.Errors)));
        }

        return Ok(Envelope(name, results.Select(result =>
        {
            if (result.Errors.Count > 0)
                return WithErrors(result.Element, result.Errors);
            var copy = Shape((JsonObject)result.Element.DeepClone());
            if (!summarize)
                copy["StatusAttributeString"] = "OK";
            return copy;
        })));
    }

    private JsonObject NewContact(JsonObject input, List<string> errors)
    {
        var name = J.Str(input, "Name")?.Trim();
        if (string.IsNullOrEmpty(name))
            errors.Add("The contact name must be specified.");
        else if (name.Length > 255)
            errors.Add("The contact name must not be more than 255 characters long.");
        else if (_tenant.List("Contacts").OfType<JsonObject>().Any(contact =>
                     (string?)contact["ContactStatus"] != "ARCHIVED" && string.Equals((string?)contact["Name"], name, StringComparison.OrdinalIgnoreCase)))
            errors.Add($"The contact name {name} is already assigned to another contact. The contact name must be unique across all active contacts.");
        if (errors.Count > 0)
            return (JsonObject)input.DeepClone();

        var contact = new JsonObject { ["ContactID"] = Guid.NewGuid().ToString(), ["ContactStatus"] = "ACTIVE", ["Name"] = name };
        foreach (var field in new[] { "FirstName", "LastName", "EmailAddress", "TaxNumber", "AccountNumber", "Addresses", "Phones" })
            if (J.Get(input, field) is { } value)
                contact[field] = value.DeepClone();
        // Xero sets IsCustomer itself once a sales invoice exists for the contact.
        contact["IsSupplier"] = false;
        contact["IsCustomer"] = false;
        contact["UpdatedDateUTC"] = J.MsDate(state.Now);
        _tenant.List("Contacts").Add(contact);
        return contact;
    }

    /// <summary>Creates an item, or updates the one with the same Code.</summary>
    private JsonObject PutItem(JsonObject input, List<string> errors)
    {
        var code = J.Str(input, "Code")?.Trim();
        if (string.IsNullOrEmpty(code))
            errors.Add("The item code must be specified.");
        else if (code.Length > 30)
            errors.Add($"The item code '{code}' must not be more than 30 characters long.");
        if (J.Str(input, "Name") is { Length: > 50 } name)
            errors.Add($"The item name '{name}' must not be more than 50 characters long.");
        var sales = J.Obj(input, "SalesDetails");
        CheckAccount(J.Str(sales, "AccountCode"), errors);
        CheckTaxType(J.Str(sales, "TaxType"), errors);
        if (errors.Count > 0)
            return (JsonObject)input.DeepClone();

        var existing = _tenant.List("Items").OfType<JsonObject>().FirstOrDefault(item => string.Equals((string?)item["Code"], code, StringComparison.OrdinalIgnoreCase));
        var item = existing ?? new JsonObject { ["ItemID"] = Guid.NewGuid().ToString(), ["Code"] = code };
        foreach (var field in new[] { "Name", "Description", "PurchaseDescription", "IsSold", "IsPurchased", "IsTrackedAsInventory", "InventoryAssetAccountCode", "QuantityOnHand" })
            if (J.Get(input, field) is { } value)
                item[field] = value.DeepClone();
        foreach (var field in new[] { "SalesDetails", "PurchaseDetails" })
            if (J.Obj(input, field) is { } details)
            {
                var copy = (JsonObject)details.DeepClone();
                if (J.Dec(copy, "UnitPrice") is { } price)
                    copy["UnitPrice"] = Round(price, UnitDecimals);
                item[field] = copy;
            }
        item["IsSold"] ??= item["SalesDetails"] != null;
        item["IsPurchased"] ??= item["PurchaseDetails"] != null;
        item["IsTrackedAsInventory"] ??= false;
        if (J.Bool(item, "IsTrackedAsInventory") == true)
            item["QuantityOnHand"] ??= 0m;
        item["UpdatedDateUTC"] = J.MsDate(state.Now);
        if (existing == null)
            _tenant.List("Items").Add(item);
        return item;
    }

    /// <summary>Creates an invoice (ACCREC) or a credit note (ACCRECCREDIT), computing its lines and totals.</summary>
    private JsonObject NewDocument(JsonObject input, bool isInvoice, List<string> errors)
    {
        // Only sales documents are accepted here, while Xero also takes bills (ACCPAY) and
        // supplier credit notes (ACCPAYCREDIT).
        var (kind, idField, numberField, listName, type) = isInvoice
            ? ("Invoice", "InvoiceID", "InvoiceNumber", "Invoices", "ACCREC")
            : ("Credit note", "CreditNoteID", "CreditNoteNumber", "CreditNotes", "ACCRECCREDIT");

        var sentType = J.Str(input, "Type");
        if (string.IsNullOrEmpty(sentType))
            errors.Add($"{kind} type must be specified.");
        else if (!sentType.Equals(type, StringComparison.OrdinalIgnoreCase))
            errors.Add($"{kind} type '{sentType}' is not supported; use {type}.");

        var contactId = J.Str(J.Obj(input, "Contact"), "ContactID");
        var contact = Find("Contacts", "ContactID", contactId);
        if (contact == null)
            errors.Add(contactId == null ? "A contact must be specified." : $"The contact with ContactID {contactId} could not be found.");

        var status = (J.Str(input, "Status") ?? "DRAFT").ToUpperInvariant();
        if (status is not ("DRAFT" or "SUBMITTED" or "AUTHORISED"))
            errors.Add($"Status '{status}' is not valid for a new {kind.ToLowerInvariant()}; use DRAFT, SUBMITTED or AUTHORISED.");

        var lineAmountTypes = new[] { "Exclusive", "Inclusive", "NoTax" }
            .FirstOrDefault(name => name.Equals(J.Str(input, "LineAmountTypes") ?? "Exclusive", StringComparison.OrdinalIgnoreCase));
        if (lineAmountTypes == null)
            errors.Add($"LineAmountTypes '{J.Str(input, "LineAmountTypes")}' is not valid; use Exclusive, Inclusive or NoTax.");

        var date = ReadDate(input, "Date", errors) ?? Today;
        var dueDate = isInvoice ? ReadDate(input, "DueDate", errors) : null;

        var baseCurrency = (string)_tenant.Organisation["BaseCurrency"]!;
        var currency = (J.Str(input, "CurrencyCode") ?? baseCurrency).ToUpperInvariant();
        // Any three-letter code passes here, while Xero refuses a currency that the organisation
        // has not added.
        if (!Regex.IsMatch(currency, "^[A-Z]{3}$"))
            errors.Add($"The currency code '{currency}' is not valid.");
        // Without a sent rate, a foreign currency gets a rate of 1 here, while Xero fills in its
        // own daily rate.
        var currencyRate = currency == baseCurrency ? 1m : J.Dec(input, "CurrencyRate") ?? 1m;
        if (currencyRate <= 0)
            errors.Add("The currency rate must be greater than zero.");

        var themeId = J.Str(input, "BrandingThemeID");
        if (themeId != null && Find("BrandingThemes", "BrandingThemeID", themeId) == null)
            errors.Add($"The branding theme {themeId} could not be found.");

        var documents = _tenant.List(listName).OfType<JsonObject>().ToList();
        bool Taken(string candidate, out JsonObject? holder) => (holder = documents.FirstOrDefault(document =>
            (string?)document["Status"] != "DELETED" && string.Equals((string?)document[numberField], candidate, StringComparison.OrdinalIgnoreCase))) != null;
        var number = J.Str(input, numberField)?.Trim();
        if (string.IsNullOrEmpty(number))
            number = null;
        else if (number.Length > 255)
            errors.Add($"The {kind.ToLowerInvariant()} number must not be more than 255 characters long.");
        else if (Taken(number, out var holder))
            errors.Add(isInvoice
                ? $"Invoice number {number} is already in use with Reference Number {((string?)holder!["Reference"] is { Length: > 0 } reference ? reference : "(none)")}."
                : $"Credit note number {number} already exists.");

        var lines = new JsonArray();
        decimal lineTotal = 0, taxTotal = 0;
        foreach (var line in J.Arr(input, "LineItems")?.OfType<JsonObject>() ?? [])
        {
            var built = BuildLine(line, lineAmountTypes ?? "Exclusive", errors);
            lineTotal += (decimal)built["LineAmount"]!;
            taxTotal += (decimal)built["TaxAmount"]!;
            lines.Add(built);
        }
        var (subTotal, total) = lineAmountTypes == "Inclusive" ? (lineTotal - taxTotal, lineTotal) : (lineTotal, lineTotal + taxTotal);

        var document = new JsonObject
        {
            ["Type"] = type,
            [idField] = Guid.Empty.ToString(),
            [numberField] = number,
            ["Reference"] = J.Str(input, "Reference"),
            ["Contact"] = contact == null ? J.Obj(input, "Contact")?.DeepClone() : new JsonObject
            {
                ["ContactID"] = contact["ContactID"]?.DeepClone(), ["Name"] = contact["Name"]?.DeepClone(),
                ["EmailAddress"] = contact["EmailAddress"]?.DeepClone(), ["ContactStatus"] = contact["ContactStatus"]?.DeepClone()
            },
            ["Date"] = J.MsDate(date),
            ["DateString"] = J.DateString(date)
        };
        if (dueDate is { } due)
        {
            document["DueDate"] = J.MsDate(due);
            document["DueDateString"] = J.DateString(due);
        }
        document["Status"] = status;
        document["LineAmountTypes"] = lineAmountTypes ?? J.Str(input, "LineAmountTypes");
        document["LineItems"] = lines;
        document["SubTotal"] = subTotal;
        document["TotalTax"] = taxTotal;
        document["Total"] = total;
        if (isInvoice)
        {
            document["AmountDue"] = total;
            document["AmountPaid"] = 0m;
            document["AmountCredited"] = 0m;
            document["Url"] = J.Str(input, "Url");
            document["SentToContact"] = false;
            document["Payments"] = new JsonArray();
            document["CreditNotes"] = new JsonArray();
        }
        else
        {
            document["RemainingCredit"] = total;
            document["Allocations"] = new JsonArray();
            document["Payments"] = new JsonArray();
        }
        document["CurrencyCode"] = currency;
        document["CurrencyRate"] = currencyRate;
        document["BrandingThemeID"] = themeId;
        document["HasAttachments"] = false;
        document["UpdatedDateUTC"] = J.MsDate(state.Now);
        if (errors.Count > 0)
            return document;

        document[idField] = Guid.NewGuid().ToString();
        if (number == null)
        {
            var counterName = isInvoice ? "InvoiceCounter" : "CreditNoteCounter";
            do
            {
                var next = (int)_tenant.Data[counterName]! + 1;
                _tenant.Data[counterName] = next;
                number = $"{(isInvoice ? "INV" : "CN")}-{next:0000}";
            }
            while (Taken(number, out _));
            document[numberField] = number;
        }
        _tenant.List(listName).Add(document);
        if (isInvoice)
            contact!["IsCustomer"] = true;
        if (status == "AUTHORISED")
            AdjustStock(document, isInvoice ? -1 : 1);
        return document;
    }

    private JsonObject BuildLine(JsonObject input, string lineAmountTypes, List<string> errors)
    {
        var itemCode = J.Str(input, "ItemCode");
        var item = itemCode == null ? null : _tenant.List("Items").OfType<JsonObject>()
            .FirstOrDefault(candidate => string.Equals((string?)candidate["Code"], itemCode, StringComparison.OrdinalIgnoreCase));
        if (itemCode != null && item == null)
            errors.Add($"Item code '{itemCode}' is not valid.");
        var sales = J.Obj(item, "SalesDetails");

        var quantity = J.Dec(input, "Quantity") ?? 1m;
        var unitAmount = Round(J.Dec(input, "UnitAmount") ?? J.Dec(sales, "UnitPrice") ?? 0m, UnitDecimals);
        var accountCode = J.Str(input, "AccountCode") ?? J.Str(sales, "AccountCode");
        var account = CheckAccount(accountCode, errors);
        var taxType = J.Str(input, "TaxType") ?? J.Str(sales, "TaxType") ?? (string?)account?["TaxType"];
        var taxRate = CheckTaxType(taxType, errors);
        var rate = taxRate == null ? 0m : J.Dec(taxRate, "EffectiveRate") ?? 0m;

        var lineAmount = Round(quantity * unitAmount, 2);
        var taxAmount = lineAmountTypes == "NoTax" ? 0m
            : J.Dec(input, "TaxAmount") is { } sent ? Round(sent, 2)
            : lineAmountTypes == "Inclusive" ? Round(lineAmount * rate / (100m + rate), 2)
            : Round(lineAmount * rate / 100m, 2);

        var tracking = new JsonArray();
        foreach (var entry in J.Arr(input, "Tracking")?.OfType<JsonObject>() ?? [])
        {
            var categoryName = J.Str(entry, "Name");
            var category = _tenant.List("TrackingCategories").OfType<JsonObject>().FirstOrDefault(candidate =>
                (string?)candidate["Status"] == "ACTIVE" && (string.Equals((string?)candidate["Name"], categoryName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals((string?)candidate["TrackingCategoryID"], J.Str(entry, "TrackingCategoryID"), StringComparison.OrdinalIgnoreCase)));
            var optionName = J.Str(entry, "Option");
            var option = J.Arr(category, "Options")?.OfType<JsonObject>().FirstOrDefault(candidate =>
                (string?)candidate["Status"] == "ACTIVE" && string.Equals((string?)candidate["Name"], optionName, StringComparison.OrdinalIgnoreCase));
            if (category == null)
                errors.Add($"Tracking category '{categoryName}' is not an active tracking category.");
            else if (option == null)
                errors.Add($"Tracking option '{optionName}' is not an active option of tracking category '{category["Name"]}'.");
            else
                tracking.Add(new JsonObject
                {
                    ["TrackingCategoryID"] = category["TrackingCategoryID"]?.DeepClone(), ["Name"] = category["Name"]?.DeepClone(),
                    ["TrackingOptionID"] = option["TrackingOptionID"]?.DeepClone(), ["Option"] = option["Name"]?.DeepClone()
                });
        }

        var line = new JsonObject
        {
            ["LineItemID"] = Guid.NewGuid().ToString(),
            ["Description"] = J.Str(input, "Description") ?? J.Str(item, "Description") ?? J.Str(item, "Name"),
            ["Quantity"] = quantity,
            ["UnitAmount"] = unitAmount
        };
        if (item != null)
            line["ItemCode"] = item["Code"]?.DeepClone();
        line["AccountCode"] = accountCode;
        line["TaxType"] = taxType;
        line["TaxAmount"] = taxAmount;
        line["LineAmount"] = lineAmount;
        line["Tracking"] = tracking;
        return line;
    }

    private JsonObject NewPayment(JsonObject input, List<string> errors)
    {
        var invoiceRef = J.Obj(input, "Invoice");
        var creditNoteRef = J.Obj(input, "CreditNote");
        JsonObject? document = null;
        if (invoiceRef != null)
        {
            document = Find("Invoices", "InvoiceID", J.Str(invoiceRef, "InvoiceID")) ?? Find("Invoices", "InvoiceNumber", J.Str(invoiceRef, "InvoiceNumber"));
            if (document == null)
                errors.Add("The invoice could not be found.");
        }
        else if (creditNoteRef != null)
        {
            document = Find("CreditNotes", "CreditNoteID", J.Str(creditNoteRef, "CreditNoteID")) ?? Find("CreditNotes", "CreditNoteNumber", J.Str(creditNoteRef, "CreditNoteNumber"));
            if (document == null)
                errors.Add("The credit note could not be found.");
        }
        else
            errors.Add("A payment must reference an Invoice or a CreditNote.");

        var accountRef = J.Obj(input, "Account");
        var account = Find("Accounts", "AccountID", J.Str(accountRef, "AccountID")) ?? Find("Accounts", "Code", J.Str(accountRef, "Code"));
        if (account == null)
            errors.Add("Account could not be found.");
        else if ((string?)account["Status"] != "ACTIVE" || ((string?)account["Type"] != "BANK" && J.Bool(account, "EnablePaymentsToAccount") != true))
            errors.Add("Account type is invalid for making a payment to/from.");

        var amount = J.Dec(input, "Amount");
        if (amount is not > 0)
            errors.Add("Payment amount must be greater than zero.");
        var date = ReadDate(input, "Date", errors) ?? Today;

        var isInvoice = invoiceRef != null;
        if (document != null)
        {
            var outstanding = J.Dec(document, isInvoice ? "AmountDue" : "RemainingCredit") ?? 0m;
            if ((string?)document["Status"] != "AUTHORISED")
                errors.Add("Payments can only be made against Authorised documents.");
            else if (amount > outstanding)
                errors.Add($"Payment amount ({amount}) exceeds the amount outstanding on this document ({outstanding}).");
        }
        if (errors.Count > 0)
            return (JsonObject)input.DeepClone();

        var paid = Round(amount!.Value, 2);
        var currencyRate = J.Dec(input, "CurrencyRate") ?? J.Dec(document, "CurrencyRate") ?? 1m;
        var payment = new JsonObject
        {
            ["PaymentID"] = Guid.NewGuid().ToString(),
            ["Date"] = J.MsDate(date),
            ["Amount"] = paid,
            ["Reference"] = J.Str(input, "Reference"),
            ["CurrencyRate"] = currencyRate,
            ["PaymentType"] = isInvoice ? "ACCRECPAYMENT" : "ARCREDITPAYMENT",
            ["Status"] = "AUTHORISED",
            ["IsReconciled"] = false,
            ["HasAccount"] = true,
            ["Account"] = new JsonObject { ["AccountID"] = account!["AccountID"]?.DeepClone(), ["Code"] = account["Code"]?.DeepClone(), ["Name"] = account["Name"]?.DeepClone() },
            [isInvoice ? "Invoice" : "CreditNote"] = isInvoice
                ? new JsonObject { ["InvoiceID"] = document!["InvoiceID"]?.DeepClone(), ["InvoiceNumber"] = document["InvoiceNumber"]?.DeepClone(), ["Type"] = document["Type"]?.DeepClone(), ["Contact"] = document["Contact"]?.DeepClone(), ["CurrencyCode"] = document["CurrencyCode"]?.DeepClone() }
                : new JsonObject { ["CreditNoteID"] = document!["CreditNoteID"]?.DeepClone(), ["CreditNoteNumber"] = document["CreditNoteNumber"]?.DeepClone(), ["Type"] = document["Type"]?.DeepClone(), ["Contact"] = document["Contact"]?.DeepClone(), ["CurrencyCode"] = document["CurrencyCode"]?.DeepClone() },
            ["UpdatedDateUTC"] = J.MsDate(state.Now)
        };
        _tenant.List("Payments").Add(payment);

        ((JsonArray)document["Payments"]!).Add(new JsonObject
        {
            ["PaymentID"] = payment["PaymentID"]?.DeepClone(), ["Date"] = payment["Date"]?.DeepClone(), ["Amount"] = paid,
            ["Reference"] = payment["Reference"]?.DeepClone(), ["CurrencyRate"] = currencyRate, ["HasAccount"] = true
        });
        if (isInvoice)
        {
            document["AmountPaid"] = (J.Dec(document, "AmountPaid") ?? 0m) + paid;
            document["AmountDue"] = (J.Dec(document, "AmountDue") ?? 0m) - paid;
            SettleIfZero(document, "AmountDue", date);
        }
        else
        {
            document["RemainingCredit"] = (J.Dec(document, "RemainingCredit") ?? 0m) - paid;
            SettleIfZero(document, "RemainingCredit", date);
        }
        return payment;
    }

    private JsonObject Allocate(JsonObject creditNote, JsonObject input, List<string> errors)
    {
        var invoiceId = J.Str(J.Obj(input, "Invoice"), "InvoiceID");
        var invoice = Find("Invoices", "InvoiceID", invoiceId);
        if (invoice == null)
            errors.Add("The invoice could not be found.");
        var amount = J.Dec(input, "Amount");
        if (amount is not > 0)
            errors.Add("The amount to allocate must be greater than zero.");
        var date = ReadDate(input, "Date", errors) ?? Today;

        var remaining = J.Dec(creditNote, "RemainingCredit") ?? 0m;
        if ((string?)creditNote["Status"] != "AUTHORISED")
            errors.Add($"Credit note {creditNote["CreditNoteNumber"]} is {creditNote["Status"]}; only AUTHORISED credit notes can be allocated.");
        else if (amount > remaining)
            errors.Add($"The amount to allocate ({amount}) exceeds the remaining credit on the credit note ({remaining}).");
        if (invoice != null)
        {
            var due = J.Dec(invoice, "AmountDue") ?? 0m;
            if ((string?)invoice["Status"] != "AUTHORISED")
                errors.Add($"Invoice {invoice["InvoiceNumber"]} is {invoice["Status"]}; credit can only be allocated to AUTHORISED invoices.");
            else if (amount > due)
                errors.Add($"The amount to allocate ({amount}) exceeds the amount due on the invoice ({due}).");
            if ((string?)invoice["CurrencyCode"] != (string?)creditNote["CurrencyCode"])
                errors.Add("The credit note and the invoice must be in the same currency.");
            if (!string.Equals(J.Str(J.Obj(invoice, "Contact"), "ContactID"), J.Str(J.Obj(creditNote, "Contact"), "ContactID"), StringComparison.OrdinalIgnoreCase))
                errors.Add("The credit note and the invoice must belong to the same contact.");
        }
        if (errors.Count > 0)
            return (JsonObject)input.DeepClone();

        var allocated = Round(amount!.Value, 2);
        var allocation = new JsonObject
        {
            ["AllocationID"] = Guid.NewGuid().ToString(),
            ["Amount"] = allocated,
            ["Date"] = J.MsDate(date),
            ["Invoice"] = new JsonObject { ["InvoiceID"] = invoice!["InvoiceID"]?.DeepClone(), ["InvoiceNumber"] = invoice["InvoiceNumber"]?.DeepClone() },
            ["CreditNote"] = new JsonObject { ["CreditNoteID"] = creditNote["CreditNoteID"]?.DeepClone(), ["CreditNoteNumber"] = creditNote["CreditNoteNumber"]?.DeepClone() },
            ["IsDeleted"] = false
        };
        creditNote["RemainingCredit"] = remaining - allocated;
        ((JsonArray)creditNote["Allocations"]!).Add(allocation.DeepClone());
        SettleIfZero(creditNote, "RemainingCredit", date);

        invoice["AmountDue"] = (J.Dec(invoice, "AmountDue") ?? 0m) - allocated;
        invoice["AmountCredited"] = (J.Dec(invoice, "AmountCredited") ?? 0m) + allocated;
        ((JsonArray)invoice["CreditNotes"]!).Add(new JsonObject
        {
            ["CreditNoteID"] = creditNote["CreditNoteID"]?.DeepClone(), ["CreditNoteNumber"] = creditNote["CreditNoteNumber"]?.DeepClone(),
            ["AppliedAmount"] = allocated, ["Total"] = creditNote["Total"]?.DeepClone(), ["Date"] = J.MsDate(date)
        });
        SettleIfZero(invoice, "AmountDue", date);
        return allocation;
    }

    /// <summary>DRAFT and SUBMITTED invoices may be deleted or approved; an AUTHORISED one without payments or credit may be voided.</summary>
    private Answer ChangeInvoiceStatus(string id, JsonObject input)
    {
        var invoice = Find("Invoices", "InvoiceID", id);
        if (invoice == null)
            return NotFound();
        // Only Status and InvoiceID are read from the body, while Xero's POST on one invoice also
        // updates a draft's other fields, such as its lines and dates.
        var element = J.Arr(input, "Invoices")?.OfType<JsonObject>().FirstOrDefault() ?? new JsonObject();
        var sentId = J.Str(element, "InvoiceID");
        var current = (string)invoice["Status"]!;
        var wanted = J.Str(element, "Status")?.ToUpperInvariant() ?? current;
        var allowed = current switch
        {
            "DRAFT" => new[] { "DRAFT", "SUBMITTED", "AUTHORISED", "DELETED" },
            "SUBMITTED" => ["SUBMITTED", "DRAFT", "AUTHORISED", "DELETED"],
            "AUTHORISED" => ["AUTHORISED", "VOIDED"],
            _ => [current]
        };

        string? error = null;
        if (sentId != null && !string.Equals(sentId, id, StringComparison.OrdinalIgnoreCase))
            error = $"The InvoiceID {sentId} in the body does not match the InvoiceID {id} of the address.";
        else if (wanted == "VOIDED" && current is ("AUTHORISED" or "PAID") && ((J.Dec(invoice, "AmountPaid") ?? 0) > 0 || (J.Dec(invoice, "AmountCredited") ?? 0) > 0))
            error = "This document cannot be edited as it has a payment or credit note allocated to it.";
        else if (!allowed.Contains(wanted))
            error = $"Invoice not of valid status for modification: invoice {invoice["InvoiceNumber"]} is {current} and cannot become {wanted}.";
        if (error != null)
            return Invalid([WithErrors((JsonObject)element.DeepClone(), [error])]);

        if (wanted != current)
        {
            invoice["Status"] = wanted;
            invoice["UpdatedDateUTC"] = J.MsDate(state.Now);
            if (wanted == "AUTHORISED")
                AdjustStock(invoice, -1);
            if (current == "AUTHORISED" && wanted == "VOIDED")
                AdjustStock(invoice, 1);
            if (wanted is "VOIDED" or "DELETED")
                invoice["AmountDue"] = 0m;
        }
        return Ok(Envelope("Invoices", [Shape((JsonObject)invoice.DeepClone())]));
    }

    private Answer EmailInvoice(string id)
    {
        var invoice = Find("Invoices", "InvoiceID", id);
        if (invoice == null)
            return NotFound();
        var status = (string?)invoice["Status"];
        var contact = Find("Contacts", "ContactID", J.Str(J.Obj(invoice, "Contact"), "ContactID"));
        string? error = null;
        if ((string?)invoice["Type"] != "ACCREC" || status is not ("AUTHORISED" or "PAID"))
            error = $"Invoice {invoice["InvoiceNumber"]} is {status}; only AUTHORISED or PAID sales invoices can be emailed.";
        else if (string.IsNullOrWhiteSpace(J.Str(contact, "EmailAddress")))
            error = $"The contact {contact?["Name"]} has no email address to send the invoice to.";
        if (error != null)
            return Invalid([WithErrors(new JsonObject { ["InvoiceID"] = id }, [error])]);
        // No mail is sent here: only SentToContact is set, while Xero mails the invoice to the
        // contact.
        invoice["SentToContact"] = true;
        return new Answer(204, null);
    }

    #endregion

    #region Helpers

    private JsonObject? Find(string list, string field, string? value) => value == null ? null :
        _tenant.List(list).OfType<JsonObject>().FirstOrDefault(element => string.Equals(J.Str(element, field), value, StringComparison.OrdinalIgnoreCase));

    /// <summary>The active account with this code; adds an error when the code is given but unknown.</summary>
    private JsonObject? CheckAccount(string? code, List<string> errors)
    {
        if (code == null)
            return null;
        var account = _tenant.List("Accounts").OfType<JsonObject>().FirstOrDefault(candidate => (string?)candidate["Code"] == code && (string?)candidate["Status"] == "ACTIVE");
        if (account == null)
            errors.Add($"Account code '{code}' is not a valid code for this document.");
        return account;
    }

    /// <summary>The active sales tax rate of this type; adds an error when the type is given but unknown or not for revenue.</summary>
    private JsonObject? CheckTaxType(string? taxType, List<string> errors)
    {
        if (taxType == null)
            return null;
        var rate = _tenant.List("TaxRates").OfType<JsonObject>().FirstOrDefault(candidate =>
            (string?)candidate["TaxType"] == taxType && (string?)candidate["Status"] == "ACTIVE" && J.Bool(candidate, "CanApplyToRevenue") == true);
        if (rate == null)
            errors.Add($"The TaxType code '{taxType}' does not exist or cannot be used with this type of transaction.");
        return rate;
    }

    private static DateTime? ReadDate(JsonObject input, string field, List<string> errors)
    {
        var text = J.Str(input, field);
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (J.TryDate(text, out var date))
            return date;
        errors.Add($"The {field} '{text}' is not a valid date; use yyyy-MM-dd.");
        return null;
    }

    private static void SettleIfZero(JsonObject document, string field, DateTime date)
    {
        if ((J.Dec(document, field) ?? 0m) > 0m)
            return;
        document["Status"] = "PAID";
        document["FullyPaidOnDate"] = J.MsDate(date);
    }

    /// <summary>Moves the stock of inventory-tracked items on approval (sign -1 for a sale, +1 for a credit or a void).</summary>
    private void AdjustStock(JsonObject document, int sign)
    {
        foreach (var line in J.Arr(document, "LineItems")?.OfType<JsonObject>() ?? [])
        {
            var item = Find("Items", "Code", J.Str(line, "ItemCode"));
            if (item == null || J.Bool(item, "IsTrackedAsInventory") != true)
                continue;
            item["QuantityOnHand"] = (J.Dec(item, "QuantityOnHand") ?? 0m) + sign * (J.Dec(line, "Quantity") ?? 0m);
            item["UpdatedDateUTC"] = J.MsDate(state.Now);
        }
    }

    private static decimal Round(decimal value, int decimals) => Math.Round(value, decimals, MidpointRounding.AwayFromZero);

    private JsonObject Envelope(string name, IEnumerable<JsonNode> elements) => new()
    {
        ["Id"] = Guid.NewGuid().ToString(),
        ["Status"] = "OK",
        ["ProviderName"] = _grant.App.Name,
        ["DateTimeUTC"] = $"/Date({state.Now.ToUnixTimeMilliseconds()})/",
        [name] = new JsonArray(elements.ToArray())
    };

    private static JsonObject WithErrors(JsonObject element, List<string> errors)
    {
        var copy = (JsonObject)element.DeepClone();
        copy["HasValidationErrors"] = true;
        copy["StatusAttributeString"] = "ERROR";
        copy["ValidationErrors"] = new JsonArray(errors.Select(message => (JsonNode)new JsonObject { ["Message"] = message }).ToArray());
        return copy;
    }

    private static Answer Ok(JsonObject body) => new(200, body);

    private static Answer Invalid(IEnumerable<JsonObject> elements) => new(400, new JsonObject
    {
        ["ErrorNumber"] = 10,
        ["Type"] = "ValidationException",
        ["Message"] = "A validation exception occurred",
        ["Elements"] = new JsonArray(elements.Select(element => (JsonNode)element).ToArray())
    });

    private static Answer QueryError(string message) =>
        new(400, new JsonObject { ["ErrorNumber"] = 16, ["Type"] = "QueryParseException", ["Message"] = message });

    private static Answer NotFound() => new(404, Identity.Problem(404, "NotFound", "The resource you're looking for cannot be found"));

    #endregion
}
