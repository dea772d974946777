using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace FenneVio.Broker;

/// <summary>
/// Removes a leftover owned TUN adapter through SetupAPI. The device is matched by its
/// NetCfgInstanceId (the interface id), and the identity is read again just before the removal.
/// </summary>
public static class OwnedAdapterRecovery
{
    private const uint DigcfPresent=0x2,DicsFlagGlobal=1,DiregDrv=2,DifRemove=5,DiRemovedeviceGlobal=1;
    private const int KeyRead=0x20019,ErrorNoMoreItems=259,DeviceLimit=4096;

    public static AdapterRemovalResult TryRemoveDetailed(OwnedNetworkLease lease,InterfaceState item)
    {
        // Checked before enumeration, so a rejected identity never opens a device list.
        if(!lease.CanRecover(item))return new(false,"IDENTITY_REJECTED",0);
        var netClass=new Guid("4d36e972-e325-11ce-bfc1-08002be10318");
        var set=SetupDiGetClassDevsW(ref netClass,null,0,DigcfPresent);
        // -1 is the invalid-handle result. The error is read right after the call.
        if(set==-1)return new(false,"DEVICE_ENUMERATION_FAILED",Marshal.GetLastPInvokeError());
        try
        {
            // SetupAPI requires Size to be set. Marshal.SizeOf follows the pointer width of
            // Reserved.
            var device=new DeviceInfo{Size=(uint)Marshal.SizeOf<DeviceInfo>()};
            for(uint index=0;;index++)
            {
                // Bounds the walk at DeviceLimit entries.
                if(index>=DeviceLimit)return new(false,"ENUMERATION_LIMIT",0);
                if(!SetupDiEnumDeviceInfo(set,index,ref device))
                {
                    var error=Marshal.GetLastPInvokeError();
                    // The end of the list means the interface id matched no present device.
                    return error==ErrorNoMoreItems?new(false,"TARGET_NOT_FOUND",0):new(false,"DEVICE_ENUMERATION_FAILED",error);
                }
                // A device whose driver key cannot be read gives null and never matches.
                if(!string.Equals(InstanceId(set,ref device),item.Id,StringComparison.OrdinalIgnoreCase))continue;
                // The interface must still carry the leased name and id at the moment of removal.
                if(NetworkMaintenance.Interfaces().SingleOrDefault(i=>i.Id==item.Id) is not {} current||!lease.CanRecover(current))
                    return new(false,"IDENTITY_CHANGED",0);
                // HeaderSize covers the two leading uint fields: 4 + 4 = 8 bytes.
                var parameters=new RemoveParameters{HeaderSize=8,InstallFunction=DifRemove,Scope=DiRemovedeviceGlobal};
                if(!SetupDiSetClassInstallParamsW(set,ref device,ref parameters,Marshal.SizeOf<RemoveParameters>()))
                    return new(false,"REMOVE_PARAMS_FAILED",Marshal.GetLastPInvokeError());
                if(!SetupDiCallClassInstaller(DifRemove,set,ref device))
                    return new(false,"REMOVE_CALL_FAILED",Marshal.GetLastPInvokeError());
                // Success means only that the class installer call returned true.
                return new(true,"REMOVE_ACCEPTED",0);
            }
        }
        finally
        {
            // Runs on every return path, including the early returns inside the loop.
            SetupDiDestroyDeviceInfoList(set);
        }
    }

    private static string? InstanceId(nint set,ref DeviceInfo device)
    {
        var key=SetupDiOpenDevRegKey(set,ref device,DicsFlagGlobal,0,DiregDrv,KeyRead);
        if(key==-1)return null;
        // The handle is owned, so disposing the key closes it.
        using var registry=RegistryKey.FromHandle(new SafeRegistryHandle(key,true));
        return registry.GetValue("NetCfgInstanceId") as string;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo{public uint Size;public Guid ClassGuid;public uint DevInst;public nint Reserved;}

    [StructLayout(LayoutKind.Sequential)]
    private struct RemoveParameters{public uint HeaderSize;public uint InstallFunction;public uint Scope;public uint HwProfile;}

    [DllImport("setupapi.dll",SetLastError=true,CharSet=CharSet.Unicode,ExactSpelling=true)]
    private static extern nint SetupDiGetClassDevsW(ref Guid classGuid,string? enumerator,nint parent,uint flags);
    [DllImport("setupapi.dll",SetLastError=true,ExactSpelling=true)]
    private static extern bool SetupDiEnumDeviceInfo(nint set,uint index,ref DeviceInfo device);
    [DllImport("setupapi.dll",SetLastError=true,ExactSpelling=true)]
    private static extern nint SetupDiOpenDevRegKey(nint set,ref DeviceInfo device,uint scope,uint profile,uint keyType,int access);
    [DllImport("setupapi.dll",SetLastError=true,ExactSpelling=true)]
    private static extern bool SetupDiSetClassInstallParamsW(nint set,ref DeviceInfo device,ref RemoveParameters parameters,int size);
    [DllImport("setupapi.dll",SetLastError=true,ExactSpelling=true)]
    private static extern bool SetupDiCallClassInstaller(uint function,nint set,ref DeviceInfo device);
    [DllImport("setupapi.dll",SetLastError=true,ExactSpelling=true)]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);
}
