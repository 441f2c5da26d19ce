// Stand-in for UnityEngine's inspector attributes and exposed references (Unity engine, not available here).
using System;

namespace UnityEngine
{
    public class PropertyAttribute : Attribute
    {
    }

    public class HeaderAttribute : PropertyAttribute
    {
        public readonly string header;

        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    /// <summary>
    /// Nothing here reads this attribute, so AddComponent adds no required components, unlike
    /// Unity, which adds them automatically.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type requiredComponent;

        public RequireComponent(Type requiredComponent) { this.requiredComponent = requiredComponent; }
    }

    public interface IExposedPropertyTable
    {
        Object GetReferenceValue(string name, out bool idValid);
    }

    public struct ExposedReference<T> where T : Object
    {
        public string exposedName;
        public T defaultValue;

        public T Resolve(IExposedPropertyTable resolver)
        {
            if (resolver != null)
            {
                var value = resolver.GetReferenceValue(exposedName, out bool valid);
                if (valid) return value as T;
            }
            return defaultValue;
        }
    }
}
