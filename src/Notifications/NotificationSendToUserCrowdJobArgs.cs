/*
 * Holds the inputs for one notification sent to a user crowd: tenant, crowd cluster and crowd,
 * severity, name, template, culture, template data, sender and providers. They are settable
 * properties, filled one by one or through the full constructor.
 */
using System;
using System.Collections.Generic;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.Notifications;

public class NotificationSendToUserCrowdJobArgs
{
    public Guid? TenantId { get; set; }

    public string? UserCrowdCluster { get; set; }

    public string? UserCrowd { get; set; }

    public NotificationSeverity Severity { get; set; }

    public string? Name { get; set; }

    public string? TemplateName { get; set; }

    public string? Culture { get; set; }

    public Dictionary<string, object>? Data { get; set; }

    public string? FromUser { get; set; }

    public List<string>? Providers { get; set; }


    /// <summary>
    /// Leaves every reference property null and Severity at its default value.
    /// </summary>
    public NotificationSendToUserCrowdJobArgs()
    {

    }

    /// <summary>
    /// fromUser and tenantId default to null. data may be null, and the other arguments are not
    /// checked for null.
    /// </summary>
    public NotificationSendToUserCrowdJobArgs(
        string userCrowdCluster,
        string userCrowd,
        NotificationSeverity severity,
        string name,
        string templateName,
        List<string> providers,
        string culture,
        Dictionary<string, object>? data,
        string? fromUser = null,
        Guid? tenantId = null)
    {
        UserCrowdCluster = userCrowdCluster;
        UserCrowd = userCrowd;
        Severity = severity;
        Name = name;
        TemplateName = templateName;
        // Stores the caller's list reference, so later changes to that list show through
        // Providers.
        Providers = providers;
        Culture = culture;
        Data = data;
        FromUser = fromUser;
        TenantId = tenantId;
    }
}
