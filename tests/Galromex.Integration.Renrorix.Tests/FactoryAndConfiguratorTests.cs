/*
 * Checks what a service is built from, without running a cycle: how the factory picks a service by
 * name and loads configuration values, the round trip of encrypted credentials through
 * WebConfiguratorSuperCard, how that class splits a parameter into fixed-width pieces, and the two
 * Concatenate functions, which one theory drives with the same inputs. No test touches the
 * database or the API, but the factory test reads the application settings section, so it depends
 * on the test project's configuration file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using Europos.Commons.ServiceContainer;
using Xunit;

namespace Galromex.Integration.Renrorix.Tests
{
    public class FactoryAndConfiguratorTests
    {
        [Theory]
        [InlineData(null, typeof(RenrorixExportService))]
        [InlineData("RenrorixExporter", typeof(RenrorixExportService))]
        [InlineData("RenrorixReexporter", typeof(RenrorixReexportService))]
        public void Factory_gives_the_service_of_each_name_and_copies_the_settings(string name, Type expected)
        {
            // A null name means Create gets no ServiceInfo at all; the first InlineData expects
            // this to give the export service, as the "RenrorixExporter" name does.
            ServiceInfo info = name == null ? null : new ServiceInfo { Name = name };

            Assert.IsType(expected, new RenrorixExportServiceFactory().Create(info));

            // Create is expected to load Konfiguracija from this settings section as a side
            // effect, so Server is compared with the raw XML text of the section instead of a
            // literal.
            ClientSettingsSection settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Galromex.Integration.Renrorix.Properties.Settings");
            Assert.Equal(settings.Settings.Get("Server").Value.ValueXml.InnerText, Konfiguracija.Server);
            // Instance must come out empty; the other five values are compared as one tuple, so a
            // single failure shows all of them.
            Assert.Equal("", Konfiguracija.Instance);
            Assert.Equal(("Galromex", "tests", "secret", 7, 2), (Konfiguracija.Database, Konfiguracija.Username, Konfiguracija.Password, Konfiguracija.SifraPreduzeca, Konfiguracija.Jezik_Id));
        }

        [Fact]
        public void Factory_refuses_an_unknown_name()
        {
            Assert.Throws<NotSupportedException>(() => new RenrorixExportServiceFactory().Create(new ServiceInfo { Name = "Other" }));
        }

        [Fact]
        public void Encrypted_credentials_come_back_and_an_invalid_cipher_gives_empty()
        {
            WebConfiguratorSuperCard plain = new WebConfiguratorSuperCard();
            // This configurator is given text that is already encrypted, so its converted
            // properties must decrypt back to the plain values. The NotEqual check below rules out
            // Encrypted returning its input unchanged, which would let the round trip pass without
            // encrypting anything.
            IWebConfigurator stored = new WebConfiguratorSuperCard(plain.Encrypted("api-user"), plain.Encrypted("p@ss"), true);
            Assert.Equal("api-user", stored.UserNameConverted);
            Assert.Equal("p@ss", stored.PasswordConverted);
            Assert.NotEqual("api-user", plain.Encrypted("api-user"));

            // Text that cannot be decrypted, such as free text or a short string, gives an empty
            // string for each property instead of an exception.
            IWebConfigurator broken = new WebConfiguratorSuperCard("not a cipher", "QUJD", true);
            Assert.Equal("", broken.UserNameConverted);
            Assert.Equal("", broken.PasswordConverted);
        }

        [Fact]
        public void ParameterSplitter_gives_rows_of_the_width_and_the_rest()
        {
            WebConfiguratorSuperCard configurator = new WebConfiguratorSuperCard();
            // Worked case: seven characters at width 3 give "abc" and "def", and the leftover "g"
            // becomes a shorter last piece. A null input gives an empty sequence, not an
            // exception.
            Assert.Equal(new[] { "abc", "def", "g" }, configurator.ParameterSplitter("abcdefg", 3).Cast<string>());
            Assert.Empty(configurator.ParameterSplitter(null, 3));
        }

        /// <summary>
        /// Wraps the static WebConfigurator.Concatenate and the WebConfiguratorSuperCard instance
        /// method as the same delegate type, so one theory checks that both behave alike.
        /// </summary>
        public static IEnumerable<object[]> Concatenators()
        {
            yield return new object[] { (Func<object, string>)WebConfigurator.Concatenate };
            yield return new object[] { (Func<object, string>)new WebConfiguratorSuperCard().Concatenate };
        }

        [Theory]
        [MemberData(nameof(Concatenators))]
        public void Concatenate_joins_table_rows_and_list_items_and_ignores_anything_else(Func<object, string> concatenate)
        {
            DataTable table = new DataTable();
            table.Columns.Add("A");
            table.Columns.Add("B", typeof(int));
            table.Rows.Add("ab", 1);
            table.Rows.Add("cd", 2);

            // Cells are joined row by row with no separator, and the int column is written as its
            // text: "ab", 1, "cd", 2 gives "ab1cd2".
            Assert.Equal("ab1cd2", concatenate(table));
            Assert.Equal("xyz", concatenate(new List<string> { "x", "y", "z" }));
            // An int is neither a table nor a list, so the result is empty and not the number's
            // text.
            Assert.Equal("", concatenate(42));
        }
    }
}
