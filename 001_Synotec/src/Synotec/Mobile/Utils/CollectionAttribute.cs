namespace Synotec.Mobile.Utils
{
	/// <summary>
	/// Names the LiteDB collection a model class is stored in; without it the class name is used.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class)]
	public class CollectionAttribute : Attribute
	{
		public CollectionAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}
}
