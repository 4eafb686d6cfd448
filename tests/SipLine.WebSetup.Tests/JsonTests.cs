/*
 * Tests Json.GetString and Json.GetLong on raw JSON text: a key is found across spaces, CRLF and
 * tabs around the colon, escaped quotes inside a string are unescaped, and a null literal, an
 * absent key or a quoted value gives null or 0.
 */
using Xunit;

namespace SipLine.WebSetup.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ReadsValuesAcrossWhitespaceAndEscapedQuotes()
        {
            string json = "{\"changelog\" :\r\n \"Fixed \\\"Call\\\" button\", \"msiSize\":\t1234}";
            Assert.Equal("Fixed \"Call\" button", Json.GetString(json, "changelog"));
            Assert.Equal(1234L, Json.GetLong(json, "msiSize"));
        }

        [Fact]
        public void MissingOrNonStringValuesGiveNullAndZero()
        {
            string json = "{\"exeUrl\": null, \"version\": \"1.0\"}";
            Assert.Null(Json.GetString(json, "exeUrl"));
            Assert.Null(Json.GetString(json, "sha256"));
            Assert.Equal(0L, Json.GetLong(json, "exeSize"));
            Assert.Equal(0L, Json.GetLong(json, "version"));
        }
    }
}
