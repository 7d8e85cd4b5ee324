using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.FiscalService.Base.Controllers
{
    /// <summary>
    /// Closing related functions. Commonly these actions need to be finished before <see cref="EndofdayController"/> functions are possible.
    /// </summary>
    [Route("/api/v1/closing")]
    [Authorize]
    public class ClosingController : BaseController
    {
        /// <inheritdoc cref="BaseController"/>
        public ClosingController(ILogger<ClosingController> logger, ITrustedFiscalModuleService fiscalModuleCache)
            : base(logger, fiscalModuleCache)
        {
        }

        /// <summary>
        /// Books the opening balance into the cashregister. This function should only be called once in the first day of operation.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="userId">The User id of the client.</param>
        /// <param name="userCaption">The User Caption of the client.</param>
        /// <param name="openingStockPayment">Opening stock.</param>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpPost, Route("{clientId}/book/openingStock")]
        public FiscalResponse BookOpeningStock([FromRoute]Guid clientId, [FromQuery, Required]string userId, [FromQuery, Required]string userCaption, [FromBody] List<Payment> openingStockPayment, [FromQuery]string? documentNumber = null, [FromQuery] Guid? documentGuid = null, [FromQuery]string? documentId = null)
        {
            // An empty route Guid is treated as a missing client id, so a request without a real
            // id is rejected before any module lookup is attempted.
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            // The body must be present, but an empty list passes this check and is handed on to
            // the module as it stands.
            if (openingStockPayment == null) throw new ArgumentNullException(nameof(openingStockPayment));
            // Only the user id is required; userCaption is marked Required for model binding but
            // is not checked here and may arrive empty.
            if (string.IsNullOrEmpty(userId)) throw new ArgumentNullException(nameof(userId));

            var user = new User() {Id = userId, Caption = userCaption};

            // The module comes from the shared cache keyed by client id; a null result means the
            // client is not known to this service.
            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if(tfm == null)
                throw new KeyNotFoundException($"Client with id {clientId} not found.");

            // The optional document fields are passed through unchanged, so null here means the
            // module decides how to reference the booking.
            return tfm.ClosingBookOpeningBalance(user, openingStockPayment, documentNumber, documentGuid, documentId);
        }

        /// <summary>
        /// Books the cashdifference from a cash point in the front.
        /// </summary>
        /// <remarks>
        /// Only needed when InsufficientCash in closing cash point check in end of day mode.
        /// </remarks>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="userId">The User id of the client.</param>
        /// <param name="userCaption">The User Caption of the client.</param>
        /// <param name="documentNumber">Optional - number of the document that was last printed.</param>
        /// <param name="documentGuid">Optional - unique identifier of referenced document.</param>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpPut, Route("{clientId}/book/cashDifference")]
        public FiscalResponse BookCashDifference([FromRoute]Guid clientId, [FromQuery]string userId, [FromQuery]string userCaption, [FromQuery]string reason, [FromBody]List<Payment> paymentToBook, [FromQuery]string? documentNumber = null, [FromQuery]Guid? documentGuid = null, [FromQuery]string? documentId = null)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            // The body must be present; an empty list still reaches the module.
            if (paymentToBook == null) throw new ArgumentNullException(nameof(paymentToBook));
            // The reason is not checked here and may be null when it reaches the module.
            if (string.IsNullOrEmpty(userId)) throw new ArgumentNullException(nameof(userId));

            var user = new User() { Id = userId, Caption = userCaption };

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm == null)
                throw new KeyNotFoundException($"Client with id {clientId} not found.");

            // Argument order differs from the opening-stock call: reason comes before the document
            // fields.
            return tfm.ClosingBookCashDifference(user, paymentToBook, reason, documentNumber, documentGuid, documentId);
        }

        /// <summary>
        /// Books cash lift to set the bookkeeping amounts depicting the actual cashpoint cash amounts.
        /// </summary>
        /// <remarks>
        /// ONLY needed when InsufficientCash in closing cash point check in end of day mode.
        /// </remarks>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="userId">The User id of the client.</param>
        /// <param name="userCaption">The User Caption of the client.</param>
        /// <param name="documentNumber">Optional - number of the document that was last printed.</param>
        /// <param name="documentGuid">Optional - unique identifier of referenced document.</param>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpPut, Route("{clientId}/book/cashLift")]
        public FiscalResponse BookCashLift([FromRoute]Guid clientId, [FromQuery]string userId, [FromQuery]string userCaption, [FromBody]List<Payment> payments, [FromQuery]bool isStockAmount, [FromQuery]string? documentNumber = null, [FromQuery] Guid? documentGuid = null, [FromQuery]string? documentId = null)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            // The body must be present; an empty list still reaches the module.
            if (payments == null) throw new ArgumentNullException(nameof(payments));
            if (string.IsNullOrEmpty(userId)) throw new ArgumentNullException(nameof(userId));

            var user = new User() { Id = userId, Caption = userCaption };

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm == null)
                throw new KeyNotFoundException($"Client with id {clientId} not found.");

            // isStockAmount binds from the query and defaults to false when omitted, so a caller
            // that leaves it out books with that value.
            return tfm.ClosingBookCashLift(user, payments, isStockAmount, documentNumber, documentGuid, documentId);
        }

        /// <summary>
        /// Gets the actual stock from the cashregister.
        /// </summary>
        /// <remarks>
        /// This call generates an error countdown which may result in the cashregister not fiscalising correctly.
        /// Application development unit should handle error messages accordingly.
        /// </remarks>
        /// <param name="clientId">Unique id of client.</param>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpGet, Route("{clientId}/actualStock")]
        public List<Payment> GetActualStock([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm == null)
                throw new KeyNotFoundException($"Client with id {clientId} not found.");

            // Per the remarks, this read can start an error countdown in the module, so callers
            // should not poll it freely.
            return tfm.ClosingGetActualStock();
        }

        /// <summary>
        /// Checks, calculates the cash differences and the before stock of the passed payments.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="paymentsToCheck">List of PaymentTypes to check. Must contain Payments for all supported Countries from the cashier.</param>
        /// <returns>List of payments.</returns>
        [HttpPost, Route("{clientId}/cashpointCheck")]
        public List<Payment> CashPointCheck([FromRoute] Guid clientId, [FromBody] List<Payment> paymentsToCheck)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            // Only a null body is rejected; completeness of the list is left to the module.
            if (paymentsToCheck == null) throw new ArgumentNullException(nameof(paymentsToCheck));

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm == null)
                throw new KeyNotFoundException($"Client with id {clientId} not found.");

            // The result is the module's list, not the one the caller sent.
            return tfm.ClosingCashPointCheck(paymentsToCheck);
        }

        /// <summary>
        /// Do the end of day here.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="userId">Id of current logged in user, if applicable</param>
        /// <param name="userCaption">Caption of current logged in user, if applicable</param>
        /// <param name="userFirstname">User First Name of current logged in user, if applicable</param>
        /// <param name="userLastName">User Last Name of current logged in user, if applicable</param>
        /// <param name="userDateOfEntry">User Date Of Entry of current logged in user, if applicable</param>
        /// <param name="paymentsToCheck">Used in the scenario that the mode "cash point check" is deeper than "warning".
        /// InsufficientCash either raises an exception or needs to override with <see cref="BookCashDifference"/>.</param>
        /// <param name="raiseCashDifferenceException">In case of <see cref="ClosingMode.EndOfDay"/> Deep cash point check the end of day raises an exception if there is cash difference. The exception details need to be checked. See the remarks of <see cref="BookCashDifference"/> for further details.</param>
        /// <param name="closeMonth">Close month as well. If month and day should be properly closed for conformity.</param>
        /// <returns>Fiscal response of the closing.</returns>
        /// <exception cref="ArgumentNullException"></exception>
        [HttpPost, Route("{clientId}/cashpointClose")]
        public FiscalResponse CashPointClose([FromRoute]Guid clientId, [FromQuery] string userId, [FromQuery] string userCaption, [FromQuery] string userFirstname, [FromQuery] string userLastName, [FromQuery] DateTime? userDateOfEntry, [FromBody]List<Payment>? paymentsToCheck = null, [FromQuery]bool raiseCashDifferenceException = false, [FromQuery]bool closeMonth = false)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));
            // paymentsToCheck is optional unless raiseCashDifferenceException is set, because the
            // difference check needs the counted amounts to compare against.
            if (raiseCashDifferenceException && paymentsToCheck == null) throw new ArgumentNullException(nameof(paymentsToCheck));
            if (string.IsNullOrEmpty(userId)) throw new ArgumentNullException(nameof(userId));

            var user = new User()
            {
                Id = userId,
                Caption = userCaption,
                FirstName = userFirstname,
                LastName = userLastName,
                DateOfEntry = userDateOfEntry != null ? new DateTimeOffset(userDateOfEntry.Value) : null
            };

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm == null)
                throw new KeyNotFoundException($"Client with id {clientId} not found.");

            // With raiseCashDifferenceException false, paymentsToCheck may be null here and the
            // module must accept that.
            return tfm.ClosingCashPointClose(user, paymentsToCheck, raiseCashDifferenceException, closeMonth);
        }

        /// <summary>
        /// Gets the genericDocument needed as end of day document.
        /// </summary>
        /// <remarks>Not supported in Poland(Client will always get null).</remarks>
        /// <param name="clientId">Unique id of client.</param>
        /// <param name="userId">Id of current logged in user, if applicable</param>
        /// <param name="userCaption">Caption of current logged in user, if applicable</param>
        /// <param name="userFirstname">User First Name of current logged in user, if applicable</param>
        /// <param name="userLastName">User Last Name of current logged in user, if applicable</param>
        /// <param name="userDateOfEntry">User Date Of Entry of current logged in user, if applicable</param>
        /// <param name="closeMonth">Close month as well. If month and day should be properly closed for conformity.</param>
        /// <returns>Document or null</returns>
        [HttpGet, Route("{clientId}/endofdayDocument")]
        public Document? GetEndOfDayDocument([FromRoute]Guid clientId, [FromQuery] string userId, [FromQuery] string userCaption, [FromQuery] string userFirstname, [FromQuery] string userLastName, [FromQuery] DateTime? userDateOfEntry, [FromQuery]bool closeMonth = false)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            // Unlike the closing call, no user id is required here, so the user may carry null or
            // empty fields.
            var user = new User()
            {
                Id = userId,
                Caption = userCaption,
                FirstName = userFirstname,
                LastName = userLastName,
                DateOfEntry = userDateOfEntry != null ? new DateTimeOffset(userDateOfEntry.Value) : null
            };

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm == null)
                throw new KeyNotFoundException($"Client with id {clientId} not found.");
            return tfm.GetEndOfDayDocument(tfm.FiscalClient, closeMonth, user);
        }


        /// <summary>
        /// Returns NULL if never closed. Otherwise the DateTimeOffset is returned.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Datetimeoffset or null.</returns>
        [HttpGet, Route("{clientId}/lastClosing")]
        public DateTimeOffset? GetLastClosing([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if(tfm != null)
                return tfm.GetLastClosingDateTime();
            throw new KeyNotFoundException($"Client with id {clientId} not found.");
        }

        /// <summary>
        /// Returns last closing document. Can be used to create a protocol.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>Document or null</returns>
        [HttpGet, Route("{clientId}/lastClosingDocument")]
        public Document? GetLastClosingDocument([FromRoute]Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm != null)
                return tfm.GetLastClosingDocument();
            throw new KeyNotFoundException($"Client with id {clientId} not found.");
        }


        /// <summary>
        /// Checks if the fiscal module needs closings and returns it.
        /// </summary>
        /// <param name="clientId">Unique id of client.</param>
        /// <returns>True if closing necessary. False otherwise.</returns>
        [HttpGet, Route("{clientId}/closingNecessary")]
        public bool GetClosingNecessary([FromRoute] Guid clientId)
        {
            if (clientId == Guid.Empty) throw new ArgumentNullException(nameof(clientId));

            var tfm = FiscalModuleCache.GetTrustedFiscalModule(clientId);
            if (tfm != null)
                return tfm.GetClosingNecessary(out _);
            throw new KeyNotFoundException($"Client with id {clientId} not found.");
        }

    }
}
