/*
 * Holds one product read from the update XML; name and version are set by the constructor, while
 * Update and Info stay null unless a matching child element sets them.
 */
using System;

namespace sharpupdater
{
	public class Product
	{

		private string name;
		/// <summary>
		/// Compared to the running version as an exact string, so "1.0" and "1.0.0" count as
		/// different.
		/// </summary>
		private string version;
		private Update update;
		private Info info;


		#region Getters & Setters

		public string Name
		{
			set { name = value; }
			get { return name; }
		}

		public string Version
		{
			set { version = value; }
			get { return version; }
		}

		public Update Update
		{
			set { update = value; }
			get { return update; }
		}

		public Info Info
		{
			set { info = value; }
			get { return info; }
		}

		#endregion

		#region Constructors

		public Product(string name, string version)
		{
			Name = name;
			Version = version;
		}

		#endregion

	}
}
