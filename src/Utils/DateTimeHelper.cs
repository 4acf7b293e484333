using System;

namespace EvreVex.Vcp.MessageService.Utils;

public static class DateTimeHelper
{
    public static int CalcAgrByBirthdate(DateTime birthdate, DateTime nowTime)
    {
        int age = nowTime.Year - birthdate.Year;
        // Takes a year off until this year's birthday is reached: born month 6 day 15, checked on
        // month 6 day 14 twenty-four years later, gives 23.
        if (nowTime.Month < birthdate.Month || (nowTime.Month == birthdate.Month && nowTime.Day < birthdate.Day))
        {
            age--;
        }
        // A birthdate after nowTime would give a negative age, so it is clamped to 0.
        return age < 0 ? 0 : age;
    }
}
