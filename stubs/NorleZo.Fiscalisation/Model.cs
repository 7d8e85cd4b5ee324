// Stand-in for the vendor library's document model, fiscal responses and its own exceptions.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace NorleZo.Fiscalisation
{
    public class FiscalResponse
    {
        public Guid DocumentGuid { get; set; }
        public long FiscalNumber { get; set; }
        public string DocumentNumber { get; set; }
        public string DocumentId { get; set; }
        public DateTimeOffset FiscalDate { get; set; }
        public string Signature { get; set; }
        public long? TransactionNumber { get; set; }
        public long? SignatureCounter { get; set; }
    }

    public enum FiscalClientStatus { NotInitialized, Initialized, Decommissioned }
}

namespace NorleZo.Fiscalisation.Model
{
    public class User
    {
        public string Id { get; set; }
        public string Caption { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public DateTimeOffset? DateOfEntry { get; set; }
    }

    public class Payment
    {
        public string PaymentType { get; set; }
        public string CurrencyIsoCode { get; set; }
        public decimal Amount { get; set; }
        /// <summary>Booked stock before a cash point check.</summary>
        public decimal? StockBefore { get; set; }
        /// <summary>Counted amount less the booked stock in a cash point check.</summary>
        public decimal? Difference { get; set; }
    }

    public class Vat(int id, decimal percent, DateTime? validFrom = null, DateTime? validTill = null)
    {
        public int Id { get; set; } = id;
        public decimal Percent { get; set; } = percent;
        public decimal? Percent2 { get; set; }
        public DateTime? ValidFrom { get; set; } = validFrom;
        public DateTime? ValidTill { get; set; } = validTill;
    }
}

namespace NorleZo.Fiscalisation.Model.Document
{
    public enum DocumentType { NullReceipt, OpeningBalance, CashDifference, CashLift, EndOfDay, EndOfMonth }

    public class Document
    {
        [Required]
        public Guid UniqueClientId { get; set; }
        [Required]
        public DocumentType DocumentType { get; set; }
        public Guid DocumentGuid { get; set; }
        public long FiscalNumber { get; set; }
        public string DocumentNumber { get; set; }
        public string DocumentId { get; set; }
        public DateTimeOffset DocumentDate { get; set; }
        public User User { get; set; }
        public List<Payment> Payments { get; set; } = [];
        public List<DocumentPositionBase> Positions { get; set; } = [];
        public string Reason { get; set; }
    }

    public abstract class DocumentPositionBase;
    public class DocumentPositionText : DocumentPositionBase;
    public class DocumentPositionSubTotal : DocumentPositionBase;
    public class DocumentPositionItem : DocumentPositionBase;
    public class DocumentPositionSubItem : DocumentPositionBase;

    public class DocumentPositionBooking : DocumentPositionBase
    {
        public DocumentType BookingType { get; set; }
        public Payment Payment { get; set; }
    }

    public class DocumentPositionTotal : DocumentPositionBase
    {
        public decimal Amount { get; set; }
    }
}

namespace NorleZo.Fiscalisation.Entities
{
    public class ClosingRequiredException(string message) : Exception(message);
}

namespace NorleZo.Fiscalisation.Provider
{
    public class CloudNotConnectedException(string message) : Exception(message);
}

namespace NorleZo.Fiscalisation.Swagger
{
    [AttributeUsage(AttributeTargets.Property)]
    public class SwaggerExcludeAttribute : Attribute;
}
