/*
 * Detects which Cresus products are installed on the current machine and reports each one's kind,
 * license ID, version and install directory. GetInstalledProducts runs TryCreate for every
 * non-None kind, and TryCreate probes in a fixed order: IsInstalled first, then TryGetLicenseId
 * and TryGetVersion. Each step branches on the OS: the Windows registry, fixed /opt paths on
 * Linux, and Spotlight queries through the mdfind and mdls processes on other platforms. The path
 * helpers at the end map each kind to a registry key, directory, bundle identifier or license
 * file. They throw for kinds with no entry, and the probing methods catch that and treat it as not
 * installed or unknown.
 */
using Microsoft.Win32;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Quanotra.Cid
{
    public enum CresusProductKind
    {
        /// <summary>
        /// Returned by GetProductKind for unrecognised IDs and skipped by GetInstalledProducts,
        /// which never probes it.
        /// </summary>
        None,
        Compta,
        Fact,
        Sal,
        Mch,
        PE
    }

    public class CresusProduct
    {
        public CresusProductKind Kind { get; }
        /// <summary>
        /// Null when the license could not be read, or a fixed per-kind ID from GetExpiredId when
        /// the read returned an empty string.
        /// </summary>
        public string LicenseId { get; }
        /// <summary>
        /// Null when the version could not be read; always "0.0.0" on Linux.
        /// </summary>
        public string Version { get; }
        /// <summary>
        /// Empty or null when no directory was found, for example a Windows Setup key without an
        /// InstallDir value.
        /// </summary>
        public string InstallationDirectory { get; }

        /// <summary>
        /// The query is deferred, so each enumeration probes the registry or starts processes
        /// again; materialise it with ToList to probe once.
        /// </summary>
        public static IEnumerable<CresusProduct> GetInstalledProducts()
        {
            return Enum.GetValues(typeof(CresusProductKind))
                .Cast<CresusProductKind>()
                .Distinct()
                .Where(kind => kind != CresusProductKind.None)
                .Select(kind => TryCreate(kind))
                .Where(x => x != null);
        }

        /// <summary>
        /// Maps a license ID to its product kind by the first two characters, e.g. "22345-..."
        /// gives Fact; null or shorter than five characters gives None, as does any unlisted
        /// prefix.
        /// </summary>
        public static CresusProductKind GetProductKind(string licenseId)
        {
            if (licenseId == null || licenseId.Length < 5)
            {
                return CresusProductKind.None;
            }

            switch (licenseId.Substring(0, 2))
            {
                case "20":
                    return CresusProductKind.Compta;

                case "21":
                    return CresusProductKind.Sal;

                case "22":
                    return CresusProductKind.Fact;

                case "23":
                    return CresusProductKind.Mch;

                case "25":
                    return CresusProductKind.PE;

                default:
                    return CresusProductKind.None;
            }
        }

        /// <summary>
        /// Throws ArgumentNullException from Any on a null list.
        /// </summary>
        public static bool HasElements(List<string> installedDirectories)
        {
            if (installedDirectories.Any())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Produces, for example, "Fact license ID : 22345-... version : 12.3.000
        /// installationDirectory : /Applications/...".
        /// </summary>
        public override string ToString()
        {
           return $"{Kind} license ID : {LicenseId} version : {Version} installationDirectory : {InstallationDirectory}";
        }

        /// <summary>
        /// Returns null only when IsInstalled reports false; a detected product is still returned
        /// when its license or version lookups fail, with those properties null.
        /// </summary>
        private static CresusProduct TryCreate(CresusProductKind kind)
        {
            List<string> installedDirectories;
            if (!IsInstalled(kind, out installedDirectories))
            {
                return null;
            }

            string licenseId = TryGetLicenseId(kind);
            string dir;
            // dir receives the directory that TryGetVersion chose: the first detected one on
            // Windows and Linux, or the one whose version could be read elsewhere.
            string version = TryGetVersion(kind, installedDirectories, out dir);

            // Only an empty string triggers the per-kind fallback ID; a null from a failed read is
            // kept as is.
            if(licenseId == "")
            {
                licenseId = GetExpiredId(kind);
            }

            return new CresusProduct(kind, licenseId, version, dir);
        }

        /// <summary>
        /// Every returned ID starts with the same two digits that GetProductKind maps back to this
        /// kind, so the substitute still resolves to the right product.
        /// </summary>
        private static string GetExpiredId(CresusProductKind kind)
        {
            switch (kind)
            {
                case CresusProductKind.Compta:
                    return "20000-000000-0000-000000";

                case CresusProductKind.Sal:
                    return "21000-000000-0000-000000";

                case CresusProductKind.Fact:
                    return "22000-000000-0000-000000";

                case CresusProductKind.Mch:
                    return "23000-000000-0000-000000";

                case CresusProductKind.PE:
                    return "25000-000000-0000-000000";

                default:
                    return "";
            }
        }

        private CresusProduct(CresusProductKind kind, string licenseId, string version, string installationDirectory)
        {
            this.Kind = kind;
            this.LicenseId = licenseId;
            this.Version = version;
            this.InstallationDirectory = installationDirectory;
        }

        /// <summary>
        /// On Windows the product counts as installed when its Setup key exists, even if InstallDir
        /// is missing and the list stays empty. Any exception, including NotImplementedException
        /// for a kind with no path on this OS, yields false.
        /// </summary>
        private static bool IsInstalled(CresusProductKind kind, out List<string> installedDirectories)
        {
            installedDirectories = new List<string>();

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    var registerKey = GetRegisterKey(kind);

                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registerKey))
                    {
                        bool result = (key != null);

                        if (result)
                        {

                            string dirPath = key.GetValue("InstallDir") as string;

                            if (!string.IsNullOrWhiteSpace(dirPath))
                            {
                                installedDirectories.Add(dirPath);
                            }
                        }

                        return result;
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // On Linux GetRegisterKey returns a directory path rather than a key, so
                    // existence of that directory is the install test.
                    var dirPath = GetRegisterKey(kind);

                    if (System.IO.Directory.Exists(dirPath))
                    {
                        installedDirectories.Add(dirPath);

                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                else
                {
                    return IsInstalledOnMac(kind, out installedDirectories);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries the older bundle identifier first and the newer one only if that finds nothing;
        /// the out list is replaced by the second call's result.
        /// </summary>
        private static bool IsInstalledOnMac(CresusProductKind kind, out List<string> installedDirectories)
        {
            installedDirectories = new List<string>();

            var ret = IsInstalledByBundleId(GetRegisterKey(kind), out installedDirectories);

            if (!ret)
            {
                ret = IsInstalledByBundleId(GetNewRegisterKey(kind), out installedDirectories);
            }

            return ret;
        }

        /// <summary>
        /// Runs mdfind through sh -c and stores the whole trimmed output as a single entry, even if
        /// it spans several lines; found means that output was not blank.
        /// </summary>
        private static bool IsInstalledByBundleId(string bundleId, out List<string> installedDirectories)
        {
            installedDirectories = new List<string>();

            // The bundle ID is inserted between the single quotes of the mdfind query.
            string command = "(mdfind 'kMDItemCFBundleIdentifier == " + bundleId + "')";
            string scriptFile = "sh";
            string arg = "-c \"" + command + "\"";
            string result = null;

            using (var proc = new Process())
            {
                proc.StartInfo.FileName = scriptFile;
                proc.StartInfo.Arguments = arg;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.Start();

                // Output is read to the end before WaitForExit so the child cannot block on a full
                // pipe while this process waits for it.
                result = proc.StandardOutput.ReadToEnd();
                result = result.Trim();

                if(!string.IsNullOrWhiteSpace(result))
                {
                    installedDirectories.Add(result);
                }

                proc.WaitForExit();
            }

            return HasElements(installedDirectories);
        }

        /// <summary>
        /// Returns null on any failure, which TryCreate does not replace with a fallback ID.
        /// </summary>
        private static string TryGetLicenseId(CresusProductKind kind)
        {
            try
            {
                var licensePath = GetLicensePath(kind);

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(licensePath))
                    {
                        // A missing key makes key null, and the resulting exception is caught, so
                        // the method returns null.
                        return key.GetValue("InstallID") as string;
                    }
                }

                else
                {
                    // Each line of the license file is split on ':' and only the first two pieces
                    // are kept, e.g. "licensenumber : 20123-..." gives key "licensenumber" and
                    // value "20123-...". A line without ':', a repeated key or a missing
                    // licensenumber entry throws and the method returns null.
                    var configData = System.IO.File.ReadAllLines(licensePath)
                        .Select(line => line.Split(':'))
                        .ToDictionary(items => items[0].Trim(), items => items[1].Trim());

                    return configData["licensenumber"];
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// installedDirectory is assigned before any registry read, so on Windows it keeps the
        /// first directory even when reading the version throws and null is returned.
        /// </summary>
        private static string TryGetVersion(CresusProductKind kind, List<string> installedDirectories, out string installedDirectory)
        {
            installedDirectory = "";

            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // On Windows GetLicensePath resolves to the same Setup key used for detection,
                    // which also holds the Version value.
                    var licensePath = GetLicensePath(kind);

                    installedDirectory = installedDirectories.FirstOrDefault();

                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(licensePath))
                    {
                        return key.GetValue("Version") as string;
                    }
                }

                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    // Linux has no version source here, so detection alone yields the fixed
                    // "0.0.0".
                    installedDirectory = installedDirectories.FirstOrDefault();

                    return "0.0.0";
                }

                else 
                {
                    return TryGetVersionOSX(installedDirectories, out installedDirectory);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tries each directory in turn and returns the first non-blank kMDItemVersion, recording
        /// that directory; a failing mdls call is logged and the next directory is tried, and null
        /// is returned when none succeed.
        /// </summary>
        private static string TryGetVersionOSX(List<string> installedDirectories, out string installedDirectory)
        {
            installedDirectory = "";

            foreach (var installDirectory in installedDirectories)
            {
                try
                {
                    string result = null;

                    using (var proc = new Process())
                    {
                        proc.StartInfo.FileName = "mdls";
                        proc.StartInfo.ArgumentList.Add("-name");
                        proc.StartInfo.ArgumentList.Add("kMDItemVersion");
                        proc.StartInfo.ArgumentList.Add("-raw");
                        proc.StartInfo.ArgumentList.Add(installDirectory);
                        proc.StartInfo.RedirectStandardOutput = true;
                        proc.Start();

                        result = proc.StandardOutput.ReadToEnd();
                        result = result.Trim();

                        proc.WaitForExit();
                    }

                    if (!string.IsNullOrWhiteSpace(result))
                    {
                        // Splits the raw version and rejoins it with dots, then pads short
                        // versions to three parts: "12" becomes "12.0.000", "12.3" becomes
                        // "12.3.000", and "12.3.4" or longer is left unchanged.
                        var res = result.Split('.').ToList();
                        var version = "";

                        int i = 1;
                        foreach (var n in res)
                        {
                            if (i == 1)
                            {
                                version = n;
                            }

                            else
                            {
                                version = version + "." + n;
                            }

                            i++;
                        }

                        switch (res.Count)
                        {
                            case 1:
                                version += ".0.000";
                                break;

                            case 2:
                                version += ".000";
                                break;
                        }

                        installedDirectory = installDirectory;

                        return version;
                    }
                }
                catch (Exception ex)
                {
                    Debug.WriteLine(ex.Message);
                }
            }

            return null;
        }

        /// <summary>
        /// On macOS and Linux only Compta, Sal and Fact have a license file; other kinds throw, and
        /// the calling methods catch this. Every other OS uses the Windows Setup key.
        /// </summary>
        private static string GetLicensePath(CresusProductKind productKind)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                switch (productKind)
                {
                    case CresusProductKind.Compta:
                        return "/Users/Shared/.cresus/Comptabilité/license.gala";

                    case CresusProductKind.Sal:
                        return "/Users/Shared/.cresus/Salaires/license.gala";

                    case CresusProductKind.Fact:
                        return "/Users/Shared/.cresus/Facturation/license.gala";

                    default:
                        throw new NotImplementedException();
                }
            }

            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                switch (productKind)
                {
                    case CresusProductKind.Compta:
                        return "/opt/crcompta/etc/license.gala";

                    case CresusProductKind.Sal:
                        return "/opt/crsal/etc/license.gala";

                    case CresusProductKind.Fact:
                        return "/opt/crfact/etc/license.gala";

                    default:
                        throw new NotImplementedException();
                }
            }
            else
            {
                return GetWindowsRegisterKey(productKind);
            }
        }

        /// <summary>
        /// Returns a bundle identifier on macOS, an install directory on Linux and a registry key
        /// on Windows, so callers must interpret the result according to the same OS check.
        /// </summary>
        private static string GetRegisterKey(CresusProductKind productKind)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                switch (productKind)
                {
                    case CresusProductKind.Compta:
                        return "com.codeweavers.cresus";

                    case CresusProductKind.Sal:
                        return "com.codeweavers.salaires";

                    case CresusProductKind.Fact:
                        return "com.codeweavers.cresusfact";

                    default:
                        throw new NotImplementedException();
                }
            }

            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                switch (productKind)
                {
                    case CresusProductKind.Compta:
                        return "/opt/crcompta";

                    case CresusProductKind.Sal:
                        return "/opt/crsal";

                    case CresusProductKind.Fact:
                        return "/opt/crfact";

                    case CresusProductKind.Mch:
                        return "/opt/crmch";

                    default:
                        throw new NotImplementedException();
                }
            }

            else
            {
                return GetWindowsRegisterKey(productKind);
            }
        }

        /// <summary>
        /// Newer macOS bundle identifiers, used only by IsInstalledOnMac after the older ones from
        /// GetRegisterKey find nothing.
        /// </summary>
        private static string GetNewRegisterKey(CresusProductKind productKind)
        {
            switch (productKind)
            {
                case CresusProductKind.Compta:
                    return "ch.cresus.crcompta";

                case CresusProductKind.Sal:
                    return "ch.cresus.crsal";

                case CresusProductKind.Fact:
                    return "ch.cresus.crfact";

                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// On a 64-bit OS the path goes through Wow6432Node, the 32-bit registry view, e.g. Compta
        /// gives "SOFTWARE\Wow6432Node\Quanotra\Cresus\Setup".
        /// </summary>
        private static string GetWindowsRegisterKey(CresusProductKind productKind)
        {
            var softwareKey = Environment.Is64BitOperatingSystem
             ? "SOFTWARE\\Wow6432Node"
                : "SOFTWARE";

            switch (productKind)
            {
                case CresusProductKind.Compta:
                    return softwareKey + "\\Quanotra\\Cresus\\Setup";

                case CresusProductKind.Sal:
                    return softwareKey + "\\Quanotra\\Cresus Salaires\\Setup";

                case CresusProductKind.Fact:
                    return softwareKey + "\\Quanotra\\Cresus Facturation\\Setup";

                case CresusProductKind.Mch:
                    return softwareKey + "\\Quanotra\\CresusNMC\\Setup";

                case CresusProductKind.PE:
                    return softwareKey + "\\Quanotra\\Cresus Gestion PE\\Setup";

                default:
                    throw new NotImplementedException();
            }
        }
    }
}
