/*
 * Declares COM interop views of a product list and its products, so managed code can count
 * entries, fetch each one and read its name, state and signature status.
 */
namespace ZennoRio.SecurityCheck.Collectors.Providers;

using System.Runtime.InteropServices;

/// <summary>
/// ComImport with a fixed GUID binds this declaration to an existing COM interface, and method
/// order here sets the vtable slots, so reordering breaks calls.
/// </summary>
[ComImport]
[Guid("8C38232E-3A45-4A27-92B0-1A16A975F669")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IWscProduct
{
    /// <summary>
    /// BStr marshaling turns the returned COM string into a managed string.
    /// </summary>
    void GetProductName([MarshalAs(UnmanagedType.BStr)] out string name);
    void GetProductState(out int state);
    void GetSignatureStatus(out int status);
}

[ComImport]
[Guid("722A338C-6E8E-4E72-AC27-1417FB0C81C2")]
[InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IWscProductList
{
    void Initialize(uint provider);
    void GetCount(out int count);
    void GetItem(uint index, [MarshalAs(UnmanagedType.Interface)] out IWscProduct product);
}
