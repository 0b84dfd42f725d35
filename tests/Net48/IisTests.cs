/*
 * Drives the web server actions against an XML file store whose folder is set once per class
 * through WMI_IIS_ROOT. Each test instance uses its own random host name, so each test writes to
 * its own file. Run merges per-test overrides into a full set of default properties, points the
 * connection options page at that host, and checks the expected outcome, showing the log if it
 * differs. Store reloads the file on every read, so it reflects the most recent action.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using IIS.Actions.IIS7;
using RentaRel.CustomActionApi.Interop;
using Xunit;

namespace Net48.Tests
{
	public class IisTests
	{
		static IisTests()
		{
			// Set in the static constructor so that the variable exists before any action reads
			// it.
			Environment.SetEnvironmentVariable("WMI_IIS_ROOT", global::Net48.Tests.Host.TempFolder());
		}

		/// <summary>
		/// Eight hex characters from a new GUID give each test instance a separate store file.
		/// </summary>
		private readonly string _server = "h" + Guid.NewGuid().ToString("N").Substring(0, 8);

		private XElement Store { get { return XElement.Load(Path.Combine(Environment.GetEnvironmentVariable("WMI_IIS_ROOT"), _server + ".xml")); } }

		/// <summary>Runs an action on this test's own host, named in the options page.</summary>
		private Host Run(ICustomAction action, bool expected, params string[] properties)
		{
			Host host = new Host(new[] { "UseGlobalServerSettings", "true", "UseGlobalAuthenticationSettings", "true", "UseWebsiteIndex", "false",
				"WebsiteName", "Shop", "Name", "Shop", "Path", "/www", "AutoStart", "true", "Address", "", "Port", "", "HostHeader", "", "Protocol", "",
				"IgnoreFailureIfExists", "false", "PhysicalPath", "/www/x", "ApplicationPath", "/", "ApplicationPool", "Pool", "AllowSubDirConfig", "true",
				"PipelineMode", "1", "FrameworkVersion", "v2.0", "Enable32BitAppOnWin64", "true" });
			// Pairs passed by the test overwrite the defaults set above.
			for (int i = 0; i < properties.Length; i += 2) host.Context.Store.set_PropertyAsString(properties[i], properties[i + 1]);
			HostStandIn.PropertyStore options = host.Context.Page("Internet", "IIS 7 Options");
			options.set_PropertyAsString("Hostname", _server);
			options.set_PropertyAsString("Username", "admin");
			options.set_PropertyAsString("Token", "pw");
			// The log is passed as the failure message, so a wrong outcome shows what the action
			// reported.
			Assert.True(expected == host.Run(action), host.Log.ToString());
			return host;
		}

		[Fact]
		public void SiteApplicationAndDirectoryAreCreatedAndDeleted()
		{
			Run(new CreateApplicationPool(), true, "Name", "Pool");
			Run(new CreateWebsiteAction(), true, "Port", "8080", "HostHeader", "shop.example", "Address", "10.0.0.1");
			Run(new CreateApplication(), true, "Path", "/api");
			Run(new CreateVirtualDirectory(), true, "Path", "/img", "ApplicationPath", "/api", "AllowSubDirConfig", "false");
			XElement store = Store;
			// Binding information joins address, port and host header with colons.
			Assert.Equal("10.0.0.1:8080:shop.example", (string)store.Element("Site").Element("Binding").Attribute("BindingInformation"));
			Assert.Equal("Pool", (string)store.Elements("Application").Single(a => (string)a.Attribute("Path") == "/api").Attribute("ApplicationPool"));
			XElement pool = store.Element("ApplicationPool");
			// Pool settings come from PipelineMode, FrameworkVersion and Enable32BitAppOnWin64;
			// the boolean is stored as True.
			Assert.Equal(new[] { "1", "v2.0", "True" }, new[] { "ManagedPipelineMode", "ManagedRuntimeVersion", "Enable32BitAppOnWin64" }.Select(a => (string)pool.Attribute(a)));
			Assert.Equal("False", (string)store.Elements("VirtualDirectory").Single(v => (string)v.Attribute("Path") == "/img").Attribute("AllowSubDirConfig"));

			Run(new DeleteVirtualDirectory(), true, "Path", "/img");
			Run(new DeleteApplication(), true, "Path", "/api");
			// Site index 1 is the only site here; the property page test shows indexes counting
			// from 1.
			Run(new DeleteWebsiteAction(), true, "UseWebsiteIndex", "true", "WebsiteIndex", "1");
			Run(new DeleteApplicationPool(), true, "Name", "Pool");
			// After all four deletes, the store holds no elements.
			Assert.Empty(Store.Elements());
		}

		[Fact]
		public void PropertyPagesListSitesIndexesAndPools()
		{
			Run(new CreateApplicationPool(), true, "Name", "Pool");
			Run(new CreateWebsiteAction(), true, "Name", "A");
			Run(new CreateWebsiteAction(), true, "Name", "B", "Port", "81");
			BaseIIS7Action action = new DeleteWebsiteAction();
			// The property page lookups take host, user and token joined by newlines.
			Assert.Equal(new object[] { "A", "B" }, action.GetWebsiteNames(_server + "\nadmin\npw"));
			Assert.Equal(new object[] { "1", "2" }, action.GetWebsiteIndexes(_server + "\nadmin\npw"));
			Assert.Equal(new object[] { "Pool" }, action.GetApplicationPools(_server + "\nadmin\npw"));
		}

		[Fact]
		public void BindingDefaultsToAllAddressesOnPort80OverHttp()
		{
			Run(new CreateWebsiteAction(), true);
			XElement binding = Store.Element("Site").Element("Binding");
			// An empty address, port and host header become *, 80 and an empty header.
			Assert.Equal("*:80:", (string)binding.Attribute("BindingInformation"));
			Assert.Equal("HTTP", (string)binding.Attribute("Protocol"));
		}

		[Fact]
		public void ExistingSiteFailsUnlessIgnored()
		{
			Run(new CreateWebsiteAction(), true);
			// A second create with the same name fails; with IgnoreFailureIfExists it succeeds
			// without adding a second site.
			Assert.Contains("existing site exists", Run(new CreateWebsiteAction(), false).Log.ToString());
			Run(new CreateWebsiteAction(), true, "IgnoreFailureIfExists", "true");
			Assert.Single(Store.Elements("Site"));
		}

		[Fact]
		public void QuotesAndBackslashesInNamesAreEscapedInQueries()
		{
			// A name containing a quote and a backslash must still be found by the lookup the
			// start/stop action does.
			Run(new CreateWebsiteAction(), true, "Name", "O'Brien\\Shop");
			Run(new StartStopRestartWebsiteAction(), true, "WebsiteName", "O'Brien\\Shop", "WebsiteAction", "1");
			// After action 1 the state must differ from 1, the value a restart leaves below.
			Assert.NotEqual("1", (string)Store.Element("Site").Attribute("State"));
		}

		[Fact]
		public void SiteStopsStartsAndRestartsAfterTheStopCompletes()
		{
			Run(new CreateWebsiteAction(), true);
			Run(new StartStopRestartWebsiteAction(), true, "WebsiteAction", "1");
			Run(new StartStopRestartWebsiteAction(), true, "WebsiteAction", "0", "UseWebsiteIndex", "true", "WebsiteIndex", "1");
			// Restart (action 2) is expected to take at least a second and to leave the site in
			// state 1.
			DateTime start = DateTime.Now;
			Run(new StartStopRestartWebsiteAction(), true, "WebsiteAction", "2");
			Assert.True(DateTime.Now - start >= TimeSpan.FromSeconds(1));
			Assert.Equal("1", (string)Store.Element("Site").Attribute("State"));
		}

		[Fact]
		public void PoolRecyclesOnlyWhenStarted()
		{
			Run(new CreateApplicationPool(), true, "Name", "Pool");
			// Recycling the new pool succeeds; after action 1 the same recycle fails as not
			// started, and action 0 then succeeds.
			Run(new StartStopRecycleApplicationPoolAction(), true, "Name", "Pool", "Action", "2");
			Run(new StartStopRecycleApplicationPoolAction(), true, "Name", "Pool", "Action", "1");
			Assert.Contains("The service has not been started.", Run(new StartStopRecycleApplicationPoolAction(), false, "Name", "Pool", "Action", "2").Log.ToString());
			Run(new StartStopRecycleApplicationPoolAction(), true, "Name", "Pool", "Action", "0");
		}

		[Fact]
		public void MissingObjectsAreReportedByName()
		{
			// Nothing has been created yet, so each missing object is named in its message; the
			// empty website name fails validation before any lookup.
			Assert.Contains("The site with name 'Shop' does not exist on the connected IIS service.", Run(new StartStopRestartWebsiteAction(), false, "WebsiteAction", "0").Log.ToString());
			Assert.Contains("The site with ID '7' does not exist", Run(new DeleteWebsiteAction(), false, "UseWebsiteIndex", "true", "WebsiteIndex", "7").Log.ToString());
			Assert.Contains("The application pool with name 'Pool' does not exist", Run(new DeleteApplicationPool(), false, "Name", "Pool").Log.ToString());
			Run(new CreateWebsiteAction(), true);
			Assert.Contains("The application with path '/api' that belongs to site 'Shop' does not exist", Run(new DeleteApplication(), false, "Path", "/api").Log.ToString());
			Assert.Contains("The virtual directory with path '/img' that belongs to site 'Shop' does not exist", Run(new DeleteVirtualDirectory(), false, "Path", "/img").Log.ToString());
			Assert.Contains("Validation error: Website Name:", Run(new DeleteWebsiteAction(), false, "WebsiteName", "").Log.ToString());
		}
	}
}
