/*
 * Checks two helpers: age calculation from a birthdate at a given date, and
 * NotificationTemplate.SetValue, which stores values under camel-cased keys and turns a
 * JsonElement into plain objects.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using EvreVex.Vcp.MessageService.Notifications;
using EvreVex.Vcp.MessageService.Utils;
using EvreVex.Vcp.Notifications;
using Xunit;

namespace EvreVex.Vcp.MessageService.Domain.Tests;

public class HelperTests
{
    [Fact]
    public void Age_counts_the_birthday_as_reached_on_its_day_and_never_goes_below_zero()
    {
        var birthdate = new DateTime(2000, 6, 15);

        // A birthday reached on the day itself counts, giving 24; the day before gives 23. A date
        // before the birth gives 0, not a negative age.
        Assert.Equal(24, DateTimeHelper.CalcAgrByBirthdate(birthdate, new DateTime(2024, 6, 15)));
        Assert.Equal(23, DateTimeHelper.CalcAgrByBirthdate(birthdate, new DateTime(2024, 6, 14)));
        Assert.Equal(0, DateTimeHelper.CalcAgrByBirthdate(birthdate, new DateTime(1999, 1, 1)));
    }

    [Fact]
    public void Template_values_get_camel_cased_keys_and_plain_values_for_json()
    {
        var json = JsonDocument.Parse("""{"profile":{"age":30,"tags":["a",2.5,true,null]},"flag":false}""").RootElement;
        var template = new NotificationTemplate("Welcome");

        template.SetValue("UserName", "Alice");
        template.SetValue("Payload", json);

        Assert.Equal("Alice", template["userName"]);
        var payload = Assert.IsType<Dictionary<string, object>>(template["payload"]);
        Assert.Equal(false, payload["flag"]);
        var profile = Assert.IsType<Dictionary<string, object>>(payload["profile"]);
        // JSON numbers come back as long when integral (30L) and as double otherwise (2.5). Nested
        // objects become Dictionary<string, object>, arrays become object[], and JSON null stays
        // null.
        Assert.Equal(30L, profile["age"]);
        Assert.Equal(new object[] { "a", 2.5, true, null }, Assert.IsType<object[]>(profile["tags"]));
    }
}
