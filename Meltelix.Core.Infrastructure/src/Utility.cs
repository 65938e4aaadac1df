namespace Meltelix.Core.Infrastructure
{
	public static class Utility
	{
		/// <summary>
		/// Finds a loaded type by its short name, only in the named assemblies when any are given.
		/// </summary>
		public static Type FindTypeByName(string name, IEnumerable<string> assemblyNames = null)
		{
			var names = assemblyNames?.ToList();
			return AppDomain.CurrentDomain.GetAssemblies()
				.Where(assembly => names == null || names.Contains(assembly.GetName().Name))
				.SelectMany(LoadableTypes)
				.FirstOrDefault(type => type?.Name == name);
		}

		private static IEnumerable<Type> LoadableTypes(System.Reflection.Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (System.Reflection.ReflectionTypeLoadException ex)
			{
				return ex.Types;
			}
		}
	}
}
