/*
 * Exercises Json parsing, encoding and typed reads, the model From factories and Money formatting.
 * Bad text or absent keys give a Null value instead of an exception, and typed reads then return
 * their default argument.
 */
using TeldaLio.App;
using TeldaLio.Model;
using TeldaLio.Net;
using Xunit;

namespace TeldaLio.Tests
{
    public class JsonMoneyTests
    {
        [Fact]
        public void ParsesNestedObjectsEscapesAndNumbersAsText()
        {
            Json j = Json.Parse("{\"a\":{\"b\":[1,\"x\\\"y\",true,null]},\"u\":\"\\u4f60\\n\",\"n\":12.50,\"e\":1e3,\"s\":\"42\"}");
            Assert.Equal(Json.Kind.Array, j["a"]["b"].Type);
            Assert.Equal(4, j["a"]["b"].Count);
            Assert.Equal("x\"y", j["a"]["b"].At(1).Str());
            Assert.True(j["a"]["b"].At(2).Bool());
            Assert.True(j["a"]["b"].At(3).IsNull);
            Assert.Equal("你\n", j["u"].Str());
            // Numbers keep their source text, so trailing zeros and exponent form survive, and a
            // quoted "42" still reads as an int.
            Assert.Equal("12.50", j["n"].Str());
            Assert.Equal("1e3", j["e"].Str());
            Assert.Equal(42, j["s"].Int());
            // Missing keys chain to Null without throwing.
            Assert.Equal("d", j["missing"]["deeper"].Str("d"));
        }

        [Fact]
        public void MalformedTextGivesNull()
        {
            Assert.True(Json.Parse("").IsNull);
            Assert.True(Json.Parse("{\"a\":").IsNull);
            Assert.True(Json.Parse("[1,2").IsNull);
            Assert.True(Json.Parse("\"\\u12\"").IsNull);
        }

        [Fact]
        public void EncodesObjectsThatParseBack()
        {
            string s = Json.Object("k", "a\"b\\c\n\u0001", "i", 7, "l", 310L, "b", false, "z", null);
            Assert.Equal("{\"k\":\"a\\\"b\\\\c\\n\\u0001\",\"i\":7,\"l\":310,\"b\":false,\"z\":null}", s);
            Assert.Equal("a\"b\\c\n\u0001", Json.Parse(s)["k"].Str());
        }

        [Fact]
        public void BoolRulesFollowTheServerForms()
        {
            // Any nonzero number and the string "1" read as true, while other strings read as
            // false even against a true default; an absent key returns the default.
            Json j = Json.Parse("{\"a\":0,\"b\":2,\"c\":\"1\",\"d\":\"yes\"}");
            Assert.False(j["a"].Bool(true));
            Assert.True(j["b"].Bool());
            Assert.True(j["c"].Bool());
            Assert.False(j["d"].Bool(true));
            Assert.True(j["none"].Bool(true));
        }

        [Fact]
        public void ModelsKeepDefaultsForAbsentFields()
        {
            // An empty path falls back to /proxy just as a missing one would, and port and TLS
            // default to 443 and true.
            ConnectInfo c = ConnectInfo.From(Json.Parse("{\"server\":\"s\",\"path\":\"\"}"));
            Assert.Equal(443, c.Port);
            Assert.Equal("/proxy", c.Path);
            Assert.True(c.Tls);
            Plan p = Plan.From(Json.Parse("{\"code\":\"m\"}"));
            Assert.Equal(5, p.DeviceLimit);
            Assert.Equal("[]", p.Features);
            Assert.Null(Account.From(Json.Null));
        }

        [Fact]
        public void MoneyParsesFormatsAndSizesTraffic()
        {
            Assert.Equal(1.5m, Money.Parse("1.50"));
            Assert.Equal(0m, Money.Parse("abc"));
            Assert.Equal(0m, Money.Parse(null));
            // Fmt drops trailing zeros and rounds to eight decimals: 0.123456789 becomes
            // 0.12345679.
            Assert.Equal("1.5", Money.Fmt("1.50000000"));
            Assert.Equal("0.12345679", Money.Fmt(0.123456789m));
            Assert.Equal("9.90", Money.Usdt("9.9"));
            Assert.Equal("0.00", Money.Usdt(""));
            // Traffic steps in decimal units of 1000: 2,500,000,000 bytes is 2.5 GB, a whole value
            // like 500 MB shows no decimal, and zero gives an empty string.
            Assert.Equal("2.5 GB", Money.Traffic(2500000000));
            Assert.Equal("500 MB", Money.Traffic(500000000));
            Assert.Equal("1.2 TB", Money.Traffic(1200000000000));
            Assert.Equal("", Money.Traffic(0));
        }
    }
}
