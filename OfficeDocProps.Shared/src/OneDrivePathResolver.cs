/*
 * Maps a OneDrive web URL to the local path of the synced copy, using the OneDrive sync provider
 * entries in the current user's registry. Each entry pairs a URL prefix with a local mount folder.
 * The longest prefix that matches the path is chosen, and the rest of the URL is unescaped and
 * appended to that folder. Paths that are not http or https come back unchanged. Null or empty
 * input, and URLs with no matching entry, give null.
 */
using Microsoft.Win32;
using System;
using System.IO;

namespace OfficeDocProps.Shared
{
    internal static class OneDrivePathResolver
    {
        public static string ResolveToLocalPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return null;
            }

            if (!path.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                !path.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                return path;
            }

            // Enumerate all OneDrive sync provider registrations and match UrlNamespace.
            using (var root = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\SyncEngines\Providers\OneDrive"))
            {
                // With no OneDrive registrations, no URL can be mapped.
                if (root == null)
                {
                    return null;
                }

                string bestUrlNamespace = null;
                string bestMountPoint = null;

                foreach (string subKeyName in root.GetSubKeyNames())
                {
                    using (var key = root.OpenSubKey(subKeyName))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        string urlNamespace = key.GetValue("UrlNamespace") as string;
                        string mountPoint = key.GetValue("MountPoint") as string;

                        // Entries that lack either value cannot map a URL and are skipped.
                        if (string.IsNullOrEmpty(urlNamespace) || string.IsNullOrEmpty(mountPoint))
                        {
                            continue;
                        }

                        // The trailing slash makes prefixes match only at a folder boundary, so a
                        // namespace ".../Docs" does not claim ".../Docs2/a.xlsx".
                        if (!urlNamespace.EndsWith("/"))
                        {
                            urlNamespace += "/";
                        }

                        if (path.StartsWith(urlNamespace, StringComparison.OrdinalIgnoreCase))
                        {
                            // Prefer the longest matching namespace (most specific folder wins).
                            if (bestUrlNamespace == null || urlNamespace.Length > bestUrlNamespace.Length)
                            {
                                bestUrlNamespace = urlNamespace;
                                bestMountPoint = mountPoint;
                            }
                        }
                    }
                }

                if (bestUrlNamespace == null)
                {
                    return null;
                }

                string relative = Uri.UnescapeDataString(path.Substring(bestUrlNamespace.Length)).Replace('/', '\\');
                return Path.Combine(bestMountPoint, relative);
            }
        }
    }
}
