/*
 * Maps enum member names to lists of network strings, which the IP filter parses and checks client
 * addresses against.
 */
using System.Collections.Generic;

namespace FENVOZO.Mvc;

public class IpFilterOptions
{
    public Dictionary<string, List<string>> AllowedIps { get; set; }
}
