// Stand-in for the vendor's common library (NorleZo.Common.*): exceptions, logging, validation, JSON, globalization, licensing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NorleZo.Fiscalisation;
using NorleZo.Fiscalisation.Configuration;
using NorleZo.Fiscalisation.Model.Document;

namespace NorleZo.Common.Exceptions
{
    public class AlreadyExistsException(string message) : Exception(message);
    public class FileAlreadyExistsException(string message) : Exception(message);
    public class EntityTooLargeException(string message) : Exception(message);
    public class LicenseException(string message) : Exception(message);
}

namespace NorleZo.Common.Logging
{
    /// <summary>Logger category of the library.</summary>
    public class BasicLogger;
}

namespace NorleZo.Common.Validation
{
    public class ValidationError(string fieldName, string message)
    {
        public string FieldName { get; set; } = fieldName;
        public string Message { get; set; } = message;
    }
}

namespace NorleZo.Common.Validator
{
    public static class VatNumberValidator
    {
        /// <summary>The fiscal country of the VAT number's two-letter prefix, null when the prefix is unknown.</summary>
        public static FiscalCountry? GetFiscalCountry(string vatNumber) =>
            vatNumber?.Length > 2 && FiscalCountryMapper.TryGetFiscalCountryFromIsoAlpha2(vatNumber[..2].ToUpperInvariant(), out var country)
                ? country : null;
    }
}

namespace NorleZo.Common.Utils
{
    public static class JsonHelper
    {
        public static readonly JsonSerializerSettings Settings = new()
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter(), new TypeConverter() },
        };

        public static T ReadFile<T>(string path) => JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Settings);

        public static void WriteFile(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Settings));
        }

        /// <summary>Writes a "type" property with the class name and reads it back to that class.</summary>
        public class TypeConverter : JsonConverter
        {
            static readonly Type[] BaseTypes = [typeof(IFiscalImplementationConfiguration), typeof(DocumentPositionBase)];

            public override bool CanConvert(Type objectType) => BaseTypes.Any(b => b.IsAssignableFrom(objectType));

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(value.GetType());
                writer.WriteStartObject();
                writer.WritePropertyName("type");
                writer.WriteValue(value.GetType().Name);
                foreach (var property in contract.Properties.Where(p => !p.Ignored && p.Readable))
                {
                    writer.WritePropertyName(property.PropertyName);
                    serializer.Serialize(writer, property.ValueProvider.GetValue(value));
                }
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                var json = JObject.Load(reader);
                var typeName = (string)json.GetValue("type", StringComparison.OrdinalIgnoreCase);
                var type = objectType.Assembly.GetTypes().FirstOrDefault(t => objectType.IsAssignableFrom(t) && !t.IsAbstract && t.Name == typeName)
                    ?? throw new JsonSerializationException($"Unknown type '{typeName}' for {objectType.Name}.");
                var value = Activator.CreateInstance(type);
                serializer.Populate(json.CreateReader(), value);
                return value;
            }
        }
    }
}

namespace NorleZo.Common.Globalization
{
    public static class CultureInfo
    {
        /// <summary>The ISO 3166 alpha-2 code of an alpha-3 code, null when unknown.</summary>
        public static string GetIsoAlpha2Code(string isoAlpha3Code) =>
            System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures)
                .Select(c => new System.Globalization.RegionInfo(c.Name))
                .FirstOrDefault(r => string.Equals(r.ThreeLetterISORegionName, isoAlpha3Code, StringComparison.OrdinalIgnoreCase))
                ?.TwoLetterISORegionName;
    }
}

namespace NorleZo.Common.Licensing
{
    public class ClientLicenseClaim
    {
        public List<string> Licenses { get; set; } = [];
    }

    /// <summary>
    /// Reads the licences of a client's licence key. The keys are signed by the vendor, whose
    /// verification key this replacement does not have, so no key verifies.
    /// </summary>
    public static class ClientLicensing
    {
        public static List<string> GetClientLicenseAccessLicenses(Guid uniqueClientId, Guid licenseConsumerId, string licenseKey) =>
            GetClientLicenseClaim(uniqueClientId, licenseConsumerId, licenseKey)?.Licenses ?? [];

        public static ClientLicenseClaim GetClientLicenseClaim(Guid uniqueClientId, Guid licenseConsumerId, string licenseKey) => null;
    }
}
