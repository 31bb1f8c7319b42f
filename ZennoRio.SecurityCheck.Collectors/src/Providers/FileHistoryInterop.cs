/*
 * Reads File History configuration through its COM configuration manager. It returns whether a
 * configuration exists, whether the backup status equals 2, and the default target's numeric
 * property 2 as a drive type.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
namespace ZennoRio.SecurityCheck.Collectors.Providers {
    internal static class FileHistoryInterop {
        /// <summary>
        /// One specific LoadConfiguration result means no configuration and yields
        /// (false,false,null), while any other failure throws. A status outside 0..3 throws. A
        /// missing target or a property value above 4 leaves driveType null instead of failing.
        /// Both COM objects are fully released in finally, even when an exception is thrown.
        /// </summary>
        public static FileHistoryState Read(){ object instance=null; IFhTarget target = null; try{ instance=Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("ED43BB3C-09E9-498A-9DF6-2177244C6DB4"),true)); var manager=(IFhConfigMgr)instance; int hr=manager.LoadConfiguration(); if(hr==-2147220735) return new FileHistoryState(false,false,null); Marshal.ThrowExceptionForHR(hr); Marshal.ThrowExceptionForHR(manager.GetBackupStatus(out int status)); if(status<0||status>3) throw new InvalidDataException("Unknown File History status."); int? driveType=null; if(manager.GetDefaultTarget(out target)>=0&&target.GetNumericalProperty(2,out ulong value)>=0&&value<=4UL)driveType=(int)value; return new FileHistoryState(true,status==2,driveType); } finally{ if(target!=null)Marshal.FinalReleaseComObject(target); if(instance!=null)Marshal.FinalReleaseComObject(instance); } }
        /// <summary>
        /// Only members marked PreserveSig hand their HRESULT back to the caller. The parameterless
        /// void members hold the vtable slots in declaration order, so their order must not change.
        /// </summary>
        [ComImport,Guid("6A5FEA5B-BF8F-4EE5-B8C3-44D8A0D7331C"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IFhConfigMgr { [PreserveSig]int LoadConfiguration();void CreateDefaultConfiguration();void SaveConfiguration();void AddRemoveExcludeRule();void GetIncludeExcludeRules();void GetLocalPolicy();void SetLocalPolicy();[PreserveSig]int GetBackupStatus(out int status);void SetBackupStatus();[PreserveSig]int GetDefaultTarget([MarshalAs(UnmanagedType.Interface)]out IFhTarget target);}
        [ComImport,Guid("D87965FD-2BAD-4657-BD3B-9567EB300CED"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)] private interface IFhTarget{void GetStringProperty();[PreserveSig]int GetNumericalProperty(int propertyType,out ulong propertyValue);}
    }
}
