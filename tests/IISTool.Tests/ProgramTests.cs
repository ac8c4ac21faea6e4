using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Web.Administration;
using Xunit;

namespace IISTool.Tests
{
	public class ProgramTests : IDisposable
	{
		/// <summary>
		/// Forty hex digits decode to 20 bytes; the first bad-input case passes only sixteen
		/// digits, which is eight bytes.
		/// </summary>
		const string Hash = "0123456789ABCDEF0123456789ABCDEF01234567";
		const string OtherHash = "89ABCDEF0123456789ABCDEF0123456789ABCDEF";
		readonly string previousDirectory = Environment.CurrentDirectory;
		/// <summary>
		/// Field initializers run before the constructor, so each test instance creates its own
		/// directory first.
		/// </summary>
		readonly string directory = Directory.CreateTempSubdirectory().FullName;

		public ProgramTests()
		{
			Environment.CurrentDirectory = directory;
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = previousDirectory;
			Directory.Delete(directory, true);
		}

		/// <summary>
		/// Sends stdout and stderr to one writer so a test can search both. The finally block
		/// restores the consoles even when the entry point throws.
		/// </summary>
		static string Run(params string[] args)
		{
			TextWriter console = Console.Out, error = Console.Error;
			var output = new StringWriter();
			Console.SetOut(output);
			Console.SetError(output);
			try
			{
				// Invoke wraps args in an object array because the entry point takes one
				// string-array parameter.
				Assembly.Load("IISTool").EntryPoint.Invoke(null, new object[] { args });
			}
			finally
			{
				Console.SetOut(console);
				Console.SetError(error);
			}
			return output.ToString();
		}

		[Fact]
		public void MissingSiteIsCreated()
		{
			Run("--site", "Demo", "--port", "443", "--host", "demo.local", "--hash", Hash);

			var serverManager = new ServerManager();
			Site site = Assert.Single(serverManager.Sites);
			Assert.Equal("Demo", site.Name);
			Assert.True(site.ServerAutoStart);
			Binding binding = Assert.Single(site.Bindings);
			Assert.Equal(":443:demo.local", binding.BindingInformation);
			Assert.Equal(Convert.FromHexString(Hash), binding.CertificateHash);
			Assert.Equal("My", binding.CertificateStoreName);
			Assert.Equal("DefaultAppPool", Assert.Single(serverManager.ApplicationPools).Name);
		}

		[Fact]
		public void ExistingSiteBindingIsReplacedOrAdded()
		{
			Run("--site", "Demo", "--port", "443", "--host", "demo.local", "--hash", Hash);

			string output = Run("--site", "Demo", "--port", "443", "--host", "demo.local", "--hash", OtherHash);
			// The second run on the same binding prints the hash it replaces, and the site still
			// ends up with one binding.
			Assert.Contains("certhash: " + Hash, output);
			Binding binding = Assert.Single(new ServerManager().Sites.Single().Bindings);
			Assert.Equal(Convert.FromHexString(OtherHash), binding.CertificateHash);

			// A different ip, port and host add a second binding after the first rather than
			// replacing it.
			Run("--site", "Demo", "--ip", "127.0.0.1", "--port", "8443", "--host", "other.local", "--hash", Hash);
			Assert.Equal(new[] { ":443:demo.local", "127.0.0.1:8443:other.local" },
				new ServerManager().Sites.Single().Bindings.Select(b => b.BindingInformation));
		}

		[Theory]
		[InlineData("--site", "Demo", "--port", "443", "--host", "demo.local", "--hash", "0123456789ABCDEF")]
		[InlineData("--port", "443", "--host", "demo.local", "--hash", Hash)]
		public void BadInputIsRejected(params string[] args)
		{
			Assert.Contains("Please input necessary and correct params", Run(args));
			// Rejected input must leave no configuration file behind.
			Assert.False(File.Exists("applicationHost.config"));
		}
	}
}
