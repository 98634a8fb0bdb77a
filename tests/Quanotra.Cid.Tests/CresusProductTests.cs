/*
 * Exercises CresusProduct against fake installations under /opt and against license ID strings.
 * The first test builds product folders holding an etc/license.gala file, reads them back through
 * GetInstalledProducts, checks kind, license ID, version, directory and text form, then removes
 * the folders it made. The second maps sample IDs to product kinds through GetProductKind.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Quanotra.Cid.Tests
{
    public class CresusProductTests
    {
        [Fact]
        public void GetInstalledProducts_ListsTheOptFolders()
        {
            var made = new List<string>();

            try
            {
                // The three folders cover three license file states: a full ID, an empty value,
                // and no file at all.
                Make(made, "/opt/crcompta", "licensenumber: 20123-456789-0001-000042");
                Make(made, "/opt/crsal", "licensenumber:");
                Make(made, "/opt/crmch", null);

                var products = CresusProduct.GetInstalledProducts().ToList();

                Assert.Equal(new[] { CresusProductKind.Compta, CresusProductKind.Sal, CresusProductKind.Mch }, products.Select(p => p.Kind));
                // The empty value is expected to come back as the listed Sal ID, and the missing
                // file as null.
                Assert.Equal(new[] { "20123-456789-0001-000042", "21000-000000-0000-000000", null }, products.Select(p => p.LicenseId));
                Assert.Equal(new[] { "0.0.0", "0.0.0", "0.0.0" }, products.Select(p => p.Version));
                Assert.Equal(new[] { "/opt/crcompta", "/opt/crsal", "/opt/crmch" }, products.Select(p => p.InstallationDirectory));
                Assert.Equal("Compta license ID : 20123-456789-0001-000042 version : 0.0.0 installationDirectory : /opt/crcompta", products[0].ToString());
            }
            finally
            {
                // Runs even when an assertion fails, and recursively deletes only the folders that
                // Make recorded.
                made.ForEach(dir => Directory.Delete(dir, true));
            }
        }

        /// <summary>
        /// Null, the four-character "2012" and the unmapped prefix 24 are all expected to give
        /// None.
        /// </summary>
        [Theory]
        [InlineData("20123-456789-0001-000042", CresusProductKind.Compta)]
        [InlineData("21000-000000-0000-000000", CresusProductKind.Sal)]
        [InlineData("22123-456789-0001-000042", CresusProductKind.Fact)]
        [InlineData("23000-000000-0000-000000", CresusProductKind.Mch)]
        [InlineData("25000-000000-0000-000000", CresusProductKind.PE)]
        [InlineData(null, CresusProductKind.None)]
        [InlineData("2012", CresusProductKind.None)]
        [InlineData("24000-000000-0000-000000", CresusProductKind.None)]
        public void GetProductKind_ReadsTheCodeInTheFirstTwoCharacters(string licenseId, CresusProductKind expected)
        {
            Assert.Equal(expected, CresusProduct.GetProductKind(licenseId));
        }

        private static void Make(List<string> made, string dir, string licenseLine)
        {
            // A folder that already exists is left untouched and not recorded, so the cleanup
            // never deletes it.
            if (Directory.Exists(dir))
            {
                return;
            }

            made.Add(dir);
            Directory.CreateDirectory(dir + "/etc");

            if (licenseLine != null)
            {
                File.WriteAllText(dir + "/etc/license.gala", licenseLine + "\n");
            }
        }
    }
}
