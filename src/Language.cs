/*
 * Declares one static string-to-int dictionary with no initializer, so it is null until assigned.
 */
using System.Collections.Generic;

internal class Language
{
    internal static Dictionary<string, int> Python;
}
