/*
 * Encodes a report as a count followed by GUID, name and version per entry, and decodes it on the
 * server. TryRead checks the count before reading entries, then each entry as read, and fails the
 * whole report on the first bad value or read exception.
 */
using System;
using System.Collections.Generic;
using ModGuard.Core;

namespace ModGuard;

internal static class ReportPackage
{
    internal static ZPackage Write(IReadOnlyList<PluginEntry> plugins)
    {
        var pkg = new ZPackage();
        pkg.Write(plugins.Count);
        foreach (PluginEntry p in plugins)
        {
            pkg.Write(p.Guid);
            pkg.Write(p.Name);
            pkg.Write(p.Version);
        }
        return pkg;
    }

    internal static bool TryRead(ZPackage pkg, out List<PluginEntry> plugins)
    {
        // Assigned up front, so on failure the list may still hold entries read before the bad
        // one.
        plugins = new List<PluginEntry>();
        try
        {
            int count = pkg.ReadInt();
            // A count of 300 exceeds MaxPlugins (256) and is rejected before any string is read.
            if (!ReportLimits.IsValidCount(count))
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                var entry = new PluginEntry(pkg.ReadString(), pkg.ReadString(), pkg.ReadString());
                if (!ReportLimits.IsValidEntry(entry))
                {
                    return false;
                }
                plugins.Add(entry);
            }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
