using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FenleLio.Connector.SSO.Plugin.Application
{
    internal class HostsFileManager
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly string hostsFilePath;
        private readonly object lockObject;

        public HostsFileManager()
        {
            hostsFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
            lockObject = new object();
        }

        /// <summary>
        /// Update hosts file mapping for the FQDN and IP address
        /// </summary>
        /// <param name="ipAddress">IP address to map</param>
        /// <param name="fqdn">FQDN to map</param>
        /// <param name="removePrevious">Remove the previously added mappings first</param>
        /// <returns>True if the hosts file was updated</returns>
        public bool UpdateMapping(string ipAddress, string fqdn, bool removePrevious = false)
        {
            try
            {
                // Checked outside the lock; a missing file is never created, and the call returns
                // false.
                if (!File.Exists(hostsFilePath))
                {
                    logger.Error($"Hosts file not found at path '{hostsFilePath}'");
                    return false;
                }

                bool status = false;
                // Serialises the read-modify-write only among calls on this instance, since the
                // lock object is per instance.
                lock (lockObject)
                {
                    List<string> lines = File.ReadAllLines(hostsFilePath, Encoding.UTF8).ToList();
                    if (removePrevious)
                    {
                        RemoveExistingMapping(lines);
                    }

                    // Add new mapping
                    AddUpdateMapping(lines, ipAddress, fqdn);

                    // Save changes
                    File.WriteAllLines(hostsFilePath, lines, Encoding.UTF8);
                    status = true;
                }

                return status;
            }
            catch (Exception ex)
            {
                // I/O and access errors end here, and the call returns false.
                logger.Error(ex, "failed to update host mapping");
            }

            return false;
        }

        /// <summary>
        /// Adds or updates the host file mapping
        /// </summary>
        /// <param name="lines">The hosts file content</param>
        /// <param name="ipAddress">IP address to map</param>
        /// <param name="fqdn">FQDN</param>
        private static void AddUpdateMapping(List<string> lines, string ipAddress, string fqdn)
        {
            // Validate input
            if (string.IsNullOrWhiteSpace(ipAddress) || string.IsNullOrWhiteSpace(fqdn))
            {
                // A blank address or name adds nothing, yet UpdateMapping still rewrites the file
                // and returns true, with the block already removed if removePrevious was set.
                return;
            }

            // Format the new mapping
            string newMapping = $"{ipAddress}\t{fqdn}";

            // Check if the begin marker already exists
            bool markersExist = lines.Any(line => line.Trim() == Constants.BeginMarker);

            if (!markersExist)
            {
                // Add mapping within FenleLio markers
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                {
                    // Keeps the marked block apart from the existing entries with one blank line.
                    lines.Add(""); // Add empty line before markers if needed
                }

                lines.Add(Constants.BeginMarker);
                lines.Add(newMapping);
                lines.Add(Constants.EndMarker);
            }
            else
            {
                // Add the mapping inside the existing markers unless the FQDN is already mapped there
                int beginMarkerIndex = -1;
                for (int i = 0; i < lines.Count; i++)
                {
                    // Only the first begin marker is used; later blocks are left alone.
                    if (lines[i].Trim() == Constants.BeginMarker)
                    {
                        beginMarkerIndex = i;
                        break;
                    }
                }

                if (beginMarkerIndex >= 0)
                {
                    // Find the end marker after the begin marker
                    int endMarkerIndex = -1;
                    bool mappingFound = false;

                    for (int i = beginMarkerIndex + 1; i < lines.Count; i++)
                    {
                        if (lines[i].Trim() == Constants.EndMarker)
                        {
                            endMarkerIndex = i;
                            break;
                        }

                        // Any line holding the name as one of its names counts, whatever its
                        // address. Such a line is kept unchanged, and no new line is added.
                        if (lines[i].Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1).Contains(fqdn))
                        {
                            mappingFound = true;
                        }
                    }

                    // If we didn't find an existing mapping for this FQDN, add it
                    if (!mappingFound)
                    {
                        // When found, the end index is at least begin + 1, so it is at least 1;
                        // otherwise it stays -1.
                        if (endMarkerIndex > 0)
                        {
                            // Insert before the end marker
                            lines.Insert(endMarkerIndex, newMapping);
                        }
                        else
                        {
                            // If somehow there's no end marker, add the mapping and the end marker
                            lines.Add(newMapping);
                            // The block is then closed at the end of the file, after any lines
                            // that followed the begin marker.
                            lines.Add(Constants.EndMarker);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Remove host file mapping
        /// </summary>
        /// <param name="lines">The hosts file content</param>
        private static void RemoveExistingMapping(List<string> lines)
        {
            int beginMarkerIndex = -1;
            int endMarkerIndex = -1;

            // Find markers
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim() == Constants.BeginMarker)
                {
                    // Without a break here, the begin index is the last begin marker before the
                    // first end marker.
                    beginMarkerIndex = i;
                }
                else if (lines[i].Trim() == Constants.EndMarker)
                {
                    endMarkerIndex = i;
                    break;
                }
            }

            // Remove everything between markers if they exist
            if (beginMarkerIndex >= 0 && endMarkerIndex >= 0 && endMarkerIndex > beginMarkerIndex)
            {
                // The markers themselves are removed too. With begin 10 and end 13, four lines go.
                // The next add then starts a fresh block at the file's end.
                lines.RemoveRange(beginMarkerIndex, endMarkerIndex - beginMarkerIndex + 1);
            }
        }
    }
}
