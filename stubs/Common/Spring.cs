// Stands in for Spring.NET's ContextRegistry (Spring.NET is not available): a process-wide registry
// of one application context, filled by the start, that hands out objects by type.
using System.Collections.Generic;
using System.Linq;

namespace Spring.Context
{
    public interface IApplicationContext
    {
        T GetObject<T>();
    }
}

namespace Spring.Context.Support
{
    public static class ContextRegistry
    {
        private static IApplicationContext context;

        public static IApplicationContext GetContext()
        {
            return context;
        }

        public static void RegisterContext(IApplicationContext applicationContext)
        {
            context = applicationContext;
        }
    }

    public class StaticApplicationContext : IApplicationContext
    {
        private readonly List<object> objects = new List<object>();

        public void AddObject(object instance)
        {
            objects.Add(instance);
        }

        /// <summary>The first registered object assignable to T.</summary>
        public T GetObject<T>()
        {
            return objects.OfType<T>().First();
        }
    }
}
