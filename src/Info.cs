using System;

namespace sharpupdater
{
	/// <summary>
	/// Info class
	/// </summary>
	public class Info
	{
		/// <summary>
		/// Enum of available info types
		/// </summary>
		public enum InfoType { Url, File, Notes }

		/// <summary>
		/// Defaults to Url when the list gives an unrecognised type.
		/// </summary>
		private InfoType type;
		private string url;


		#region Getters & Setters

		public InfoType Type
		{
			set { type = value; }
			get { return type; }
		}

		public string Url
		{
			set { url = value; }
			get { return url; }
		}

		#endregion

	
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="type">The type of the update (url, file or notes)</param>
		/// <param name="url">The url of the file or notes</param>
		public Info(InfoType type, string url)
		{
			Type = type;
			Url = url;
		}
	}
}
