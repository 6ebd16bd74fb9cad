// Stands in for Spring.NET's ContextRegistry (Spring.NET is not available): a process-wide registry
// of one application context, filled by the start, that hands out objects by type.
using System;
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
        private static volatile IApplicationContext context;

        /// <summary>The registered context; throws when none has been registered.</summary>
        public static IApplicationContext GetContext()
        {
            return context ?? throw new InvalidOperationException("No application context has been registered.");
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
            lock (objects)
            {
                objects.Add(instance);
            }
        }

        /// <summary>The first registered object assignable to T; throws when there is none.</summary>
        public T GetObject<T>()
        {
            lock (objects)
            {
                var match = objects.OfType<T>().FirstOrDefault();
                if (match == null)
                {
                    throw new InvalidOperationException("No object of type " + typeof(T).FullName + " is registered.");
                }
                return match;
            }
        }
    }
}
