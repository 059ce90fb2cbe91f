using System;

namespace sharpupdater
{
	/// <summary>
	/// Update class
	/// </summary>
	public class Update
	{
		/// <summary>
		/// Enum of available update types
		/// </summary>
		public enum UpdateType { Url , Setup, Package }

		private UpdateType type;
		/// <summary>
		/// Taken from the element's inner text; only the Url type opens it in a browser.
		/// </summary>
		private string url;


		#region Getters & Setters

		public UpdateType Type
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
		/// <param name="type">The type of the update (url, setup or package)</param>
		/// <param name="url">The url of the file</param>
		public Update(UpdateType type, string url)
		{
			Type = type;
			Url = url;
		}
	}
}
