using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Xml;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;

namespace sharpupdater
{

	/// <summary>
	/// Checks a product against the version list served at Url and offers an update through the
	/// default browser when the versions differ.
	/// </summary>
	public class SharpUpdater
	{
		#region Default messages

		public static string DefaultLatestVersionMessage = "Congratulations, you are running the latest version.";
		public static string DefaultUpdateMessage = "You are running an outdated version. Please update to latest version.";
		public static string DefaultUpdateQuestion = "You are running an outdated version. Would you like to update?";

		#endregion

		private string url = null;
		private Update updateInfo = null;



		#region Getters & Setters

		public string Url
		{
			set { url = value; }
			get { return url; }
		}

		public Update UpdateInfo
		{
			set { updateInfo = value; }
			get { return updateInfo; }
		}

		#endregion

		#region Constructors

		public SharpUpdater(String url)
		{
			Url = url;
		}

		#endregion

		/// <summary>
		/// Returns the latest file from the server
		/// </summary>
		/// <returns>The lates file version as string</returns>
		private String GetLatestVersionFile()
		{
			// Stays empty unless the server answers 200 OK, so any failure reaches callers as an
			// empty string.
			string response = string.Empty;

			// Every network or read error is swallowed, and the caller then sees no products
			// rather than an exception.
			try
			{
				WebRequest req = HttpWebRequest.Create(Url);
				req.Proxy = WebRequest.DefaultWebProxy;
				req.Proxy.Credentials = CredentialCache.DefaultCredentials;
				using (HttpWebResponse res = (HttpWebResponse)req.GetResponse())
				{
					if (res.StatusCode == HttpStatusCode.OK)
					{
						using (TextReader reader = new StreamReader(res.GetResponseStream()))
						{
							response = reader.ReadToEnd();
						}
					}
				}
			}
			catch
			{

			}

			return response;
		}

		/// <summary>
		/// Retreivies a list of all product of XML file.
		/// </summary>
		/// <returns>A list with all products</returns>
		private List<Product> GetProductInfos()
		{
			List<Product> products = new List<Product>();
			XmlDocument doc = new XmlDocument();
			// A null resolver keeps LoadXml from fetching external DTDs or entities named in the
			// downloaded document.
			doc.XmlResolver = null;

			string xml = GetLatestVersionFile();
			if (string.IsNullOrEmpty(xml))
				return products;

			doc.LoadXml(xml);

			// Only a root element named "products" is read; any other root yields an empty list.
			foreach (XmlNode parent in doc.ChildNodes)
			{
				if (parent.Name == "products")
				{
					foreach (XmlNode node in parent.ChildNodes)
					{
						// Comments have no attributes and are skipped. Each element under the root
						// needs both "name" and "version" attributes, or reading Value throws.
						if (node.NodeType != XmlNodeType.Element)
							continue;

						var productInfo = new Product(node.Attributes["name"].Value, node.Attributes["version"].Value);
						products.Add(productInfo);

						foreach (XmlNode child in node.ChildNodes)
						{
							switch (child.Name)
							{
								case "update":
									// An unrecognised "type" value falls back to Url, and a later
									// "update" element replaces an earlier one.
									Update.UpdateType updateType = Update.UpdateType.Url;
									switch (child.Attributes["type"].Value)
									{
										case "setup":
											updateType = Update.UpdateType.Setup;
											break;
										case "package":
											updateType = Update.UpdateType.Package;
											break;
									}

									productInfo.Update = new Update(updateType, child.InnerText);
									break;
								case "info":
									// As with updates, an unknown type becomes Url and the last
									// "info" element wins.
									Info.InfoType infoType = Info.InfoType.Url;
									switch (child.Attributes["type"].Value)
									{
										case "file":
											infoType = Info.InfoType.File;
											break;
										case "notes":
											infoType = Info.InfoType.Notes;
											break;
									}

									productInfo.Info = new Info(infoType, child.InnerText);
									break;
							}
						}
					}
				}
			}

			return products;
		}

		/// <summary>
		/// Retreives the latest product information
		/// </summary>
		/// <param name="productName">Name of the product</param>
		/// <returns>A Product version</returns>
		public Product GetProductInfo(string productName)
		{
			// Get all product info from XML url
			List<Product> products = GetProductInfos();

			// Return product based on product name
			foreach (Product pr in products)
				if (pr.Name == productName)
					return pr;

			// Return null if product was not found
			return null;

		}

		/// <summary>
		/// Checks if product is on latest version
		/// </summary>
		/// <param name="productName">Name of the product</param>
		/// <param name="version">Verison of the product</param>
		/// <returns>A boolean if product is on latest version</returns>
		public bool IsLatestVersion(string productName, string version)
		{
			// An unknown product counts as not current.
			bool ret = false;
			Product product = GetProductInfo(productName);

			if (product != null)
				ret = product.Version == version;

			return ret;
		}

		/// <summary>
		/// Updates the product based if its nessary
		/// </summary>
		/// <param name="productName">Product name</param>
		/// <param name="version">Product version</param>
		public void UpdateProduct(string productName, string version)
		{
			if (!IsLatestVersion(productName, version))
			{
				// This downloads and parses the list a second time after IsLatestVersion has
				// already done so.
				Product product = GetProductInfo(productName);

				// A product absent from the list is never reported to the user.
				if (product != null)
				{
					bool doUpdate = false;

					if (product.Update != null)
					{
						doUpdate = MessageBox.Show(DefaultUpdateQuestion, "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

						if (doUpdate)
						{
							switch (product.Update.Type)
							{
								case Update.UpdateType.Url:
									Process process = new Process();
									process.StartInfo.FileName = GetDefaultBrowserPath();
									// The URL is wrapped in quotes with embedded quotes
									// percent-encoded, so it reaches the browser as one argument.
									process.StartInfo.Arguments = "\"" + product.Update.Url.Replace("\"", "%22") + "\"";
									// With no browser registered, the shell is handed the address and
									// opens it in the default browser.
									if (process.StartInfo.FileName == string.Empty)
									{
										process.StartInfo.FileName = product.Update.Url.Replace("\"", "%22");
										process.StartInfo.Arguments = string.Empty;
									}
									process.Start();
									break;
								// Setup and Package are accepted here but take no action after the
								// user agrees.
								case Update.UpdateType.Setup:
									break;
								case Update.UpdateType.Package:
									break;
							}
						}
					}
					else
					{
						MessageBox.Show(DefaultUpdateMessage, "Update", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
				}
			}
		}
		private string GetDefaultBrowserPath()
		{
			string urlAssociation = @"htmlfile\shell\open\command";
			// The command under htmlfile is read as the browser; a missing key or value gives an
			// empty path.
			using (RegistryKey browserKey = Registry.ClassesRoot.OpenSubKey(urlAssociation, false))
			{
				string browserPathString = (string)browserKey?.GetValue(null, null) ?? string.Empty;

				// A quoted path ends at its closing quote, so "C:\b\x.exe" -1 gives C:\b\x.exe; an
				// unquoted one ends at the first space.
				return browserPathString.StartsWith("\"") ? browserPathString.Split('\"')[1] : browserPathString.Split(' ')[0];
			}
		}
	}
}
