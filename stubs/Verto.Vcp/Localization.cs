// Stand-in for the framework's localization options (Verto.Vcp.Localization): it records the
// resources and their base types; this module has no texts of its own.
using System;
using System.Collections.Generic;

namespace Verto.Vcp.Localization;

public class VcpLocalizationOptions
{
    public LocalizationResourceDictionary Resources { get; } = new();
}

public class LocalizationResourceDictionary : Dictionary<Type, LocalizationResource>
{
    public LocalizationResource Get<TResource>()
    {
        if (!TryGetValue(typeof(TResource), out var resource))
        {
            this[typeof(TResource)] = resource = new LocalizationResource(typeof(TResource));
        }

        return resource;
    }
}

public class LocalizationResource
{
    public Type ResourceType { get; }

    public List<Type> BaseResourceTypes { get; } = new();

    public LocalizationResource(Type resourceType)
    {
        ResourceType = resourceType;
    }

    public LocalizationResource AddBaseTypes(params Type[] types)
    {
        BaseResourceTypes.AddRange(types);
        return this;
    }
}
