/*
 * Builds a readable name for a type with its generic arguments, recursively; for example,
 * Dictionary<string, List<int>> becomes "Dictionary<String,List<Int32>>".
 */
using System;
using System.Linq;
using Synotec.Mobile.UI;
using ServiceStack;

namespace Synotec.Mobile.Utils
{
	public static class RecorderUtils
	{
		// https://stackoverflow.com/questions/3028609/getting-full-name-of-generic-type-minus-mscorlib-version-culture-token
		public static string GetNameWithGenericArguments(this Type indexType)
		{
			if (indexType.GenericTypeArguments.Length == 0)
			{
				return indexType.Name;
			}
			// Removes the "`N" arity marker that reflection adds to the name of a generic type.
			var name = indexType.Name.Replace($"`{indexType.GenericTypeArguments.Length}", string.Empty);
			var args = string.Join(",", indexType.GenericTypeArguments.Select(t => t.GetNameWithGenericArguments()));
			return $"{name}<{args}>";
		}
	}
}
