/*
 * Declares string-valued assembly attributes for a package identity name and a version, each
 * allowed once per assembly, plus a static reader for them. ReadValue caches the executing
 * assembly on its first call and returns the attribute's value. It throws
 * InvalidOperationException when the attribute is missing or its value is empty or whitespace.
 */
using System;
using System.Reflection;

namespace QuareFen.AppCenter.Bootstrapper
{
    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
    internal sealed class PackageIdentityNameAttribute : ValueAttribute
    {
        public PackageIdentityNameAttribute(string fileName)
        {
            this.Value = fileName;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, Inherited = false, AllowMultiple = false)]
    internal sealed class PackageVersionAttribute : ValueAttribute
    {
        public PackageVersionAttribute(string version)
        {
            this.Value = version;
        }
    }

    /// <summary>
    /// Base for the attributes read by ReadValue; each subclass sets Value from its constructor
    /// argument.
    /// </summary>
    abstract class ValueAttribute : Attribute
    {
        public string Value { get; protected set; }
    }

    static class AssemblyAttributes
    {
        /// <summary>
        /// Filled on the first ReadValue call and reused after that.
        /// </summary>
        private static Assembly executingAssembly;

        public static string ReadValue<T>() where T : ValueAttribute
        {
            if (executingAssembly == null)
            {
                executingAssembly = Assembly.GetExecutingAssembly();
            }

            var assemblyAttribute = executingAssembly.GetCustomAttribute<T>();

            if (assemblyAttribute == null)
            {
                throw new InvalidOperationException("Required attribute " + typeof(T).Name + " not found");
            }

            if (string.IsNullOrWhiteSpace(assemblyAttribute.Value))
            {
                throw new InvalidOperationException("Required attribute " + typeof(T).Name + " FileName is not set.");
            }

            return assemblyAttribute.Value;
        }
    }
}
