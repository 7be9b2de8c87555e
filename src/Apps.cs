namespace TellaRex;

internal static class Apps
{
    public static RootIndex Scan()
    {
        // Ids gets each entry's launch path right after its AddEntry, so the two lists stay in the
        // same order.
        var root = new RootIndex(IndexStore.AppsPath) { IsApps = true, Ids = new List<string>() };
        var di = root.AddDir("");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            var t = Type.GetTypeFromProgID("Shell.Application");
            if (t != null)
            {
                dynamic? shell = Activator.CreateInstance(t);
                dynamic? folder = shell?.NameSpace(IndexStore.AppsPath);
                dynamic? items = folder?.Items();
                if (items != null)
                {
                    foreach (var it in items)
                    {
                        try
                        {
                            string name = (string)(it.Name ?? "");
                            string path = (string)(it.Path ?? "");
                            if (name.Length == 0 || path.Length == 0) continue;
                            // The key is name and path together, so two shortcuts with one name
                            // but different targets are both kept.
                            if (!seen.Add(name + "|" + path)) continue;
                            if (name.StartsWith("Uninstall", StringComparison.OrdinalIgnoreCase)) continue;
                            string pl = path.ToLowerInvariant();
                            if (pl.EndsWith(".url") || pl.EndsWith(".chm") || pl.EndsWith(".txt") || pl.EndsWith(".pdf")
                                || pl.EndsWith(".html") || pl.EndsWith(".htm")) continue;
                            root.AddEntry(name, di, false, 0, 0, 0, 0);
                            root.Ids!.Add(path);
                        }
                        catch { }
                    }
                }
            }
        }
        catch { }

        // This is stamped even when the shell call failed, so an empty result still counts as a
        // finished scan.
        root.LastScan = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
        return root;
    }
}
