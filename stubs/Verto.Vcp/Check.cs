// Stand-in for the framework's argument checks (Verto.Vcp.Check).
using System;

namespace Verto.Vcp;

public static class Check
{
    public static string NotNullOrWhiteSpace(string value, string parameterName, int maxLength = int.MaxValue)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{parameterName} can not be null, empty or white space!", parameterName);
        }

        if (value.Length > maxLength)
        {
            throw new ArgumentException($"{parameterName} length must be equal to or lower than {maxLength}!", parameterName);
        }

        return value;
    }
}
