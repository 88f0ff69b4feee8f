// Stand-in for ServiceStack's RouteAttribute (ServiceStack.Interfaces), which no registry here
// serves: metadata naming the path and verbs a request DTO is served on.

namespace ServiceStack
{
    /// <summary>
    /// The path (with {Property} placeholders) and the comma-separated verbs of a request DTO.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public class RouteAttribute : Attribute
    {
        public RouteAttribute(string path, string verbs = null)
        {
            Path = path;
            Verbs = verbs;
        }

        public string Path { get; }

        public string Verbs { get; }
    }
}
