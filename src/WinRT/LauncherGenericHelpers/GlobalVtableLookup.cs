/*
 * Registers two lookups with the WinRT marshalling support when the module loads. Each lookup
 * matches a type by its full name string. The first returns the COM interface entries to expose,
 * IList and IEnumerable. The second returns the runtime class name to report. Only the two listed
 * collection types match, and any other type gets null from both.
 */
#nullable enable

using System;
using static System.Runtime.InteropServices.ComWrappers;
using WinRT.LauncherGenericHelpers;

namespace WinRT.LauncherGenericHelpers
{
    internal static class GlobalVtableLookup
    {
        /// <summary>
        /// The runtime calls this module initializer once, before other code in the module runs, so
        /// both lookups are registered before any marshalling.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void InitializeGlobalVtableLookup()
        {
            ComWrappersSupport.RegisterTypeComInterfaceEntriesLookup((Type type) =>
            {
                string typeFullName = type.ToString();
                switch (typeFullName)
                {
                    case "System.Collections.Specialized.SingleItemReadOnlyList":
                    case "System.Collections.Specialized.ReadOnlyList":
                        return [
                            new ()
                            {
                                IID = ABI.System.Collections.IListMethods.IID,
                                Vtable = ABI.System.Collections.IListMethods.AbiToProjectionVftablePtr
                            },
                            new ()
                            {
                                IID = ABI.System.Collections.IEnumerableMethods.IID,
                                Vtable = ABI.System.Collections.IEnumerableMethods.AbiToProjectionVftablePtr
                            }
                        ];
                }
                return null;
            });
            ComWrappersSupport.RegisterTypeRuntimeClassNameLookup((Type type) =>
            {
                string typeFullName = type.ToString();
                switch (typeFullName)
                {
                    case "System.Collections.Specialized.SingleItemReadOnlyList":
                    case "System.Collections.Specialized.ReadOnlyList":
                        // Both list types report the same name.
                        return "Microsoft.UI.Xaml.Interop.IBindableVector";
                }
                return null;
            });
        }
    }
}
