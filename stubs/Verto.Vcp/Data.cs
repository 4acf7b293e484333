// Stand-in for the framework's data helpers (Verto.Vcp.Data).
using System.Collections.Generic;

namespace Verto.Vcp.Data;

public class ExtraPropertyDictionary : Dictionary<string, object>
{
    public ExtraPropertyDictionary()
    {
    }

    public ExtraPropertyDictionary(IDictionary<string, object> dictionary) : base(dictionary)
    {
    }
}

public static class VcpCommonDbProperties
{
    public static string DbTablePrefix { get; set; } = "Vcp";

    public static string DbSchema { get; set; } = null;
}

public static class VcpStringExtensions
{
    /// <summary>
    /// Lower-cases the first character: "UserName" becomes "userName".
    /// </summary>
    public static string ToCamelCase(this string str)
    {
        if (string.IsNullOrEmpty(str))
        {
            return str;
        }

        return char.ToLowerInvariant(str[0]) + str.Substring(1);
    }
}
