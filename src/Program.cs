/*
 * Adds or replaces an HTTPS binding on an IIS site, using command-line options. The options are
 * copied into locals, and the 40-character hex certificate hash is checked and turned into bytes.
 * The site is then looked up by name through ServerManager. A missing site is created with that
 * binding, after adding a DefaultAppPool pool if none exists. For an existing site, any binding
 * with the same "ip:port:host" string is replaced, and a failed commit sets exit code 1.
 */
using System;
using Microsoft.Web.Administration;
using CommandLine;
using CommandLine.Text;

namespace IISTool
{
	class Program
	{
		static readonly HeadingInfo headingInfo = new HeadingInfo("IIStool", "V1.0");
		/// <summary>
		/// Counts hex characters, so a valid hash decodes to 20 bytes.
		/// </summary>
		const int CERT_HASH_LENGTH = 40;

		class Options
		{
			[Option("site", Required = true, HelpText = "网站名称")]
			public string SiteName { get; set; }
			[Option("ip", Required = false, HelpText = "IP地址")]
			public string IPAddress { get; set; }
			[Option("port", Required = true, HelpText = "监听端口")]
			public string Port { get; set; }
			[Option("host", Required = true, HelpText = "主机域名")]
			public string HostName { get; set; }
			[Option("hash", Required = true, HelpText = "SSL证书Hash")]
			public string CertHash { get; set; }
			[Option("path", Required = false, HelpText = "资源路径")]
			public string ResourcePath { get; set; }

		}
		static void Main(string[] args)
		{
			var site = "";
			var ip = "";
			var port = "";
			var host = "";
			var hash = "";
			var path = "";
			// If parsing fails, the lambda never runs and hash stays empty, so the length check
			// below stops the run.
			Parser.Default.ParseArguments<Options>(args).WithParsed(o =>
			{
				ip = o.IPAddress;
				site = o.SiteName;
				port = o.Port;
				host = o.HostName;
				hash = o.CertHash;
				path = o.ResourcePath;
			}
			);


			if (port == null || hash == null || hash.Length != CERT_HASH_LENGTH)
			{
				headingInfo.WriteError("Please input necessary and correct params, <site_name> <ip> <port> <host_name> <cert_hash>");
				return;
			}

			byte[] certhash = new byte[hash.Length / 2];
			// Each pair of hex characters becomes one byte: "A1" at positions 0–1 gives
			// certhash[0] = 0xA1.
			for (int i = 0; i < hash.Length; i += 2)
			{
				certhash[i / 2] = Convert.ToByte(hash.Substring(i, 2), 16);
			}

			using ServerManager serverManager = new ServerManager();

			Site siteObj = null;
			foreach (Site s in serverManager.Sites)
			{
				if (s.Name == site)
				{
					siteObj = s;
					break;
				}
			}

			// When --ip is omitted, ip is null and formats as empty, giving for example
			// ":443:example.com".
			string bindinginfo = String.Format("{0}:{1}:{2}", ip, port, host);
			headingInfo.WriteMessage(string.Format("Begin to config site: {0}, information: {1}\n", site, bindinginfo));
			if (siteObj == null)
			{
				headingInfo.WriteMessage("Unable to found the specify site, will create it.");
				if (path == null) { path = "C:\\inetpub\\wwwroot"; }
				ApplicationPool pool = null;
				foreach (ApplicationPool it in serverManager.ApplicationPools)
				{
					if (it.Name == "DefaultAppPool")
					{
						pool = it;
						break;
					}
				}
				if (pool == null)
				{
					serverManager.ApplicationPools.Add("DefaultAppPool");
				}

				// The overload that takes a certificate hash creates the site with that binding.
				var s = serverManager.Sites.Add(site, bindinginfo, path, certhash);
				s.ServerAutoStart = true;
				serverManager.CommitChanges();
				headingInfo.WriteMessage("Success to create a new IIS-Https site.");
			}
			else
			{
				var findIdx = -1;
				foreach (var binding in siteObj.Bindings)
				{
					headingInfo.WriteMessage(String.Format("infomation: {0}", binding.BindingInformation));
					if (binding.CertificateHash != null)
					{
						string str = "";
						foreach (byte b in binding.CertificateHash)
						{
							// "X2" writes two uppercase hex digits per byte, the same form the
							// --hash option takes.
							str += b.ToString("X2");
						}
						headingInfo.WriteMessage(String.Format("certhash: {0}", str));
					}
					headingInfo.WriteMessage(String.Format("store: {0}", binding.CertificateStoreName));
					if (binding.BindingInformation == bindinginfo)
					{
						headingInfo.WriteMessage("Find the same bindingInformation, will update it.");

						findIdx = siteObj.Bindings.IndexOf(binding);
						break;
					}
					Console.WriteLine();
				}

				// The binding is removed only after the foreach has ended, so the collection is
				// not changed while it is being enumerated.
				if (findIdx != -1)
				{
					siteObj.Bindings.RemoveAt(findIdx);
				}

				siteObj.Bindings.Add(bindinginfo, certhash, "My");
				try
				{

					serverManager.CommitChanges();
				}
				catch (System.SystemException e)
				{
					Console.WriteLine("Fail to config the site.\n\n{0}", e);
					Environment.ExitCode = 1;
					return;
				}
				Console.WriteLine("Success to config the site {0}", site);
			}
		}
	}
}
