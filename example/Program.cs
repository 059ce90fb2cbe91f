/*
 * Reads a version-list address, a product name and a version from the command line. It prints that
 * product's entry from the list, then whether the given version is the latest, and then passes
 * both to the updater's update step.
 */
using System;
using sharpupdater;

namespace example
{
	/// <summary>
	/// Checks one product against a served version list and offers its update.
	/// </summary>
	public class Program
	{
		public static void Main(string[] args)
		{
			// All three arguments are needed; any other count prints the usage and stops.
			if (args.Length != 3)
			{
				Console.WriteLine("usage: mono Example.exe <address of the version list> <product name> <version>");
				return;
			}

			SharpUpdater updater = new SharpUpdater(args[0]);
			Product product = updater.GetProductInfo(args[1]);

			// Null means the list has no product of that name. The latest-version check and the
			// update call below still run in that case.
			if (product == null)
				Console.WriteLine(args[1] + " is not on the list");
			else
			{
				Console.WriteLine(product.Name + " " + product.Version);
				if (product.Update != null)
					Console.WriteLine("update: " + product.Update.Type + " " + product.Update.Url);
				if (product.Info != null)
					Console.WriteLine("info: " + product.Info.Type + " " + product.Info.Url);
			}

			Console.WriteLine("latest version: " + updater.IsLatestVersion(args[1], args[2]));
			updater.UpdateProduct(args[1], args[2]);
		}
	}
}
