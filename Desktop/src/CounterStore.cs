/*
 * Holds a static string-to-integer dictionary; it stays null until something assigns it.
 */
using System.Collections.Generic;

internal class CounterStore
{
  internal static Dictionary<string, int> Counts;
}
