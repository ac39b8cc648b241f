// Stand-ins for the module's Windows, CRT and MFC imports, on .NET's cross-platform calls, and plain stand-ins
// of the Windows host: critical sections, CloseHandle and an in-memory registry.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class Module1
{
  /// <summary>
  /// Every allocation, copy and string call forwards to NativeMemory or Marshal, and MFC error
  /// calls become managed exceptions. Unlike Windows, registry writes only reach the Registry
  /// dictionary. Unlike the CRT, _invalid_parameter_noinfo only prints a message and returns.
  /// </summary>
  internal struct __clr_placement_new_t { }

  private static readonly unsafe int* ErrnoValue = (int*) NativeMemory.AllocZeroed(sizeof(int));

  internal static readonly Dictionary<string, string> Registry = new Dictionary<string, string>();

  internal static unsafe void* @new(ulong size) => NativeMemory.Alloc((nuint) size);

  internal static unsafe void delete(void* p) => NativeMemory.Free(p);

  internal static unsafe void* malloc(ulong size) => NativeMemory.Alloc((nuint) size);

  internal static unsafe void free(void* p) => NativeMemory.Free(p);

  internal static unsafe void memcpy(void* destination, void* source, ulong size) => NativeMemory.Copy(source, destination, (nuint) size);

  internal static unsafe void memset(void* destination, int value, ulong size) => NativeMemory.Fill(destination, (nuint) size, (byte) value);

  internal static unsafe ulong wcslen(char* s) => (ulong) MemoryMarshal.CreateReadOnlySpanFromNullTerminated(s).Length;

  internal static unsafe int* _errno() => ErrnoValue;

  internal static void _invalid_parameter_noinfo() => Console.Error.WriteLine("Invalid parameter passed to a C runtime function.");

  internal static unsafe int _atexit_m(delegate*<void> function)
  {
    IntPtr handler = (IntPtr) function;
    AppDomain.CurrentDomain.ProcessExit += (sender, e) => ((delegate*<void>) handler)();
    return 0;
  }

  internal static uint GetLastError() => (uint) Marshal.GetLastPInvokeError();

  internal static void SysFreeString(long bstr) => Marshal.FreeBSTR((IntPtr) bstr);

  internal static unsafe void* CoTaskMemAlloc(uint size) => NativeMemory.Alloc(size);

  internal static unsafe void* CoTaskMemRealloc(void* p, uint size) => NativeMemory.Realloc(p, size);

  internal static void AfxThrowMemoryException() => throw new OutOfMemoryException();

  internal static void AfxThrowOleException(int hr) => throw new COMException(null, hr);

  internal static void AfxThrowInvalidArgException() => throw new ArgumentException();

  internal static unsafe int InitializeCriticalSectionEx(_RTL_CRITICAL_SECTION* section, uint spinCount, uint flags)
  {
    NativeMemory.Clear(section, (nuint) sizeof(_RTL_CRITICAL_SECTION));
    *(int*) ((byte*) section + 8) = -1;
    *(ulong*) ((byte*) section + 32) = spinCount;
    return 1;
  }

  internal static unsafe int ReleaseHandle(void* handle) => handle != null ? 1 : 0;

  internal static unsafe int RegSetValueExW(long hKey, char* name, uint reserved, uint type, byte* data, uint cbData)
  {
    Registry[hKey + "\\" + new string(name)] = new string((char*) data, 0, (int) cbData / 2 - 1);
    return 0;
  }

  internal static unsafe int UpdateRegistryFromResource(ATL.UpdateToolModule* module, uint resourceId, int bRegister, long replacements)
  {
    if (module == null)
      return -2147467261;
    if (bRegister != 0)
      Registry[resourceId.ToString()] = Environment.ProcessPath;
    else
      Registry.Remove(resourceId.ToString());
    return 0;
  }
}
