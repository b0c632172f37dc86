// Stand-in for Unity.RegistrationByConvention (Unity 5): WithMappings, WithName, WithLifetime and the RegisterTypes extension.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Lifetime;
using Unity.RegistrationByConvention;

namespace Unity.RegistrationByConvention
{
    public static class WithMappings
    {
        /// <summary>The interface named "I" + the class name, e.g. SessionClass → ISessionClass.</summary>
        public static IEnumerable<Type> FromMatchingInterface(Type implementationType)
        {
            string name = "I" + implementationType.Name;
            return implementationType.GetInterfaces().Where(i => string.Equals(i.Name, name, StringComparison.Ordinal));
        }
    }

    public static class WithName
    {
        /// <summary>No name: the default registration.</summary>
        public static string Default(Type type)
        {
            return null;
        }
    }

    public static class WithLifetime
    {
        public static ITypeLifetimeManager ContainerControlled(Type type)
        {
            return new ContainerControlledLifetimeManager();
        }

        public static ITypeLifetimeManager Transient(Type type)
        {
            return new TransientLifetimeManager();
        }
    }
}

namespace Unity
{
    public static class UnityContainerRegistrationByConventionExtensions
    {
        /// <summary>
        /// Registers each type under its name and lifetime, and maps each of its from-types to it,
        /// so a from-type resolves through the type's own registration and shares its lifetime.
        /// </summary>
        public static IUnityContainer RegisterTypes(this IUnityContainer container, IEnumerable<Type> types,
            Func<Type, IEnumerable<Type>> getFromTypes, Func<Type, string> getName, Func<Type, ITypeLifetimeManager> getLifetimeManager)
        {
            foreach (Type type in types.ToList())
            {
                string name = getName(type);
                container.RegisterType(type, name, getLifetimeManager(type));
                foreach (Type from in getFromTypes(type).Where(f => f != type))
                    container.RegisterType(from, type, name);
            }
            return container;
        }
    }
}
