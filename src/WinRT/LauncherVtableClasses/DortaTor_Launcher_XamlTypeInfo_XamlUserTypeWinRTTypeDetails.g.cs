#pragma warning disable
using static System.Runtime.InteropServices.ComWrappers;
using System.Runtime.CompilerServices;
using WinRT;

namespace WinRT.LauncherVtableClasses;
#pragma warning restore
/// <summary>
/// Custom WinRT interface implementations to be recognized when marshalling the respective types.
/// </summary>
internal sealed class DortaTor_Launcher_XamlTypeInfo_XamlUserTypeWinRTTypeDetails : IWinRTExposedTypeDetails
{
    public ComInterfaceEntry[] GetExposedInterfaces()
    {
        return [
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IXamlTypeMethods.AbiToProjectionVftablePtr
            },
        ];
    }
}
