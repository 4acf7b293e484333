// Stand-in for the notifications module's data types (EvreVex.Vcp.Notifications).
using System;
using Verto.Vcp.Data;

namespace EvreVex.Vcp.Notifications;

public enum NotificationSeverity
{
    Info = 0,
    Warn = 1,
    Error = 2
}

public enum NotificationReadState
{
    Read = 0,
    Unread = 1
}

public enum NotificationType
{
    Application = 0,
    User = 1
}

public enum NotificationContentType
{
    Text = 0,
    Json = 1
}

public class UserIdentifier
{
    public Guid UserId { get; set; }

    public string UserName { get; set; }

    public UserIdentifier(Guid userId, string userName)
    {
        UserId = userId;
        UserName = userName;
    }
}

/// <summary>
/// A template name with the values that fill it, kept in ExtraProperties.
/// </summary>
public class NotificationTemplate
{
    public string Name { get; }

    public string Culture { get; }

    public string FormUser { get; }

    public ExtraPropertyDictionary ExtraProperties { get; set; } = new();

    public NotificationTemplate(string name, string culture = null, string formUser = null)
    {
        Name = name;
        Culture = culture;
        FormUser = formUser;
    }

    public object this[string key]
    {
        get => ExtraProperties.TryGetValue(key, out var value) ? value : null;
        set => ExtraProperties[key] = value;
    }
}

public class NotificationData
{
    public ExtraPropertyDictionary Properties { get; set; } = new();

    public object this[string key]
    {
        get => Properties.TryGetValue(key, out var value) ? value : null;
        set => Properties[key] = value;
    }
}

public class NotificationInfo
{
    public long Id { get; set; }

    public Guid? TenantId { get; set; }

    public string Name { get; set; }

    public NotificationSeverity Severity { get; set; }

    public NotificationData Data { get; set; }
}

public static class NotificationDataConverter
{
    /// <summary>
    /// Returns the data as a new NotificationData, so a mapping applied to the result leaves the
    /// stored notification as it is.
    /// </summary>
    public static NotificationData Convert(NotificationData data)
    {
        return new NotificationData { Properties = new ExtraPropertyDictionary(data.Properties) };
    }
}
