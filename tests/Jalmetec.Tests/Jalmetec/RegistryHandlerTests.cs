using System;
using Microsoft.Win32;
using PeltaVio;
using Xunit;

namespace Jalmetec.Tests.Part004
{
    // Values live under the product key in HKLM; reads of absent values give the default and
    // deleting an absent value is quiet.
    public class RegistryHandlerTests
    {
        readonly string name = "test_" + Guid.NewGuid().ToString("N");

        [Fact]
        public void Write_read_and_delete_under_the_product_key()
        {
            RegistryHandler.write_key(name, "on");
            Assert.Equal("on", RegistryHandler.read_key(name));
            using (var key = Registry.LocalMachine.OpenSubKey(RegistryHandler.ProductKey))
            {
                Assert.Equal("on", key.GetValue(name));
            }

            RegistryHandler.delete_key(name);
            Assert.Equal("gone", RegistryHandler.read_key(name, "gone"));
            RegistryHandler.delete_key(name);
        }

        [Fact]
        public void A_dword_written_as_text_reads_back_as_its_number()
        {
            RegistryHandler.write_key(name, "5", RegistryValueKind.DWord);
            try
            {
                Assert.Equal("5", RegistryHandler.read_key(name));
                using (var regKey = RegistryHandler.RegKey)
                    Assert.Equal(RegistryValueKind.DWord, regKey.GetValueKind(name));
            }
            finally
            {
                RegistryHandler.delete_key(name);
            }
        }
    }
}
