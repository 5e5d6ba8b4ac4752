using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SectorRotationApp.Shared.Models
{
	/// <summary>
	/// A fixed set of named values, each a public static field of the derived class.
	/// </summary>
	[Serializable]
	public abstract class Enumeration
	{
		protected Enumeration(int id, string name, string code)
		{
			Id = id;
			Name = name;
			Code = code;
		}

		public int Id { get; private set; }
		public string Name { get; private set; }
		public string Code { get; private set; }

		public override string ToString()
		{
			return Name;
		}

		public static IEnumerable<T> GetAll<T>() where T : Enumeration
		{
			return typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
				.Select(f => f.GetValue(null))
				.OfType<T>()
				.ToList();
		}

		/// <summary>
		/// Throws when no item has the name.
		/// </summary>
		public static T Parse<T>(IEnumerable<T> items, string name) where T : Enumeration
		{
			return items.First(k => k.Name == name);
		}
	}
}
