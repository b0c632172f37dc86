/*
 * Marks classes or structs that the container registers with one shared instance per container.
 */
using System;

namespace Unity.SelfHostWebApiOwin
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class ContainerControlledAttribute : Attribute
    {
        public double version;

        public ContainerControlledAttribute()
        {
            version = 1.0;
        }
    }
}
