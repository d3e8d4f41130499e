/*
 * Runs the export of pending orders, payments and refunds to Xero, either for all stores on a
 * schedule or for a single order on request. ExportOrdersAsync checks the license and then calls
 * ExportOrdersPerStoreAsync for each selected store, collecting counters and errors in one
 * XeroRunResult. Each store pass, the manual invoice export and the manual payment creation all
 * hold the same per-store semaphore from GetStoreLock, so the three never run at once for a store.
 * A store pass handles due invoices first, then payments, then refunds. It stops the whole store
 * as soon as one result asks for it.
 */
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using MelveVo.Plugin.Misc.XeroAccounting.Domain;
using MelveVo.Plugin.Misc.XeroAccounting.Logger;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.XeroAccounting.Services
{
    /// <summary>
    /// Represents the Xero Accounting services
    /// </summary>
    public partial class XeroAccountingService : IXeroAccountingService
    {
        #region Methods

        /// <summary>
        /// Export pending orders for one store
        /// </summary>
        /// <param name="store">The store to process</param>
        /// <param name="runResult">The run result to update</param>
        /// <param name="waitForRun">A value indicating whether to wait for an active run</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// </returns>
        protected virtual async Task ExportOrdersPerStoreAsync(Store store, XeroRunResult runResult, bool waitForRun)
        {
            // Settings are loaded for this store, so each store exports with its own connection
            // and options.
            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(store.Id);

            // This check runs before the lock is taken, so a disabled store is neither counted nor
            // marked busy.
            if (!await IsEnabledAndConfiguredAsync(settings, store.Id))
                return;
            // The same lock is used by the manual export and the manual payment methods, which
            // wait up to ManualRunWait for it.
            var semaphore = GetStoreLock(store.Id);
            // A scheduled run uses a zero timeout and gives up at once if the store is busy, while
            // a manual run waits up to ManualRunWait; either way IsBusy tells the caller the store
            // was skipped.
            if (!await semaphore.WaitAsync(waitForRun ? XeroAccountingDefaults.ManualRunWait : TimeSpan.Zero))
            {
                runResult.IsBusy = true;
                return;
            }

            // Every return inside this block still passes through the finally below, so the lock
            // is released on all paths.
            try
            {
                // Scanning finds and requeues orders only for the OnSchedule trigger; with other
                // triggers the queue is filled elsewhere.
                if (settings.ExportTrigger == ExportTrigger.OnSchedule)
                    await ScanOrdersAsync(store, settings);

                // Missing payment rows are queued before the due payments are read, so any row
                // added here can be picked up in the same pass.
                if (settings.CreatePayments)
                    await _orderSyncService.QueueMissingPaymentsAsync(store.Id, XeroAccountingDefaults.QueueBatchSize);

                // A single timestamp is taken so the three due queries use the same cutoff.
                var now = DateTime.UtcNow;
                var dueRecords = await _orderSyncService.GetDueAsync(store.Id, now, XeroAccountingDefaults.QueueBatchSize);
                // With payments turned off, an empty list stands in and no payment query is made.
                IList<XeroOrderSync> duePayments = settings.CreatePayments
                    ? await _orderSyncService.GetDuePaymentsAsync(store.Id, now, XeroAccountingDefaults.QueueBatchSize)
                    : new List<XeroOrderSync>();
                var dueRefunds = await _orderSyncService.GetDueRefundsAsync(store.Id, now, XeroAccountingDefaults.QueueBatchSize);
                // When nothing is due, the method returns before the daily limit check and before
                // a connection is created.
                if (!dueRecords.Any() && !duePayments.Any() && !dueRefunds.Any())
                    return;

                // The daily limit is tracked per tenant, so the store is abandoned before any
                // request once its tenant is at the limit.
                if (XeroHttpClient.IsDailyLimitReached(settings.TenantId))
                {
                    runResult.DailyLimitReached = true;
                    return;
                }

                // One connection is built and shared by every invoice, payment and refund in this
                // pass.
                var connection = await CreateConnectionAsync(settings, store.Id);

                foreach (var record in dueRecords)
                {
                    // Processed counts each invoice attempt, including those that throw.
                    runResult.Processed++;
                    XeroUploadResult result;
                    try
                    {
                        // Both the order and the store are known here or loaded on demand; the
                        // order is passed as null and ExportRecordAsync loads it.
                        result = await ExportRecordAsync(record, null, settings, UploadSource.Scheduled, store, connection);
                    }
                    catch (Exception exception)
                    {
                        // An exception is recorded as a retryable failed attempt, so it counts
                        // toward the abandon limit like any other failure.
                        result = await FailUploadAsync(record, null, settings, exception.Message, exception.ToString(), XeroLogType.OrderUpload, true);
                    }

                    // A result with StopRun set is not added to Failed, because the record was
                    // postponed rather than failed.
                    CountUploadResult(runResult, result);

                    // A stop result, such as a postponement when Xero cannot be reached, ends the
                    // whole store pass; the remaining invoices, payments and refunds wait for a
                    // later run.
                    if (result.StopRun)
                    {
                        StopStore(runResult, store, settings, result.ErrorMessage);
                        return;
                    }
                }

                foreach (var record in duePayments)
                {
                    XeroUploadResult result;
                    try
                    {
                        // Payments run only after all due invoices, so an invoice uploaded earlier
                        // in this pass is already linked.
                        result = await CreatePaymentForRecordAsync(record, null, settings, UploadSource.Scheduled, connection);
                    }
                    catch (Exception exception)
                    {
                        // On an exception the result is rebuilt from the record, and
                        // ApplyPaymentOutcomeAsync writes the error into it and onto the record.
                        result = GetExistingResult(record);
                        await ApplyPaymentOutcomeAsync(record, null, settings, new PaymentOutcome
                        {
                            Error = exception.Message,
                            Details = exception.ToString()
                        }, result);
                    }

                    CountPaymentResult(runResult, result);

                    if (result.StopRun)
                    {
                        // A payment failure may leave ErrorMessage empty, so PaymentError is used
                        // as a fallback for the stop reason.
                        StopStore(runResult, store, settings, result.ErrorMessage ?? result.PaymentError);
                        return;
                    }
                }

                foreach (var refund in dueRefunds)
                {
                    try
                    {
                        // sent is three-valued: true counts a refund as created, false counts it
                        // as failed and null counts neither.
                        var (sent, stopRun) = await SendRefundAsync(refund, settings, connection, UploadSource.Scheduled);
                        if (sent == true)
                            runResult.RefundsCreated++;
                        else if (sent == false)
                            runResult.RefundsFailed++;

                        if (stopRun)
                        {
                            // The refund's LastError serves as the stop reason, since
                            // SendRefundAsync returns no message.
                            StopStore(runResult, store, settings, refund.LastError);
                            return;
                        }
                    }
                    catch (Exception exception)
                    {
                        // A refund exception counts and records a retryable failure but lets the
                        // loop go on with the next refund.
                        runResult.RefundsFailed++;
                        await FailRefundAsync(refund, null, settings, exception.Message, exception.ToString(), true);
                    }
                }
            }
            finally
            {
                // The lock is only released here; the early returns before the lock was taken
                // never reach this block.
                semaphore.Release();
            }
        }

        /// <summary>
        /// Export pending Xero sync records for one store or all stores
        /// </summary>
        /// <param name="storeId">The store identifier</param>
        /// <param name="waitForRun">A value indicating whether to wait for an active scheduled run</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the export run result
        /// </returns>
        public virtual async Task<XeroRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false)
        {
            // One result gathers the counters and errors of every store in the run.
            var runResult = new XeroRunResult();
			// A license error stops the run before any store is touched and is returned as the
			// only error.
			var licenseError = await CheckLicenseAsync();
			if (!string.IsNullOrEmpty(licenseError))
			{
				await _logger.WarningAsync(licenseError);
				runResult.Errors.Add(licenseError);
				return runResult;
			}
            var stores = await _storeService.GetAllStoresAsync();
            foreach (var store in stores)
            {
                // A null storeId runs every store; a given id runs only the matching store, and an
                // unknown id runs none.
                if (storeId.HasValue && store.Id != storeId.Value)
                    continue;

                // A failure in one store is caught, so the other stores still export.
                try
                {
                    await ExportOrdersPerStoreAsync(store, runResult, waitForRun);
                }
                catch (Exception exception)
                {
                    runResult.Errors.Add(store.Name + ": " + exception.Message);

                    await _logger.ErrorAsync($"Xero Accounting export failure for store {store.Id} ({store.Name})", exception);
                    // Settings are reloaded here because the store pass keeps its settings to
                    // itself, and the plugin log needs them.
                    var storeSettings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(store.Id);
                    await _logService.LogAsync(storeSettings, store.Id, XeroLogType.Connection, XeroLogLevel.Error,
                        "Xero Accounting export failure for store " + store.Name + ": " + exception.Message, exception.ToString());
                }
            }

            return runResult;
        }

        /// <summary>
        /// Export a single order to Xero and wait for the result
        /// </summary>
        /// <param name="orderId">The order identifier</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the Xero sync record and upload result
        /// </returns>
        public virtual async Task<(XeroOrderSync Record, XeroUploadResult Result)> ExportOrderManuallyAsync(int orderId)
        {
            // A deleted order is treated the same as a missing one.
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order is null || order.Deleted)
                return (null, ErrorResult($"Order {orderId} could not be found."));

            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return (null, ErrorResult("The Xero Accounting plugin is disabled or incomplete for this store."));

            // Unlike the scheduled run, the license is checked after the store checks, so a
            // disabled store reports that first.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (null, ErrorResult(licenseError));

            var semaphore = GetStoreLock(order.StoreId);
            // The manual path waits for a running scheduled pass, and returns a message instead of
            // blocking when the wait times out.
            if (!await semaphore.WaitAsync(XeroAccountingDefaults.ManualRunWait))
                return (null, ErrorResult("Wait for the current Xero run to finish, then try again."));

            try
            {
                // A record is created for an order that was never queued, so any order can be
                // pushed by hand.
                var record = await _orderSyncService.GetOrCreateAsync(order, XeroSyncStatus.Pending, UploadSource.Manual);
                // An order already linked to an invoice returns its existing result without
                // calling Xero.
                if (record.Status == XeroSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(record.InvoiceId))
                    return (record, GetExistingResult(record));
                // Abandoned and skipped records restart their attempt count, so a manual push gets
                // the full number of tries; a failed record keeps its count.
                if (record.Status == XeroSyncStatus.Abandoned || record.Status == XeroSyncStatus.Skipped)
                    record.Attempts = 0;
                record.Status = XeroSyncStatus.Pending;

                // Store and connection are passed as null, so ExportRecordAsync loads them for
                // this order.
                var result = await ExportRecordAsync(record, order, settings, UploadSource.Manual, null, null);
                return (record, result);
            }
            finally
            {
                semaphore.Release();
            }
        }

        /// <summary>
        /// Create a Xero Payment for an uploaded order sync record and wait for the result
        /// </summary>
        /// <param name="orderId">The order identifier</param>
        /// <returns>
        /// A task that represents the asynchronous operation
        /// The task result contains the Xero sync record and upload result
        /// </returns>
        public virtual async Task<(XeroOrderSync Record, XeroUploadResult Result)> CreatePaymentManuallyAsync(int orderId)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            if (order is null || order.Deleted)
                return (null, ErrorResult($"Order {orderId} could not be found."));

            var settings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, order.StoreId))
                return (null, ErrorResult("The Xero Accounting plugin is disabled or incomplete for this store."));

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (null, ErrorResult(licenseError));

            var semaphore = GetStoreLock(order.StoreId);
            if (!await semaphore.WaitAsync(XeroAccountingDefaults.ManualRunWait))
                return (null, ErrorResult("Wait for the current Xero run to finish, then try again."));

            try
            {
                // No record is created here; the invoice must already exist in Xero.
                var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
                if (record == null || record.Status != XeroSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
                    return (record, ErrorResult("The order must be uploaded to Xero before payment can be created."));

                // The marker text in PaymentId blocks a manual payment until the sync row is
                // edited.
                if (record.PaymentId == "Not required")
                    return (record, ErrorResult("This payment was marked not required. Edit the sync row if payment is now needed."));

                if (!string.IsNullOrWhiteSpace(record.PaymentId))
                    return (record, ErrorResult("A Xero Payment already exists: " + record.PaymentId + "."));

                // The attempt counter is reset unless the last payment try failed, which keeps
                // that failure toward the abandon limit.
                if (record.PaymentStatus != XeroPaymentStatus.Failed)
                    record.Attempts = 0;
                record.PaymentStatus = XeroPaymentStatus.Pending;

                var paymentSettings = settings;
                // With payments turned off for the store, settings are loaded again and
                // CreatePayments is set on that loaded object, so this one manual payment can go
                // ahead.
                if (!settings.CreatePayments)
                {
                    paymentSettings = await _settingService.LoadSettingAsync<XeroAccountingSettings>(order.StoreId);
                    paymentSettings.CreatePayments = true;
                }

                var result = await CreatePaymentForRecordAsync(record, order, paymentSettings, UploadSource.Manual, null);
                return (record, result);
            }
            finally
            {
                semaphore.Release();
            }
        }

        #endregion
    }
}
