/*
 * Turns System.Text.Json JsonElement values inside notification template data into plain .NET
 * objects: dictionaries, arrays, strings, numbers, booleans or null. The two setters camel-case
 * the key and convert the value before storing it. ConvertJsonElements on a template rebuilds its
 * extra properties the same way. Conversion recurses through dictionaries, object sequences and
 * nested JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Verto.Vcp.Data;
using EvreVex.Vcp.Notifications;

namespace EvreVex.Vcp.MessageService.Notifications;

public static class NotificationTemplateExtensions
{
    /// <summary>
    /// Only the top-level key is camel-cased; keys inside nested dictionaries stay as they are.
    /// SetObject below does exactly the same.
    /// </summary>
    public static void SetValue(
        this NotificationTemplate notificationTemplate,
        string key,
        object value)
    {
        notificationTemplate[key.ToCamelCase()] = ConvertJsonElements(value);
    }

    public static void SetObject(
        this NotificationTemplate notificationTemplate,
        string key,
        object value)
    {
        notificationTemplate[key.ToCamelCase()] = ConvertJsonElements(value);
    }

    /// <summary>
    /// Returns null for a null template. Otherwise it replaces ExtraProperties with a converted
    /// copy and returns the same template instance.
    /// </summary>
    public static NotificationTemplate ConvertJsonElements(this NotificationTemplate notificationTemplate)
    {
        if (notificationTemplate == null)
        {
            return null;
        }

        var convertedExtraProperties = ConvertJsonElements(notificationTemplate.ExtraProperties);
        if (convertedExtraProperties != null)
        {
            notificationTemplate.ExtraProperties = new ExtraPropertyDictionary(convertedExtraProperties);
        }

        return notificationTemplate;
    }

    /// <summary>
    /// Values that are not JSON pass through unchanged. Strings pass too: string is
    /// IEnumerable&lt;char&gt;, and char is a value type, so it does not match
    /// IEnumerable&lt;object&gt;. Other object sequences become new arrays.
    /// </summary>
    private static object ConvertJsonElements(object obj)
    {
        return obj switch
        {
            JsonElement element => ConvertJsonElement(element),
            Dictionary<string, object> dict => ConvertJsonElements(dict),
            IEnumerable<object> enumerable => enumerable.Select(ConvertJsonElements).ToArray(),
            _ => obj
        };
    }

    private static Dictionary<string, object>? ConvertJsonElements(Dictionary<string, object>? dict)
    {
        if (dict == null)
        {
            return null;
        }

        return dict.ToDictionary(
            kvp => kvp.Key,
            kvp => ConvertJsonElements(kvp.Value));
    }

    private static object? ConvertJsonElement(JsonElement element)
    {
        // Objects become dictionaries keyed by property name, and arrays become object arrays.
        // Numbers become long when TryGetInt64 succeeds and double otherwise, so 42 gives 42L and
        // 3.5 gives 3.5. An object that repeats a property name makes ToDictionary throw. Any
        // other kind falls back to the element's text.
        return element.ValueKind switch
        {
            JsonValueKind.Object => element.EnumerateObject().ToDictionary(prop => prop.Name, prop => ConvertJsonElement(prop.Value)),
            JsonValueKind.Array => element.EnumerateArray().Select(ConvertJsonElement).ToArray(),
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.TryGetInt64(out long l) ? (object)l : element.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => element.ToString()
        };
    }
}
