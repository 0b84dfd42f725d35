// Stand-in for the Team Foundation client connection (Microsoft.TeamFoundation.Client). The
// server is a work item store kept in the local file that the server location names; sign-in is
// not rebuilt, so any credentials are accepted.
using System;
using System.IO;
using System.Net;

// The plug-ins name these namespaces in their usings; each needs a type to exist.
namespace Microsoft.TeamFoundation { internal class NamespaceAnchor { } }
namespace Microsoft.TeamFoundation.Common { internal class NamespaceAnchor { } }
namespace Microsoft.TeamFoundation.WorkItemTracking.Common { internal class NamespaceAnchor { } }

namespace Microsoft.TeamFoundation.Client
{
	public class TeamFoundationServer
	{
		public TeamFoundationServer(string location, NetworkCredential credential)
		{
			Location = location;
		}

		public string Location { get; private set; }

		/// <summary>Reaches the server: here, the store file must exist.</summary>
		public void Authenticate()
		{
			if (!File.Exists(Location))
			{
				throw new WebException("The server " + Location + " could not be reached: there is no work item store file there.");
			}
		}
	}

	public static class TeamFoundationServerFactory
	{
		public static TeamFoundationServer GetServer(string location)
		{
			return new TeamFoundationServer(location, CredentialCache.DefaultNetworkCredentials);
		}
	}
}
