// Stand-in for the framework's auditing (Verto.Vcp.Auditing).
using System;
using Verto.Vcp.DependencyInjection;
using Verto.Vcp.Timing;

namespace Verto.Vcp.Auditing;

public interface IHasCreationTime
{
    DateTime CreationTime { get; set; }
}

public interface IAuditPropertySetter
{
    void SetCreationProperties(object targetObject);
}

public class AuditPropertySetter : IAuditPropertySetter, ISingletonDependency
{
    protected IClock Clock { get; }

    public AuditPropertySetter(IClock clock)
    {
        Clock = clock;
    }

    /// <summary>
    /// Stamps the creation time once; a time already set is kept.
    /// </summary>
    public void SetCreationProperties(object targetObject)
    {
        if (targetObject is IHasCreationTime hasCreationTime && hasCreationTime.CreationTime == default)
        {
            hasCreationTime.CreationTime = Clock.Now;
        }
    }
}
