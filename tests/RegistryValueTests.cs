/*
 * Tests RegistryValue against a real HKEY_CURRENT_USER subkey that is removed with all its
 * contents in Dispose. Values are written through one instance and read back through a new one, so
 * writes must reach the registry. Absent keys or values must read as null, zero or false.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace PelvaDor.Tests
{
    public class RegistryValueTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID for each instance keeps tests apart, since xUnit creates a new instance for
        /// every test.
        /// </summary>
        private readonly string subKey = @"Software\PelvaDor.Tests\" + Guid.NewGuid().ToString("N");

        private RegistryValue Value(string name)
        {
            return new RegistryValue { KeyRoot = @"HKEY_CURRENT_USER\" + subKey, KeyValue = name };
        }

        public void Dispose()
        {
            // Passing false avoids an error when a test never created the subkey.
            Registry.CurrentUser.DeleteSubKeyTree(subKey, false);
        }

        [Fact]
        public void MissingKeyReadsAsNoValue()
        {
            RegistryValue value = Value("Missing");
            Assert.Null(value.StringValue);
            Assert.Equal(0u, value.DWORDValue);
            Assert.False(value.BooleanValue);
        }

        [Fact]
        public void StringIsStoredAndNullDeletesIt()
        {
            RegistryValue value = Value("Folder");
            value.StringValue = @"C:\Vault";
            Assert.Equal(@"C:\Vault", Value("Folder").StringValue);

            value.StringValue = null;
            Assert.Null(Value("Folder").StringValue);
        }

        [Fact]
        public void DwordAndBooleanAreStoredAsDwords()
        {
            Value("Count").DWORDValue = 7;
            Assert.Equal(7u, Value("Count").DWORDValue);
            // 4294967295 is uint.MaxValue, so the top of the DWORD range must round-trip.
            Value("Large").DWORDValue = 4294967295;
            Assert.Equal(4294967295u, Value("Large").DWORDValue);
            // Any non-zero DWORD reads as true.
            Assert.True(Value("Count").BooleanValue);

            Value("Flag").BooleanValue = false;
            Assert.False(Value("Flag").BooleanValue);
            // Booleans must be written as REG_DWORD, not as a string.
            Assert.Equal(RegistryValueKind.DWord, Registry.CurrentUser.OpenSubKey(subKey).GetValueKind("Flag"));
        }

        [Fact]
        public void MissingValueUnderExistingKeyReadsAsZero()
        {
            Value("Other").DWORDValue = 1;
            Assert.Equal(0u, Value("Missing").DWORDValue);
            Assert.False(Value("Missing").BooleanValue);
        }
    }
}
