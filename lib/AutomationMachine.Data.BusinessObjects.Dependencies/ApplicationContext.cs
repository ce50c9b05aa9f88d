using System;
using System.Collections.Concurrent;

namespace AutomationMachine.Data.BusinessObjects.Dependencies
{
    /// <summary>
    /// Holds the contexts (repositories) that the data objects reach without dependency injection.
    /// </summary>
    public class ApplicationContext
    {
        private readonly ConcurrentDictionary<Type, object> _contexts = new ConcurrentDictionary<Type, object>();

        public static ApplicationContext Current { get; } = new ApplicationContext();

        public T GetContext<T>()
        {
            return _contexts.TryGetValue(typeof(T), out var context) ? (T)context : default(T);
        }

        public void RegisterContext<T>(T instance)
        {
            _contexts[typeof(T)] = instance;
        }
    }
}
