/*
 * Sends one order sync record to Xero as an invoice and settles the record's state from the
 * outcome. A record that already has an invoice id is linked without a request. Otherwise export
 * blockers, the store and the configuration are checked, the invoice is built and a contact is
 * resolved. Records that failed before are looked up in Xero first. Items are resolved and the
 * invoice is created with an idempotency key. Every path ends in one of the helpers that link,
 * skip, postpone or fail the record, so the record is always updated before returning.
 */
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Logging;
using Nop.Services.Orders;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.XeroAccounting.Api;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Infrastructure.Cache;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services;

public partial class XeroAccountingService : IXeroAccountingService
{
	public async Task<XeroUploadResult> ExportRecordAsync(XeroOrderSync record, Order order, XeroAccountingSettings settings, UploadSource source, Store store = null, XeroConnection connection = null)
	{
		if (record.Status == XeroSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.InvoiceId))
			return GetExistingResult(record);
		order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
		// A record that has an invoice id but another status, except Voided, is marked as uploaded
		// without a new request; a voided record goes on to create a fresh invoice.
		if (order is not null && !string.IsNullOrWhiteSpace(record.InvoiceId) && record.Status != XeroSyncStatus.Voided)
		{
			record.Status = XeroSyncStatus.Uploaded;
			record.LastError = null;
			record.NextAttemptOnUtc = null;
			await _orderSyncRepository.UpdateAsync(record);
			return GetExistingResult(record);
		}

		// A blocker reason skips the record instead of failing it, so it uses no attempts and
		// ScanOrdersAsync can queue it again.
		var exportBlocker = GetExportBlocker(order, settings, source);
		if (exportBlocker is not null)
			return await SkipRecordAsync(record, order, settings, exportBlocker);
		// A store passed in from the scheduled run is reused; the manual path loads it from the
		// order.
		store ??= await _storeService.GetStoreByIdAsync(order.StoreId);
		if (store is null)
		{
			var missingStoreMessage = $"Xero: order {order.CustomOrderNumber} would not load store {order.StoreId}";

			// A missing store is not retryable, so this failure does not wait for a later retry.
			return await FailUploadAsync(record, order, settings, missingStoreMessage, null, XeroLogType.OrderUpload, retryable: false);
		}
		if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
			return await SkipRecordAsync(record, order, settings, "Xero: sync is disabled or not connected for the order's store");

		// A shared connection from the scheduled run is reused; otherwise one is built for the
		// order's store.
		connection ??= await CreateConnectionAsync(settings, order.StoreId);
		record.LastSource = source;

		var draft = await _invoiceBuilder.BuildInvoiceAsync(order, settings, store);
		if (!string.IsNullOrEmpty(draft.Error))
			return await FailUploadAsync(record, order, settings, draft.Error, null, draft.FailedStep, retryable: draft.Retryable, sku: draft.Sku);

		var contact = await ResolveContactAsync(order, settings, connection);
		// A contact request that hit a connection problem postpones the record and stops the run
		// instead of counting an attempt.
		if (contact.StopRun)
			return await PostponeAsync(record, order, settings, contact.Error, contact.RetryAtUtc);

		if (string.IsNullOrWhiteSpace(contact.ContactId))
			return await FailUploadAsync(record, order, settings, $"Xero: {contact.Error}", contact.Details, XeroLogType.Contact, retryable: true);
		draft.Invoice.Contact = new XeroContactRef { ContactID = contact.ContactId };
		// The lookup runs only when the invoice has no number of its own and the record was tried
		// before. Example: a first attempt has Attempts 0 and no LastError, so no lookup is made;
		// after one failure Attempts is 1 and Xero is searched, in case the earlier try created
		// the invoice.
		var allowLookup = string.IsNullOrWhiteSpace(draft.Invoice.InvoiceNumber) && (record.Attempts > 0 || !string.IsNullOrWhiteSpace(record.LastError));
		if (allowLookup)
		{
			var lookup = await FindExistingInvoiceAsync(order, connection, draft);
			if (lookup.StopRun)
				return await PostponeAsync(record, order, settings, lookup.Error, lookup.RetryAtUtc);
			if (!string.IsNullOrEmpty(lookup.Error))
				return await FailUploadAsync(record, order, settings, $"Xero: the order {order.CustomOrderNumber} could not be checked for an existing invoice - {lookup.Error}", lookup.Details, XeroLogType.OrderUpload, retryable: true);
			if (lookup.Match is not null)
				return await LinkExistingAsync(record, order, settings, connection, lookup.Match, "matched on the reference order number");
		}

		await ResolveItemsAsync(draft, settings, connection, order);
		// The idempotency key is built from "invoice" and the order id.
		var response = await _xeroHttpClient.CreateInvoiceAsync(connection, draft.Invoice, NewIdempotencyKey("invoice", order.Id));
		var created = response.Data?.Invoices?.FirstOrDefault();
        // Success needs a returned invoice id and no validation error flag; anything else falls
        // through to the failure handling.
        if (response.IsSuccess && !string.IsNullOrWhiteSpace(created?.InvoiceID) && created.HasValidationErrors != true)
			return await LinkUploadedAsync(record, order, settings, connection, created, draft, response);
		// Connection problems postpone the record with the retry time from the response instead of
		// counting an attempt.
		if (response.IsConnectionProblem)
			return await PostponeAsync(record, order, settings, response.Error, response.RetryAtUtc);
		// A reference-in-use rejection for a numbered invoice is checked against Xero: a match for
		// this order is linked, an invoice of another order fails without retry, and no match
		// falls through to the general failure.
		if (response.IsValidationError
			&& !string.IsNullOrWhiteSpace(draft.Invoice.InvoiceNumber)
			&& (response.Error?.Contains("already in use with Reference Number", StringComparison.InvariantCultureIgnoreCase) ?? false))
		{
			var existing = await FindExistingInvoiceAsync(order, connection, draft);
			if (existing.StopRun)
				return await PostponeAsync(record, order, settings, existing.Error, existing.RetryAtUtc);
			if (existing.Match is not null)
				return await LinkExistingAsync(record, order, settings, connection, existing.Match, "matched on the reference order number");
			if (existing.Other is not null)
			{
				var postSaveSummary = $"Xero: the rejected invoice reference {existing.Other.InvoiceNumber} is already in use by {existing.Other.Contact?.Name} ({existing.Other.Total} {existing.Other.CurrencyCode}); the order is not linked to that invoice";
				return await FailUploadAsync(record, order, settings, postSaveSummary + " - confirm it is linked to its own Xero invoice", response.FormatDetails(), XeroLogType.OrderUpload, retryable: false);
			}
		}
		// The cached contact id is removed so the next attempt resolves the contact again.
		await _staticCacheManager.RemoveAsync(XeroCacheKeys.ContactIdCacheKey, connection.TenantId, contact.CacheKey);

		// Formatted validation errors are preferred, then the response error, then a fixed text.
		var failureMessage = XeroHttpClient.FormatValidationErrors(created?.ValidationErrors) ?? response.Error ?? "Xero OMG! rejected this invoice";
		return await FailUploadAsync(record, order, settings, failureMessage, response.FormatDetails(), XeroLogType.OrderUpload, retryable: true);
	}
}
