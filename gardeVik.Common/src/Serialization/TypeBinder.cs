using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json.Serialization;

namespace gardeVik.Common.Serialization
{
    /// <summary>
    /// Binds type names to types from the registered assemblies (newest first), then from the loaded ones
    /// </summary>
    public class TypeBinder : SerializationBinder, ISerializationBinder
    {
        /// <summary>
        /// Finds a type by its full name
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns>The type, or null when no assembly holds it</returns>
        public static Type GetTypeFromStack(string typeName)
        {
            return AssemblyRegister.Assemblies.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .Select(assembly => assembly.GetType(typeName))
                .FirstOrDefault(type => type != null);
        }

        /// <summary>
        /// Gets the type for an assembly and type name
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            string name = string.IsNullOrEmpty(assemblyName) ? typeName : $"{typeName}, {assemblyName}";
            return Type.GetType(name, FindAssembly, FindType, false);
        }

        /// <summary>
        /// Gets the assembly and type name for a type
        /// </summary>
        public override void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            assemblyName = serializedType.Assembly.FullName;
            typeName = serializedType.FullName;
        }

        private static Assembly FindAssembly(AssemblyName name)
        {
            Assembly assembly = AssemblyRegister.Assemblies.Concat(AppDomain.CurrentDomain.GetAssemblies())
                .FirstOrDefault(a => AssemblyName.ReferenceMatchesDefinition(name, a.GetName()));
            if (assembly != null)
            {
                return assembly;
            }

            try
            {
                return Assembly.Load(name);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static Type FindType(Assembly assembly, string name, bool ignoreCase)
        {
            return assembly != null ? assembly.GetType(name, false, ignoreCase) : GetTypeFromStack(name);
        }
    }
}
