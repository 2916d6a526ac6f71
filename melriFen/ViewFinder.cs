using System;
using System.Reflection;

namespace melriFen
{
	/// <summary>
	/// This class provides methods for locating and constructing view
	/// components which are used to edit a data object.
	/// </summary>
	public class ViewFinder
	{
		/// <summary>
		/// Find the view (component or user control) type which is registered for
		/// a particular data object.
		/// </summary>
		/// <param name="dataObjectType">The type of the data object</param>
		/// <param name="assembly">The assembly object containing a collection of view components</param>
		/// <param name="baseType">Filter by a base type that the view must inherit from -- typeof(Component) or typeof(UserControl) are typical</param>
		/// <param name="exactMatch">If true, looks for an exact type match; otherwise, looks for an 'assignable' match (default)</param>
		/// <returns>The type of the view component or user control</returns>
		public static Type FindViewType(Type dataObjectType, Assembly assembly, Type baseType, bool exactMatch)
		{
			// Only public types are looked at, and the first match in GetExportedTypes order wins.
			foreach (Type t in assembly.GetExportedTypes())
			{
				// IsSubclassOf excludes the type itself, so baseType must be a strict ancestor of
				// the view.
				if (t.IsClass
					&& t.IsSubclassOf(typeof(System.ComponentModel.Component))
					&& t.IsSubclassOf(baseType))
				{
					object[] attrs = t.GetCustomAttributes(typeof(DataClassAttribute), true);
					if (attrs.Length > 0)
					{
						DataClassAttribute dataClassAttribute = attrs[0] as DataClassAttribute;
						if (dataClassAttribute != null)
						{
							if (exactMatch)
							{
								// Throws NullReferenceException if the attribute's DataClass is
								// null, which happens when its string name could not be resolved.
								if (dataClassAttribute.DataClass.Equals(dataObjectType))
								{
									return t;
								}
							}
							else
							{
								// The assignable test matches a view registered for a base class
								// or interface of the data object's type.
								if (dataClassAttribute.DataClass.IsAssignableFrom(dataObjectType))
								{
									return t;
								}
							}
						}
					}
				}
			}
			return null;
		}

		public static Type FindViewType(Type dataObjectType, Assembly assembly, Type baseType)
		{
			return FindViewType(dataObjectType, assembly, baseType, false);
		}

		public static System.ComponentModel.Component CreateView(Type dataObjectType, Assembly assembly, Type baseType)
		{
			Type viewType = FindViewType(dataObjectType, assembly, baseType);
			if (viewType != null)
			{
				// Needs a public parameterless constructor; the as cast gives null instead of
				// throwing.
				return System.Activator.CreateInstance(viewType) as System.ComponentModel.Component;
			}
			return null;
		}

		public static System.ComponentModel.Component CreateView(object dataObject, Assembly assembly, Type baseType)
		{
			// Throws if dataObject is null.
			return CreateView(dataObject.GetType(), assembly, baseType);
		}

		public static System.ComponentModel.Component CreateView(Type dataObjectType, Assembly assembly, Type baseType, bool exactMatch)
		{
			Type viewType = FindViewType(dataObjectType, assembly, baseType, exactMatch);
			if (viewType != null)
			{
				return System.Activator.CreateInstance(viewType) as System.ComponentModel.Component;
			}
			return null;
		}

		public static System.ComponentModel.Component CreateView(object dataObject, Assembly assembly, Type baseType, bool exactMatch)
		{
			return CreateView(dataObject.GetType(), assembly, baseType, exactMatch);
		}
	}

	/// <summary>
	/// This attribute adorns a class to identify the data object class it is paired with.
	/// The constructor accepts either a string class name or a type object as its only argument.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class DataClassAttribute : Attribute
	{
		public DataClassAttribute(string dataClass)
		{
			// Type.GetType returns null for a name it cannot find, for example one that needs an
			// assembly qualifier.
			_dataClass = Type.GetType(dataClass);
		}

		public DataClassAttribute(Type dataClass)
		{
			_dataClass = dataClass;
		}

		public Type DataClass
		{
			get { return _dataClass; }
		}

		protected Type _dataClass;
	}
}
