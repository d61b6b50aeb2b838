/*
 * Limits which types BinaryFormatter may build while reading. BindToType resolves each name first
 * in the running assembly, then by its stored assembly. IsAllowed accepts this assembly's types,
 * arrays and generic types made of allowed types, and a fixed set of core-library value types and
 * string.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;


namespace ArchiveManage
{
    //对象序列化绑定类
    public class UBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            Assembly currAssembly = Assembly.GetExecutingAssembly();
            // The plain type name is tried in this assembly first, so the stored assembly name is
            // ignored for its own types.
            Type type = currAssembly.GetType(typeName);
            if (type == null)
            {
                type = Type.GetType(typeName + ", " + assemblyName, false);
            }
            // The check also receives null when neither lookup found a type, and any refusal
            // throws, which aborts the whole read.
            if (!IsAllowed(type, currAssembly))
            {
                throw new SerializationException("Type not allowed: " + typeName + ", " + assemblyName);
            }
            return type;

        }

        private static bool IsAllowed(Type type, Assembly currAssembly)
        {
            if (type == null)
            {
                return false;
            }
            if (type.IsArray)
            {
                return IsAllowed(type.GetElementType(), currAssembly);
            }
            if (type.IsGenericType)
            {
                foreach (Type arg in type.GetGenericArguments())
                {
                    if (!IsAllowed(arg, currAssembly))
                    {
                        return false;
                    }
                }
                // List<string> passes, since string is allowed and List<> comes from the core
                // library's System.Collections.Generic; List<Type> fails because Type is none of
                // the listed core types.
                Type def = type.GetGenericTypeDefinition();
                return def.Assembly == currAssembly
                    || (def.Assembly == typeof(object).Assembly && def.Namespace == "System.Collections.Generic")
                    || def == typeof(Nullable<>);
            }
            if (type.Assembly == currAssembly)
            {
                return true;
            }
            if (type.Assembly == typeof(object).Assembly)
            {
                return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                    || type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);
            }
            return false;
        }
    }
}
