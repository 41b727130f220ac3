/*
 * Static helpers that convert between Windows security identifiers (SIDs), account names and
 * directory paths. getSid opens a single-selection object picker on the joined domain and passes
 * the chosen object's path to getSidFromPath, which reads the binary objectSid attribute and
 * formats it as a SID string. sid2account and account2sid translate in either direction through
 * SecurityIdentifier and NTAccount. getNtNameFromPath climbs the directory parents to build a
 * DOMAIN\name string. Every method catches any exception and throws a new Exception with the same
 * message and the original as inner exception.
 */
using System;
using System.Windows.Forms;

using CubicOrange.Windows.Forms.ActiveDirectory;
using System.Security.Principal;
using System.DirectoryServices;

namespace valsafen.xml.editor
{
    /// <summary>
    /// XEActiveDirectoryBrowser
    /// </summary>
    public class XEActiveDirectoryBrowser
    {
        /// <summary>
        /// getSid
        /// </summary>
        /// <returns></returns>
        public static string getSid()
        {
            try
            {
                DirectoryObjectPickerDialog picker = new DirectoryObjectPickerDialog();

                // With single selection, at most one object comes back, so only the first element
                // of SelectedObjects is used below.
                picker.MultiSelect = false;
                picker.DefaultLocations = Locations.JoinedDomain;

                // Cancelling or closing the dialog takes the else branch and ends in a null
                // return, so callers must treat null as "nothing chosen".
                if (picker.ShowDialog() == DialogResult.OK)
                {
                    DirectoryObject[] computers = picker.SelectedObjects;

                    // An OK result with no selected objects is treated as an error, not as a
                    // cancel.
                    if (computers == null || computers.Length == 0)
                    {
                        throw new Exception("DirectoryObjectPickerDialog return no results");
                    }

                    picker.Dispose();
                    // The chosen object's Path is used as the ADsPath for a DirectoryEntry, and
                    // its objectSid becomes the result.
                    return getSidFromPath(computers[0].Path);
                }
                else
                {
                    picker.Dispose();
                }
                return null;
            }
            catch (System.Exception e)
            {
                // The original exception is kept as InnerException, so its type and stack trace
                // stay reachable even though callers only see System.Exception.
                throw new System.Exception(e.Message, e);
            }
        }

        /// <summary>
        /// sid2account
        /// </summary>
        /// <param name="sid"></param>
        /// <returns></returns>
        public static string sid2account(string sid)
        {
            try
            {
                // The constructor parses the textual "S-1-..." form and throws on a malformed
                // string, which the catch below rewraps.
                SecurityIdentifier sid_2 = new SecurityIdentifier(sid);
                // Translate throws when no account maps to the SID, and it returns the name in
                // DOMAIN\name form.
                NTAccount nt = (NTAccount)sid_2.Translate(typeof(NTAccount));
                return nt.Value;
            }
            catch (System.Exception e)
            {
                throw new System.Exception(e.Message, e);
            }
        }

        /// <summary>
        /// account2sid
        /// </summary>
        /// <param name="account"></param>
        /// <returns></returns>
        public static string account2sid(string account)
        {
            try
            {
                // Translate throws when the account cannot be mapped to a SID; the exception is
                // rewrapped with the same message.
                NTAccount acc = new NTAccount(account);
                SecurityIdentifier sid = (SecurityIdentifier)acc.Translate(typeof(SecurityIdentifier));
                // Value is the textual "S-1-..." form, the same form sid2account accepts.
                return sid.Value;
            }
            catch (System.Exception e)
            {
                throw new System.Exception(e.Message, e);
            }
        }

        /// <summary>
        /// getSidFromPath
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string getSidFromPath(string path)
        {
            try
            {
                // The using block disposes the entry on both the return and the throw path.
                using (DirectoryEntry ent = new DirectoryEntry(path))
                {
                    if (ent != null && ent.Properties != null)
                    {
                        // objectSid is stored as a byte array, and the SID is read from offset 0.
                        // If the entry has no objectSid value, the index access throws and the
                        // catch below rewraps the error.
                        return new SecurityIdentifier((byte[])ent.Properties["objectSid"][0], 0).Value;
                    }
                    else
                    {
                        throw new Exception("DirectoryEntry or Properties for path " + path + " is null");
                    }
                }
            }
            catch (System.Exception e)
            {
                throw new System.Exception(e.Message, e);
            }
        }

        /// <summary>
        /// getNtNameFromPath
        /// </summary>
        /// <param name="adsPath"></param>
        /// <returns></returns>
        public static string getNtNameFromPath(string adsPath)
        {

            try
            {

                // Set only on a break from the loop; if the loop ends without one, the check after
                // it throws before samLogon is used.
                string samLogon = null;

                DirectoryEntry entry = new DirectoryEntry(adsPath);

                // The walk starts at the entry's parent, so the entry itself is never tested as
                // the domain or the computer.
                DirectoryEntry item = entry;
                // Parents are followed upward until one is a domainDNS or a computer object, or
                // until there is no parent left.
                while ((item = item.Parent) != null)
                {

                    if (string.Equals(item.SchemaClassName, "domainDNS", StringComparison.InvariantCultureIgnoreCase))
                    {

                        // The entry is a Domain. Therefore, the previous item MUST 
                        // be the security principal... Note that user can fool 
                        // this function by providing DN of a domain instead of the
                        // security principal!

                        samLogon = (string)entry.Properties["sAMAccountName"].Value;

                        // After the break, item is the domain ancestor, and its name becomes the
                        // prefix below.
                        break;

                    }
                    else
                        if (string.Equals(item.SchemaClassName, "computer", StringComparison.InvariantCultureIgnoreCase))
                        {

                            // Computer names end with '$' so we have to do something different here.

                            samLogon = entry.Name;

                            // Here item is the computer ancestor, so the computer's name becomes
                            // the prefix instead of a domain.
                            break;
                        }

                }

                // A null item means the walk reached the top without finding a domain or a
                // computer ancestor.
                if (item == null)
                {

                    throw new Exception(string.Format("Failed to retrieve domain for object '{0}'", adsPath));

                }

                string domainName = ((string)item.Properties["name"].Value).ToUpperInvariant();

                return string.Format(@"{0}\{1}", domainName, samLogon);

            }
            catch (System.Exception e)
            {
                throw new System.Exception(e.Message, e);
            }
        }
    }

}
