/*
 * Reads the version and product name of the entry assembly, or of this assembly when there is no
 * entry assembly.
 */
using System;
using System.Reflection;

namespace PrinterRepairAssistant.Utils
{
    public static class VersionInfo
    {
        public static string Raw => (System.Reflection.Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
        // 显示时取版本号前 3 段并加 “v” 前缀：v1.0.0
        public static string Display => "v" + new Version(Raw).ToString(3);
        /// <summary>
        /// Falls back to the built-in product name when the assembly has no product attribute.
        /// </summary>
        public static string Product => (System.Reflection.CustomAttributeExtensions.GetCustomAttribute<AssemblyProductAttribute>(System.Reflection.Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()) ?? new AssemblyProductAttribute("元来打印机修复助手")).Product;
    }
}
