/*
 * Declares four internal sealed attributes, each tagged with MarkerAttribute. Three store constant
 * data on code elements: a byte array, a single byte, or an integer on the module. MarkerAttribute
 * itself carries nothing.
 */
using System;

namespace Canopy
{
    [Marker]
    [AttributeUsage(
       AttributeTargets.Class |
       AttributeTargets.Property |
       AttributeTargets.Field |
       AttributeTargets.Event |
       AttributeTargets.Parameter |
       AttributeTargets.ReturnValue |
       AttributeTargets.GenericParameter,
       AllowMultiple = false,
       Inherited = false)]
    internal sealed class BytesAttribute : Attribute
    {
        public readonly Byte[] Bytes;
        /// <summary>
        /// Wraps the single byte in a one-element array, so readers of Bytes always get an array,
        /// whichever constructor was used.
        /// </summary>
        public BytesAttribute(byte e) { Bytes = new Byte[] { e }; }
        /// <summary>
        /// Stores the caller's array reference as is, with no copy and no null check.
        /// </summary>
        public BytesAttribute(Byte[] e) { Bytes = e; }
    }

    [Marker]
    [AttributeUsage(
       AttributeTargets.Class |
       AttributeTargets.Struct |
       AttributeTargets.Method |
       AttributeTargets.Interface |
       AttributeTargets.Delegate,
       AllowMultiple = false,
       Inherited = false)]
    internal sealed class ByteValueAttribute : Attribute
    {
        public readonly Byte Value;
        public ByteValueAttribute(Byte e) { Value = e; }
    }

    /// <summary>
    /// AttributeUsage limits this attribute to the module, and AllowMultiple = false allows it
    /// there at most once.
    /// </summary>
    [Marker]
    [AttributeUsage(
       AttributeTargets.Module,
       AllowMultiple = false,
       Inherited = false)]
    internal sealed class ModuleIdAttribute : Attribute
    {
        public readonly Int32 Id;
        public ModuleIdAttribute(int e) { Id = e; }
    }

    [Marker]
    internal sealed class MarkerAttribute : Attribute
    {
    }

}
