/*
 * Round-trips XScriptValue through its JSON text and checks parse failures. ToString writes the
 * JSON, Parse reads it back, and malformed input raises JsonVisitorException.
 */
using Skybound.XBrowse;
using Skybound.XBrowse.Json;
using Xunit;

namespace Skybound.Tests.XBrowse
{
	public class XScriptValueJsonTests
	{
		[Fact]
		public void NestedValueRoundTripsThroughJson()
		{
			var value = XScriptValue.Object(
				new[] { "name", "list", "ref" },
				new[] { XScriptValue.String("a \"q\"\n\\"), XScriptValue.Array(1.5, true, XScriptValue.Null, XScriptValue.Undefined, XScriptValue.Object("k", -2)), XScriptValue.Reference(7) });

			string json = value.ToString();
			// Quotes, newlines and backslashes are escaped, Undefined is written as the bare word
			// undefined, and a reference is written as {"#":7}.
			Assert.Equal("{\"name\":\"a \\\"q\\\"\\n\\\\\",\"list\":[1.5,true,null,undefined,{\"k\":-2}],\"ref\":{\"#\":7}}", json);
			var parsed = XScriptValue.Parse(json);
			Assert.Equal(value, parsed);
			// Parsing keeps the keys in their written order.
			Assert.Equal(new[] { "name", "list", "ref" }, parsed.Keys);
		}

		[Fact]
		public void OnlyTheEmptyStringIsFalse()
		{
			Assert.False((bool)XScriptValue.Parse("\"\""));
			// A non-empty string such as "0" converts to true.
			Assert.True((bool)XScriptValue.Parse("\"0\""));
		}

		/// <summary>
		/// Cases: a trailing comma, an unclosed array, an unterminated string and a truncated
		/// literal.
		/// </summary>
		[Theory]
		[InlineData("{\"a\":1,}")]
		[InlineData("[1,2")]
		[InlineData("\"open")]
		[InlineData("nul")]
		public void MalformedJsonIsRefused(string json)
		{
			Assert.Throws<JsonVisitorException>(() => XScriptValue.Parse(json));
		}
	}
}
