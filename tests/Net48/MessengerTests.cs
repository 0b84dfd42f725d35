/*
 * Starts an in-process chat server on a free port for each test instance, with three accounts:
 * alice, whose contacts are bob and carol; bob, who is online; and carol, who is offline. Run
 * fills the default properties and points the options page at that server, runs the messenger
 * action and checks the outcome. The server writes to a synchronized log that ServerLog polls,
 * because delivery can finish after the action returns.
 */
using System.IO;
using FBMSNMessenger;
using MsnServer;
using Xunit;

namespace Net48.Tests
{
	public class MessengerTests
	{
		private readonly StringWriter _serverLog = new StringWriter();
		private readonly int _port;

		public MessengerTests()
		{
			_port = new Server(new[] { Account.Parse("alice@x.com:secret:offline:bob@x.com,carol@x.com"), Account.Parse("bob@x.com:pw:online"),
				Account.Parse("carol@x.com:pw:offline") }, TextWriter.Synchronized(_serverLog)).Start(0);
		}

		private Host Run(bool expected, params string[] properties)
		{
			// %B% in the message expands from variable B, so the delivered text reads "Build 7
			// done".
			Host host = new Host(new[] { "Username", "alice@x.com", "Token", "secret", "Recipients", "bob@x.com", "Message", "Build %B% done", "FailIfCantContact", "false" });
			host.Context.Variables["B"] = "7";
			for (int i = 0; i < properties.Length; i += 2) host.Context.Store.set_PropertyAsString(properties[i], properties[i + 1]);
			HostStandIn.PropertyStore options = host.Context.Page("Internet", "MSN Messenger Options");
			foreach (string[] option in new[] { new[] { "MSNServer", "127.0.0.1" }, new[] { "MSNPort", _port.ToString() }, new[] { "ServerTimeout", "5" },
				new[] { "ContactTimeout", "1" }, new[] { "UseProxySocks4", "false" }, new[] { "UseProxySocks5", "false" } })
			{
				options.set_PropertyAsString(option[0], option[1]);
			}
			Assert.True(expected == host.Run(new MessengerAction()), host.Log.ToString());
			return host;
		}

		/// <summary>The step does not wait for delivery, so the server's log is polled for a while.</summary>
		private string ServerLog(string expected)
		{
			// Polls up to 50 times at 100 ms intervals, about five seconds in all, then returns
			// the log whether or not the text appeared.
			for (int i = 0; i < 50 && !_serverLog.ToString().Contains(expected); i++) System.Threading.Thread.Sleep(100);
			return _serverLog.ToString();
		}

		[Fact]
		public void MessageReachesAnOnlineContact()
		{
			Run(true);
			Assert.Contains("Message for bob@x.com from alice@x.com: Build 7 done", ServerLog("Message for"));
			Assert.Contains("alice@x.com signed out", ServerLog("signed out"));
		}

		[Fact]
		public void OfflineContactsFailTheStepOnlyWhenAsked()
		{
			// Carol is offline and times out under the one-second contact timeout; the step still
			// succeeds and bob gets the message, because FailIfCantContact is false.
			Host host = Run(true, "Recipients", "carol@x.com\r\nbob@x.com");
			Assert.Contains("Timed out : carol@x.com is non-contactable.", host.Log.ToString());
			Assert.Contains("Message for bob@x.com", ServerLog("Message for"));
			host = Run(false, "Recipients", "carol@x.com", "FailIfCantContact", "true");
			Assert.Contains("Action Failed : One or more contacts could not be contacted.", host.Log.ToString());
		}

		[Fact]
		public void SignInFailuresAreReported()
		{
			// A wrong token and an empty account name each fail the step with their own message.
			Assert.Contains("An authentication error occured", Run(false, "Token", "wrong").Log.ToString());
			Assert.Contains("Error : You need to specify an account name to connect with.", Run(false, "Username", "").Log.ToString());
		}
	}
}
