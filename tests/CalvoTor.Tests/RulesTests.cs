/*
 * Unit tests for the helpers: CommonFunctions delimiters, canonical names, mail validation, escape
 * filtering and stream reading, then the hand-written MD5 against the RFC 1321 test suite,
 * DirSync.ComputeMD5 against the framework MD5, and the period check of DirSyncLog.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace CalvoTor.Tests
{
    public class CommonFunctionsTests
    {
        [Fact]
        public void DelimitersFollowTheirTypeAndDefaultToDoubleQuotes()
        {
            // DEFAULT resolves through Config.DefaultDelimiter, which gives double quotes here.
            Assert.Equal("\"", CommonFunctions.GetDelimiters(Config.TypeOfDelimiters.DEFAULT));
            Assert.Equal("{", CommonFunctions.GetDelimiters(CommonFunctions.Alignment.LEFT, Config.TypeOfDelimiters.CURLYBRACKETS));
            Assert.Equal("}", CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, Config.TypeOfDelimiters.CURLYBRACKETS));
            Assert.Equal(">", CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, Config.TypeOfDelimiters.ANGLEBRACKETS));
            // Quote types give the same character on either side.
            Assert.Equal("'", CommonFunctions.GetDelimiters(CommonFunctions.Alignment.RIGHT, Config.TypeOfDelimiters.SINGLEQUOTES));
            Assert.Equal("", CommonFunctions.GetDelimiters(Config.TypeOfDelimiters.NODELIMITER));
        }

        [Fact]
        public void CanonicalNamesJoinDomainThenPathInLowerCase()
        {
            Assert.Equal("example.com/users/alice smith", CommonFunctions.ConvertToCanonicalName("CN=Alice Smith,OU=Users,DC=Example,DC=com"));
            // The escaped comma stays inside one RDN; DC values join with dots, and each other
            // value is inserted at the front, so cn then ou come out as users/smith, john.
            Assert.Equal("example.com/users/smith, john", CommonFunctions.ConvertToCanonicalName("cn=Smith\\, John,ou=Users,dc=example,dc=com"));
            Assert.Equal("", CommonFunctions.ConvertToCanonicalName("  "));
        }

        [Fact]
        public void ValidationLevelsDecideWhichAddressesPass()
        {
            Assert.Equal("not an address", CommonFunctions.ValidateMailAddress("not an address", CommonFunctions.ValidationLevel.NONE));
            Assert.Equal("", CommonFunctions.ValidateMailAddress("alice@localhost", CommonFunctions.ValidationLevel.STRICT));
            Assert.Equal("alice@example.com", CommonFunctions.ValidateMailAddress("alice@example.com", CommonFunctions.ValidationLevel.STRICT));
            // The pattern is static and shared, so it is saved and restored around the CUSTOM
            // checks.
            string saved = DirSync.CustomEMailValidationRegexPattern;
            try
            {
                DirSync.CustomEMailValidationRegexPattern = @"^[a-z]+@localhost$";
                Assert.Equal("alice@localhost", CommonFunctions.ValidateMailAddress("alice@localhost", CommonFunctions.ValidationLevel.CUSTOM));
                Assert.Equal("", CommonFunctions.ValidateMailAddress("alice@example.com", CommonFunctions.ValidationLevel.CUSTOM));
            }
            finally
            {
                DirSync.CustomEMailValidationRegexPattern = saved;
            }
        }

        [Fact]
        public void SeparatorEscapesBecomeControlCharacters()
        {
            Config.SyncConfig sync = new Config.SyncConfig();
            sync.Separator = "\\t";
            Assert.Equal("\t", sync.Separator);
            // Each escape turns into its control character; other text is untouched.
            Assert.Equal("a\r\nb;", CommonFunctions.SpecialCharacterFilter("a\\r\\nb;"));
            Assert.Equal("12", CommonFunctions.NumericsOnly("a1-b2"));
        }

        [Fact]
        public void StreamToStringReadsFromTheStart()
        {
            MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes("<x>ä</x>"));
            // Starting at the end shows the reader rewinds to 0; UTF-8 decoding keeps the
            // non-ASCII character.
            stream.Position = stream.Length;
            Assert.Equal("<x>ä</x>", CommonFunctions.StreamToString(stream));
        }
    }

    public class MD5Tests
    {
        [Theory]
        [InlineData("", "d41d8cd98f00b204e9800998ecf8427e")]
        [InlineData("a", "0cc175b9c0f1b6a831c399e269772661")]
        [InlineData("abc", "900150983cd24fb0d6963f7d28e17f72")]
        [InlineData("message digest", "f96b697d7cb7938d525a2f31aaf161d0")]
        [InlineData("abcdefghijklmnopqrstuvwxyz", "c3fcd3d76192e4007dfb496cca67e13b")]
        [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", "d16d604df7ca152656fd5eb070dd5976")]
        [InlineData("12345678901234567890123456789012345678901234567890123456789012345678901234567890", "57edf4a22be3c955ac49da2e2107b67a")]
        public void DigestMatchesTheRfc1321Suite(string text, string digest)
        {
            ManualMD5.MD5 md5 = new ManualMD5.MD5();
            md5.Value = Encoding.ASCII.GetBytes(text);
            Assert.Equal(digest, md5.FingerPrint);
        }

        [Fact]
        public void ComputeMD5EqualsTheFrameworkDigestOverSeveralBlocks()
        {
            // The text encodes to 1062 bytes, 16 full blocks plus 38, with a two-byte UTF-8
            // character inside.
            byte[] data = Encoding.UTF8.GetBytes(new string('x', 1000) + "ümlaut" + new string('y', 55));
            // The framework digest is upper-case hex with dashes, so it is reduced to the
            // lower-case form ComputeMD5 returns.
            string expected = BitConverter.ToString(System.Security.Cryptography.MD5.Create().ComputeHash(data)).Replace("-", "").ToLower();
            Assert.Equal(expected, DirSync.ComputeMD5(new MemoryStream(data)));
        }
    }

    public class DirSyncLogTests
    {
        [Fact]
        public void PeriodsExpireByTimeOrByCount()
        {
            DirSyncLog log = new DirSyncLog();
            // A period of one day and twelve hours: a day back is inside it, 37 hours back is past
            // it.
            Assert.False(log.CheckExpiration(DateTime.Now.AddDays(-1), 1, "1d12h"));
            Assert.True(log.CheckExpiration(DateTime.Now.AddHours(-37), 1, "1d12h"));
            // With a count period the time does not matter: 4 of 5 has not expired, 5 of 5 has.
            Assert.False(log.CheckExpiration(DateTime.Now, 4, "5c"));
            Assert.True(log.CheckExpiration(DateTime.Now, 5, "5c"));
            // An empty period counts as expired.
            Assert.True(log.CheckExpiration(DateTime.Now, 1, ""));
        }
    }
}
