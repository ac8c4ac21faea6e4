// Stand-in for IIS's Microsoft.Web.Administration library, which needs IIS on Windows.
// It holds only the members that IISTool calls, and keeps the configuration in the XML
// file applicationHost.config in the working directory.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
	public class ServerManager : IDisposable
	{
		const string ConfigFile = "applicationHost.config";

		public SiteCollection Sites { get; } = new SiteCollection();
		public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

		public ServerManager()
		{
			if (!File.Exists(ConfigFile))
			{
				return;
			}
			XElement root = XElement.Load(ConfigFile);
			foreach (XElement pool in root.Element("applicationPools").Elements("add"))
			{
				ApplicationPools.Add((string)pool.Attribute("name"));
			}
			foreach (XElement element in root.Element("sites").Elements("site"))
			{
				var site = new Site
				{
					Name = (string)element.Attribute("name"),
					PhysicalPath = (string)element.Attribute("physicalPath"),
					ServerAutoStart = (bool)element.Attribute("serverAutoStart")
				};
				foreach (XElement binding in element.Elements("binding"))
				{
					site.Bindings.Add((string)binding.Attribute("bindingInformation"),
						Convert.FromHexString((string)binding.Attribute("certificateHash")),
						(string)binding.Attribute("certificateStoreName"));
				}
				Sites.Add(site);
			}
		}

		public void CommitChanges()
		{
			// This stub rewrites the whole file with only pools, sites and bindings, whereas the
			// IIS library saves the changes and keeps the file's other sections.
			new XElement("configuration",
				new XElement("applicationPools", ApplicationPools.Select(pool =>
					new XElement("add", new XAttribute("name", pool.Name)))),
				new XElement("sites", Sites.Select(site =>
					new XElement("site",
						new XAttribute("name", site.Name),
						new XAttribute("physicalPath", site.PhysicalPath),
						new XAttribute("serverAutoStart", site.ServerAutoStart),
						site.Bindings.Select(binding =>
							new XElement("binding",
								new XAttribute("bindingInformation", binding.BindingInformation),
								new XAttribute("certificateHash", Convert.ToHexString(binding.CertificateHash)),
								new XAttribute("certificateStoreName", binding.CertificateStoreName)))))))
				.Save(ConfigFile);
		}

		// The stand-in holds no handle between calls, so there is nothing to release.
		public void Dispose()
		{
		}
	}

	public class Site
	{
		public string Name { get; set; }
		public bool ServerAutoStart { get; set; }
		public BindingCollection Bindings { get; } = new BindingCollection();
		internal string PhysicalPath { get; set; }
	}

	public class SiteCollection : Collection<Site>
	{
		/// <summary>
		/// The IIS library also gives the new site a root application whose virtual directory uses
		/// physicalPath; this stub only stores the path on the site.
		/// </summary>
		public Site Add(string name, string bindingInformation, string physicalPath, byte[] certificateHash)
		{
			var site = new Site { Name = name, PhysicalPath = physicalPath };
			site.Bindings.Add(bindingInformation, certificateHash, "My");
			Add(site);
			return site;
		}
	}

	public class Binding
	{
		public string BindingInformation { get; set; }
		public byte[] CertificateHash { get; set; }
		public string CertificateStoreName { get; set; }
	}

	public class BindingCollection : Collection<Binding>
	{
		public void Add(string bindingInformation, byte[] certificateHash, string certificateStoreName)
		{
			Add(new Binding
			{
				BindingInformation = bindingInformation,
				CertificateHash = certificateHash,
				CertificateStoreName = certificateStoreName
			});
		}
	}

	public class ApplicationPool
	{
		public string Name { get; set; }
	}

	public class ApplicationPoolCollection : Collection<ApplicationPool>
	{
		public void Add(string name)
		{
			Add(new ApplicationPool { Name = name });
		}
	}
}
