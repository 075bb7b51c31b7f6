/*
 * Loads assemblies embedded as manifest resources of the executing assembly when the runtime
 * cannot find them. RegisterResolver hooks ResolveAssembly to the current AppDomain's
 * AssemblyResolve event once. Each request first checks the names that already failed, then the
 * assemblies already loaded, then the resource map built in the static constructor. Resources
 * whose names end in a particular suffix are inflated from Deflate data into memory before the
 * bytes go to Assembly.Load, with symbols if the symbol map has a matching entry.
 */
namespace EmbeddedAssemblies
{
	using App.Text;
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.IO.Compression;
	using System.Reflection;
	using System.Threading;

	internal static class EmbeddedAssemblyResolver
	{
		#region Fields

		/// <summary>
		/// Guards only the failed-name dictionary; the lookups and the loading run outside the
		/// lock.
		/// </summary>
		private static readonly object resolveLock = new object();
		private static readonly Dictionary<string, bool> assemblyFailedToLoad = new Dictionary<string, bool>();
		private static readonly Dictionary<string, string> resourceLookup;
		private static readonly Dictionary<string, string> pdbLookup;
		/// <summary>
		/// Is 0 until RegisterResolver first runs, then 1; it is swapped atomically so the handler
		/// is attached once.
		/// </summary>
		private static int attached;

		static EmbeddedAssemblyResolver()
		{
			resourceLookup = new Dictionary<string, string>();
			pdbLookup = new Dictionary<string, string>();
			// Each key is matched against the lower-case name, optionally culture-prefixed, that
			// LoadAssembly builds; each value is a manifest resource name.
			resourceLookup.Add(TextResources.Text235(), TextResources.Text236());
			resourceLookup.Add(TextResources.Text237(), TextResources.Text238());
			resourceLookup.Add(TextResources.Text239(), TextResources.Text240());
			resourceLookup.Add(TextResources.Text241(), TextResources.Text242());
			resourceLookup.Add(TextResources.Text243(), TextResources.Text244());
		}
		#endregion

		private static string GetCultureName(CultureInfo culture)
			=> culture?.Name ?? TextResources.Text116();

		private static Assembly AlreadyLoadedFindAssembly(AssemblyName assemblyName)
		{
			// We must be sure the assembly is not already loaded.
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var currentAssemblyName = assembly.GetName();
				// Matches on simple name and culture, ignoring case and version, so any loaded
				// version with that name is returned. A null culture is replaced by the same
				// resource text on both sides.
				if(string.Equals(currentAssemblyName.Name, assemblyName.Name, StringComparison.InvariantCultureIgnoreCase) &&
					string.Equals(GetCultureName(currentAssemblyName.CultureInfo), GetCultureName(assemblyName.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
					return assembly;
			}
			return null;
		}

		private static void CopyStreams(Stream source, Stream destination)
		{
			byte[] buffer = new byte[81920];
			int read;
			while((read = source.Read(buffer, 0, buffer.Length)) != 0)
				destination.Write(buffer, 0, read);
		}

		private static Stream LoadResourceStream(string resourceName)
		{
			var assembly = Assembly.GetExecutingAssembly();
			// Compressed entries are inflated fully into a MemoryStream and rewound to position 0,
			// because the caller reads from the current position and the Deflate stream is closed
			// when this block exits.
			if(resourceName.EndsWith(TextResources.Text234()))
			{
				using (var resourceStream = assembly.GetManifestResourceStream(resourceName))
				using (var deflateStream = new DeflateStream(resourceStream, CompressionMode.Decompress))
				{
					var decompressedStream = new MemoryStream();
					CopyStreams(deflateStream, decompressedStream);

					decompressedStream.Position = 0;
					return decompressedStream;
				}
			}

			return assembly.GetManifestResourceStream(resourceName);
		}

		private static Stream TryGetResourceStream(Dictionary<string, string> resourceLookup, string name)
			=> resourceLookup.TryGetValue(name, out var resourceName) ? LoadResourceStream(resourceName) : null;

		private static byte[] StreamToArray(Stream stream)
		{
			var ret = new byte[stream.Length];
			stream.Read(ret, 0, ret.Length);
			return ret;
		}

		private static Assembly LoadAssembly(Dictionary<string, string> resourceLookup, Dictionary<string, string> pdbLookup, AssemblyName assemblyName)
		{
			// Satellite assemblies are looked up under their culture name.
			string resourceName = assemblyName.Name.ToLowerInvariant();
			// Example: a request for Foo with culture de-DE looks up de-DE, then a resource text,
			// then foo; a neutral culture looks up foo alone.
			if(assemblyName.CultureInfo != null &&
				!string.IsNullOrEmpty(assemblyName.CultureInfo.Name))
				resourceName = assemblyName.CultureInfo.Name + TextResources.Text217() + resourceName;

			byte[] assemblyArray;
			using(var resourceStream = TryGetResourceStream(resourceLookup, resourceName))
			{
				if(resourceStream == null)
					return null;
				assemblyArray = StreamToArray(resourceStream);
			}

			using(Stream pdbStream = TryGetResourceStream(pdbLookup, resourceName))
			{
				// When the symbol map holds the same key, the symbols are loaded together with the
				// image.
				if(pdbStream != null)
				{
					byte[] pdbArray = StreamToArray(pdbStream);
					return Assembly.Load(assemblyArray, pdbArray);
				}
			}

			return Assembly.Load(assemblyArray);
		}

		public static Assembly ResolveAssembly(object sender, ResolveEventArgs args)
		{
			lock(resolveLock)
			{
				// Do not attempt loading here if we failed earlier
				if(assemblyFailedToLoad.ContainsKey(args.Name))
					return null; // Failed resolve
			}

			var assemblyName = new AssemblyName(args.Name);
			Assembly assembly = AlreadyLoadedFindAssembly(assemblyName);
			if(assembly != null)
				return assembly;

			// See if we have it in our resource map
			assembly = LoadAssembly(resourceLookup, pdbLookup, assemblyName);
			if(assembly == null)
			{
				// Remember the failed name and do not attempt the resource load again.
				lock(resolveLock)
					assemblyFailedToLoad[args.Name] = true;

				if(assemblyName.Flags.HasFlag(AssemblyNameFlags.Retargetable))
					assembly = Assembly.Load(assemblyName);
			}
			return assembly; // Could be null if not found
		}

		public static void RegisterResolver()
		{
			if(Interlocked.Exchange(ref attached, 1) == 1)
				return;
			AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
		}
	}
}
