// Stand-in for the vendor library's fiscal countries and their country properties.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using NorleZo.Fiscalisation.Model;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.Fiscalisation
{
    public enum FiscalCountry
    {
        NoFiscalisation, Austria, Germany, Denmark, Croatia, Bulgaria, France, Poland, Sweden, Romania, Spain, Italy,
        Serbia, Lithuania, Hungary, Slovenia, Canada,
    }

    public static class FiscalCountryMapper
    {
        static readonly Dictionary<string, FiscalCountry> ByIsoAlpha2 = new()
        {
            ["AT"] = FiscalCountry.Austria, ["DE"] = FiscalCountry.Germany, ["DK"] = FiscalCountry.Denmark,
            ["HR"] = FiscalCountry.Croatia, ["BG"] = FiscalCountry.Bulgaria, ["FR"] = FiscalCountry.France,
            ["PL"] = FiscalCountry.Poland, ["SE"] = FiscalCountry.Sweden, ["RO"] = FiscalCountry.Romania,
            ["ES"] = FiscalCountry.Spain, ["IT"] = FiscalCountry.Italy, ["RS"] = FiscalCountry.Serbia,
            ["LT"] = FiscalCountry.Lithuania, ["HU"] = FiscalCountry.Hungary, ["SI"] = FiscalCountry.Slovenia,
            ["CA"] = FiscalCountry.Canada,
        };

        public static bool TryGetFiscalCountryFromIsoAlpha2(string isoAlpha2, out FiscalCountry? fiscalCountry)
        {
            fiscalCountry = isoAlpha2 != null && ByIsoAlpha2.TryGetValue(isoAlpha2, out var country) ? country : null;
            return fiscalCountry != null;
        }
    }

    public interface IFiscalCountryProperties
    {
        Version CountryModuleVersion { get; }
        List<Vat> SupportedVatDefinitions { get; }
        List<DocumentType> SupportedDocumentTypes { get; }
        int? GetVatIdentification(decimal vatPercent, DateTime requestDate, decimal? vatPercent2);
        Vat GetTaxFreeVat();
        IReadOnlyList<string> GetDocumentMandatoryFields(string typeName);
    }

    /// <summary>Country properties; document fields marked with <typeparamref name="T"/> are mandatory.</summary>
    public class FiscalCountryPropertiesBase<T> : IFiscalCountryProperties where T : Attribute
    {
        public Version CountryModuleVersion { get; init; } = new(1, 0);
        public List<Vat> SupportedVatDefinitions { get; init; }
        public List<DocumentType> SupportedDocumentTypes { get; init; } = Enum.GetValues<DocumentType>().ToList();

        /// <summary>The properties of a country, null for a country without a module here.</summary>
        public static FiscalCountryPropertiesBase<T> GetFiscalCountryProperties(FiscalCountry fiscalCountry)
        {
            DateTime reducedFrom = new(2020, 7, 1), reducedTill = new(2020, 12, 31);
            List<Vat> vats = fiscalCountry switch
            {
                FiscalCountry.Austria => [new(1, 20), new(2, 10), new(3, 13), new(4, 19), new(5, 0)],
                FiscalCountry.Germany =>
                [
                    new(1, 19, null, reducedFrom.AddDays(-1)), new(1, 16, reducedFrom, reducedTill), new(1, 19, reducedTill.AddDays(1)),
                    new(2, 7, null, reducedFrom.AddDays(-1)), new(2, 5, reducedFrom, reducedTill), new(2, 7, reducedTill.AddDays(1)),
                    new(5, 0),
                ],
                FiscalCountry.Denmark => [new(1, 25), new(2, 0)],
                FiscalCountry.Croatia => [new(1, 25), new(2, 13), new(3, 5), new(4, 0)],
                _ => null,
            };
            return vats == null ? null : new FiscalCountryPropertiesBase<T> { SupportedVatDefinitions = vats };
        }

        public int? GetVatIdentification(decimal vatPercent, DateTime requestDate, decimal? vatPercent2) =>
            SupportedVatDefinitions.FirstOrDefault(v => v.Percent == vatPercent && (vatPercent2 == null || v.Percent2 == vatPercent2)
                && (v.ValidFrom == null || v.ValidFrom <= requestDate.Date) && (v.ValidTill == null || requestDate.Date <= v.ValidTill))?.Id;

        public Vat GetTaxFreeVat() => SupportedVatDefinitions.First(v => v.Percent == 0);

        public IReadOnlyList<string> GetDocumentMandatoryFields(string typeName)
        {
            if (!Enum.GetNames<DocumentType>().Contains(typeName))
                throw new ArgumentException($"'{typeName}' is no document type.", nameof(typeName));
            return typeof(Document).GetProperties().Where(p => p.GetCustomAttribute<T>() != null).Select(p => p.Name).ToList();
        }
    }
}
