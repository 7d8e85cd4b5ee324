/*
 * Builds schema ids for Swagger models and keeps types that share a short name apart by numbering
 * them in the order they are first seen. GetSchemaId derives a base name, records each distinct
 * full type name under it and appends that name's position when it is not the first. Numbering
 * therefore depends on the call order and on reusing one instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class SwashbuckleSchemaHelper
{
    private readonly Dictionary<string, List<string>> _schemaNameRepetition = new Dictionary<string, List<string>>();

    private string DefaultSchemaIdSelector(Type modelType)
    {
        if (!modelType.IsConstructedGenericType)
        {
            return modelType.Name.Replace("[]", "Array");
        }

        // Generic arguments are prefixed in order, so List<Customer> becomes "CustomerList" and
        // Dictionary<string,int> becomes "StringInt32Dictionary".
        var prefix = modelType
            .GetGenericArguments()
            .Select(DefaultSchemaIdSelector)
            .Aggregate((previous, current) => previous + current);
            
        return prefix + modelType.Name.Split('`').First();
    }

    public string GetSchemaId(Type modelType)
    {
        var name = DefaultSchemaIdSelector(modelType);
        if (!_schemaNameRepetition.ContainsKey(name))
        {
            _schemaNameRepetition.Add(name, new List<string>());
        }

        var namesUsed = _schemaNameRepetition[name];
        string fullName = modelType.FullName ?? "";
        if (!string.IsNullOrEmpty(fullName) && !namesUsed.Contains(fullName))
        {
            namesUsed.Add(fullName);
        }
        var index = namesUsed.IndexOf(fullName);
        // The first type named Item gets "Item" and a second, different Item type gets "Item1". A
        // type whose FullName is null is never recorded, so IndexOf returns -1 and no suffix is
        // added.
        return name + (index >= 1 ? index.ToString() : "");
    }
}
