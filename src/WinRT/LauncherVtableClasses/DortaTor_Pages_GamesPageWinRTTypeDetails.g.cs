#pragma warning disable
using static System.Runtime.InteropServices.ComWrappers;
using System.Runtime.CompilerServices;
using WinRT;

namespace WinRT.LauncherVtableClasses;
#pragma warning restore
/// <summary>
/// Custom WinRT interface implementations to be recognized when marshalling the respective types.
/// </summary>
internal sealed class DortaTor_Pages_GamesPageWinRTTypeDetails : IWinRTExposedTypeDetails
{
    public ComInterfaceEntry[] GetExposedInterfaces()
    {
        return [
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.IUIElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.IID,
                Vtable = ABI.Microsoft.UI.Composition.IAnimationObjectMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Composition.IVisualElementMethods.IID,
                Vtable = ABI.Microsoft.UI.Composition.IVisualElementMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Composition.IVisualElement2Methods.IID,
                Vtable = ABI.Microsoft.UI.Composition.IVisualElement2Methods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.IFrameworkElementOverridesMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Controls.IControlOverridesMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Controls.IPageOverridesMethods.AbiToProjectionVftablePtr
            },
            new ()
            {
                IID = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.IID,
                Vtable = ABI.Microsoft.UI.Xaml.Markup.IComponentConnectorMethods.AbiToProjectionVftablePtr
            },
        ];
    }
}
