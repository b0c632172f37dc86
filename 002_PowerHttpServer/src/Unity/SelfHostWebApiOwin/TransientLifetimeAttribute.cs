/*
 * Marks classes or structs that the container registers as transient, with a new instance built on
 * every resolve.
 */
using System;

namespace Unity.SelfHostWebApiOwin
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public class TransientLifetimeAttribute : Attribute
    {
        public double version;
        public TransientLifetimeAttribute()
        {
            version = 1.0;
        }
    }
}
