#pragma warning disable
using static System.Runtime.InteropServices.ComWrappers;
using System.Runtime.CompilerServices;
using WinRT;

namespace WinRT.LauncherVtableClasses;
#pragma warning restore
/// <summary>
/// Custom WinRT interface implementations to be recognized when marshalling the respective types.
/// </summary>
internal sealed class DortaTor_Pages_FriendsPage_FriendsPage_obj5_BindingsWinRTTypeDetails : IWinRTExposedTypeDetails
{
    public ComInterfaceEntry[] GetExposedInterfaces()
    {
        return [
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.IDataTemplateExtensionMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IDataTemplateComponentMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            },
        ];
    }
}
