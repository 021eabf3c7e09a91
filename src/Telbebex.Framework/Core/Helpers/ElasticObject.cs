namespace Telbebex.Framework.Core.Helpers.ElasticObjectExtensions
{
	using System.Collections.Generic;
	using System.Dynamic;
	using System.Linq;
	using System.Xml.Linq;

	/// <summary>
	/// A dynamic view of an XML element: its attributes are members, its children are reached by name.
	/// </summary>
	public class ElasticObject : DynamicObject
	{
		private readonly XElement element;

		public ElasticObject(XElement element = null)
		{
			this.element = element;
		}

		/// <summary>
		/// Gets the text of the element.
		/// </summary>
		public string InternalValue
		{
			get { return this.element == null ? string.Empty : this.element.Value; }
		}

		/// <summary>
		/// Gets the children of the given name.
		/// </summary>
		public IEnumerable<ElasticObject> this[string name]
		{
			get { return this.element == null ? Enumerable.Empty<ElasticObject>() : this.element.Elements(name).Select(e => new ElasticObject(e)).ToList(); }
		}

		/// <summary>
		/// Gets the first child of the given name, or null.
		/// </summary>
		public ElasticObject Element(string name)
		{
			var child = this.element == null ? null : this.element.Element(name);
			return child == null ? null : new ElasticObject(child);
		}

		/// <summary>
		/// Gives the attribute's value, or an empty object when there is no such attribute.
		/// </summary>
		public override bool TryGetMember(GetMemberBinder binder, out object result)
		{
			var attribute = this.element == null ? null : this.element.Attribute(binder.Name);
			result = attribute == null ? (object)new ElasticObject() : attribute.Value;
			return true;
		}
	}

	/// <summary>
	/// Turns XML elements into elastic objects.
	/// </summary>
	public static class XElementExtensions
	{
		public static dynamic ToElastic(this XElement element)
		{
			return new ElasticObject(element);
		}
	}
}
