/*
 * Tests PasswordHash through its two static calls: a stored hash must not contain the password and
 * must accept only that exact password, and repeated hashes of one password must differ.
 */
using Xunit;

namespace PelvaDor.Tests
{
    public class PasswordHashTests
    {
        [Fact]
        public void OnlyTheHashedPasswordMatches()
        {
            string hash = PasswordHash.CreateHash("secret1");
            Assert.DoesNotContain("secret1", hash);
            Assert.True(PasswordHash.ValidatePassword("secret1", hash));
            Assert.False(PasswordHash.ValidatePassword("secret2", hash));
            Assert.False(PasswordHash.ValidatePassword("", hash));
        }

        [Fact]
        public void EachHashHasItsOwnSalt()
        {
            string first = PasswordHash.CreateHash("secret1");
            string second = PasswordHash.CreateHash("secret1");
            // Different strings for the same input mean each call adds its own salt, and the
            // second hash still validates.
            Assert.NotEqual(first, second);
            Assert.True(PasswordHash.ValidatePassword("secret1", second));
        }
    }
}
