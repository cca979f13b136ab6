/*
 * Finds and creates plugin objects by loading every DLL in a folder. It returns an instance of the
 * first concrete class whose ancestor chain includes a class with a given simple name. An
 * extension method then reports whether that object's class overrides a given method.
 */
using System;
using System.IO;
using System.Reflection;

namespace Torvoza.Fgs.DAL.PluginManager
{
    /// <summary>
    /// 增强插件: 从 PluginPath 下的 DLL 中取继承某基类的类型的实例
    /// </summary>
    public class PluginManager
    {
        public string PluginPath { get; set; }

        /// <summary>
        /// 返回第一个继承名为 baseTypeName 的基类的类型的实例,没有时为 null
        /// </summary>
        public object GetBaseType(string baseTypeName)
        {
            foreach (string file in Directory.GetFiles(PluginPath, "*.dll"))
            {
                foreach (Type type in Assembly.LoadFrom(file).GetTypes())
                {
                    // Only the type's ancestors are compared, not the type itself, and matching
                    // uses the simple Name without a namespace. Activator.CreateInstance needs a
                    // parameterless constructor.
                    if (!type.IsClass || type.IsAbstract) continue;
                    for (Type baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
                    {
                        if (baseType.Name == baseTypeName) return Activator.CreateInstance(type);
                    }
                }
            }
            return null;
        }
    }

    public static class PluginExtension
    {
        /// <summary>
        /// 对象的类型是否重写了某虚方法
        /// </summary>
        public static bool MethodIsOverridden(this object obj, string methodName, Type[] types)
        {
            MethodInfo method = obj.GetType().GetMethod(methodName, types);
            // GetBaseDefinition leads to the first declaration of a virtual method, so a different
            // declaring type means a subclass overrode it. A non-virtual or unknown method gives
            // false.
            return method != null && method.DeclaringType != method.GetBaseDefinition().DeclaringType;
        }
    }
}
