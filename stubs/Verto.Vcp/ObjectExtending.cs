// Stand-in for the framework's module entity extensions (Verto.Vcp.ObjectExtending.Modularity): it
// records which entity type each module object is; no module here declares extension properties.
using System;
using System.Collections.Concurrent;

namespace Verto.Vcp.ObjectExtending.Modularity;

public static class ModuleExtensionConfigurationHelper
{
    public static ConcurrentDictionary<(string ModuleName, string ObjectName), Type> EntityTypes { get; } = new();

    public static void ApplyEntityConfigurationToEntity(string moduleName, string objectName, Type entityType)
    {
        EntityTypes[(moduleName, objectName)] = entityType;
    }
}
