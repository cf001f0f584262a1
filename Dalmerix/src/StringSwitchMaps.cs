/*
 * Declares 57 static Dictionary<string, int> fields, Map01 through Map57, which all start as null
 * and are filled by nothing in this class, so anything that reads one must test it for null or
 * make sure some other code has already assigned it. The fields are static and internal, so
 * whatever one caller assigns is seen by every other caller in the assembly.
 */
using System.Collections.Generic;

/// <summary>
/// The class is not static, but it has only static members, so an instance of it would carry no
/// state of its own.
/// </summary>
internal class StringSwitchMaps
{
    /// <summary>
    /// Every field below has the same form: a lookup from a string key to an int. Calling
    /// TryGetValue or the indexer on a field that is still null throws a NullReferenceException.
    /// Once a field is assigned a plain Dictionary, keys match by exact, case-sensitive comparison
    /// unless a comparer was given when it was built.
    /// </summary>
    internal static Dictionary<string, int> Map01 = null;
    internal static Dictionary<string, int> Map02 = null;
    internal static Dictionary<string, int> Map03 = null;
    internal static Dictionary<string, int> Map04 = null;
    internal static Dictionary<string, int> Map05 = null;
    internal static Dictionary<string, int> Map06 = null;
    internal static Dictionary<string, int> Map07 = null;
    internal static Dictionary<string, int> Map08 = null;
    internal static Dictionary<string, int> Map09 = null;
    internal static Dictionary<string, int> Map10 = null;
    internal static Dictionary<string, int> Map11 = null;
    internal static Dictionary<string, int> Map12 = null;
    internal static Dictionary<string, int> Map13 = null;
    internal static Dictionary<string, int> Map14 = null;
    internal static Dictionary<string, int> Map15 = null;
    internal static Dictionary<string, int> Map16 = null;
    internal static Dictionary<string, int> Map17 = null;
    internal static Dictionary<string, int> Map18 = null;
    internal static Dictionary<string, int> Map19 = null;
    internal static Dictionary<string, int> Map20 = null;
    internal static Dictionary<string, int> Map21 = null;
    internal static Dictionary<string, int> Map22 = null;
    internal static Dictionary<string, int> Map23 = null;
    internal static Dictionary<string, int> Map24 = null;
    internal static Dictionary<string, int> Map25 = null;
    internal static Dictionary<string, int> Map26 = null;
    internal static Dictionary<string, int> Map27 = null;
    internal static Dictionary<string, int> Map28 = null;
    internal static Dictionary<string, int> Map29 = null;
    internal static Dictionary<string, int> Map30 = null;
    internal static Dictionary<string, int> Map31 = null;
    internal static Dictionary<string, int> Map32 = null;
    internal static Dictionary<string, int> Map33 = null;
    internal static Dictionary<string, int> Map34 = null;
    internal static Dictionary<string, int> Map35 = null;
    internal static Dictionary<string, int> Map36 = null;
    internal static Dictionary<string, int> Map37 = null;
    internal static Dictionary<string, int> Map38 = null;
    internal static Dictionary<string, int> Map39 = null;
    internal static Dictionary<string, int> Map40 = null;
    internal static Dictionary<string, int> Map41 = null;
    internal static Dictionary<string, int> Map42 = null;
    internal static Dictionary<string, int> Map43 = null;
    internal static Dictionary<string, int> Map44 = null;
    internal static Dictionary<string, int> Map45 = null;
    internal static Dictionary<string, int> Map46 = null;
    internal static Dictionary<string, int> Map47 = null;
    internal static Dictionary<string, int> Map48 = null;
    internal static Dictionary<string, int> Map49 = null;
    internal static Dictionary<string, int> Map50 = null;
    internal static Dictionary<string, int> Map51 = null;
    internal static Dictionary<string, int> Map52 = null;
    internal static Dictionary<string, int> Map53 = null;
    internal static Dictionary<string, int> Map54 = null;
    internal static Dictionary<string, int> Map55 = null;
    internal static Dictionary<string, int> Map56 = null;
    /// <summary>
    /// Map57 is the last field. Each field is its own separate member, not a slot in an array, so
    /// code can only reach a map by its exact name.
    /// </summary>
    internal static Dictionary<string, int> Map57 = null;
}
