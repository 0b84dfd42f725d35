/*
 * Checks the command-line builder through both its own interface and the FB40 interface, and
 * checks the context's variable expansion when unknown names are not allowed.
 */
using System;
using HostStandIn;
using RentaRel.CustomActionApi;
using Xunit;
using FB40 = Interop.FB40CustomActionInterfaces;

namespace Net48.Tests
{
	public class HostTests
	{
		[Fact]
		public void CommandLineQuotesAndSeparatesAsAsked()
		{
			CommandLineBuilder builder = new CommandLineBuilder();
			FB40.IFBCommandLineBuilder fb40 = builder;
			fb40.AddArgument("get", null, FB40.ArgQuoteType.qtNone);
			fb40.DefNameValueSeparator = ":";
			fb40.AddArgument("/version", "L my label", FB40.ArgQuoteType.qtAutoDouble);
			fb40.AddArgument("/comment", "x", FB40.ArgQuoteType.qtDouble);
			fb40.AddArgument("/lock", "a b", FB40.ArgQuoteType.qtNone);
			builder.DefaultQuoting = Quoting.None;
			builder.AddArgument("c d");
			builder.AddArgument("e f", Quoting.OnSpace);
			// Auto double quoting adds quotes only because the value contains spaces, qtNone
			// leaves a b bare, the None default leaves c d bare, and OnSpace quotes e f.
			Assert.Equal("get /version:\"L my label\" /comment:\"x\" /lock:a b c d \"e f\"", fb40.AsString());
		}

		[Fact]
		public void ExpansionFailsOnAnUnknownVariable()
		{
			HostContext context = new HostContext(Console.Out);
			context.Variables["Known"] = "k";
			Assert.Equal("a k b", context.ExpandExpression("a %Known% b", true));
			Assert.Throws<ArgumentException>(() => context.ExpandExpression("%Unknown%", true));
			string result = "unchanged";
			// The try form reports failure by returning false and leaves the ref value as it was.
			Assert.False(context.TryExpandExpression("Field", "%Unknown%", true, ref result));
			Assert.Equal("unchanged", result);
		}
	}
}
