/*
 * Native-interop helpers and Content Center package editing for the update tool. The interop part
 * wraps native memory, COM strings, critical sections, registry writes and container teardown, and
 * turns Win32 and CRT error codes into HRESULTs or thrown exceptions. The _bstr_t helpers share
 * one allocate-construct-store pattern: when allocation fails they raise -2147024882, the same
 * code ThrowIfFailed sends to the memory exception. Most package methods work on the first object
 * type of the first object. GetFamilyXml fetches its NewFamilyXML packet, the column helpers edit
 * that XML in place, and the results are written back through DeltaPublisher.UpdatePacket.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Xml;
using CCServerProxies.Content;
using Connectivity.Library.Common.ContentCenter.Objects;

internal partial class Module1
{
  /// <summary>
  /// There is no success path: any value, 0 included, ends in one of the two throw helpers, so
  /// callers pass only a code they have already found to be a failure.
  /// </summary>
  internal static void ThrowIfFailed(int hr)
  {
    if (hr == -2147024882)
      Module1.AfxThrowMemoryException();
    Module1.AfxThrowOleException(hr);
  }

  /// <summary>
  /// Empty body, so releasing the holder does no teardown of the critical section here.
  /// </summary>
  internal static unsafe void TermCriticalSection(ATL.CComCriticalSection* p)
  {
  }

  /// <summary>
  /// Returns 0 when InitializeCriticalSectionEx succeeds; otherwise the thread's last Win32 error
  /// is turned into an HRESULT.
  /// </summary>
  internal static unsafe int InitCriticalSectionHResult(ATL.CComCriticalSection* p)
  {
    int num = 0;
    if (Module1.InitializeCriticalSectionEx((_RTL_CRITICAL_SECTION*) p, 0U, 0U) == 0)
    {
      uint lastError = GetLastError();
      // Values that are 0 or already negative as int pass through unchanged; others keep their low
      // 16 bits OR'd with 0x80070000, so error 5 becomes 0x80070005 (-2147024891).
      uint hr = (int) lastError <= 0 ? lastError : (uint) (((int) lastError & (int) ushort.MaxValue) | -2147024896);
      num = (int) hr;
    }
    return num;
  }

  /// <summary>
  /// Reads the BSTR pointer stored in the first 8 bytes of the CComBSTR and frees it; the field
  /// itself is left holding the old address.
  /// </summary>
  internal static unsafe void FreeComBstr(ATL.CComBSTR* p) => SysFreeString(*(long*) p);

  internal static int _AfxInitManaged() => 0;

  internal static unsafe void RegisterExitHandler()
  {
    // Hands OnModuleExit to _atexit_m so it runs when the module shuts down.
    _atexit_m(&OnModuleExit);
  }

  internal static unsafe void FreeDispIdString(ATL.CComTypeInfoHolder.stringdispid* p) => SysFreeString(*(long*) p);

  /// <summary>
  /// The same address is passed both as the container and as its node base, because the holder
  /// begins with the list's head data.
  /// </summary>
  internal static unsafe void ResetListHolder(std.NativeSlot113* p) => Module1.DestroyList((std.NativeSlot086*) p, (std.ListNodeBase*) p);

  internal static unsafe void ResetTreeHolder(std.NativeSlot123* p) => Module1.DestroyTree((std.NativeSlot096*) p, (std.TreeNodeBase*) p);

  /// <summary>
  /// Each of the nine characters ? \ / &lt; &gt; : * | $ is replaced in place with an underscore,
  /// in that order; for example "A/B:C?" becomes "A_B_C_".
  /// </summary>
  internal static unsafe void SanitizeFileName(C4TemplateBackup* p, ATL.ComString* str)
  {
    Module1.ReplaceChars(str, '?', '_');
    Module1.ReplaceChars(str, '\\', '_');
    Module1.ReplaceChars(str, '/', '_');
    Module1.ReplaceChars(str, '<', '_');
    Module1.ReplaceChars(str, '>', '_');
    Module1.ReplaceChars(str, ':', '_');
    Module1.ReplaceChars(str, '*', '_');
    Module1.ReplaceChars(str, '|', '_');
    Module1.ReplaceChars(str, '$', '_');
    Module1.ToManagedString(str);
  }

  /// <summary>
  /// Returns false for every input; none of the arguments is read.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool TryLoadPackageTemplate(
    C4TemplateBackup* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package userPackage,
    char* userFamGUID)
  {
    return false;
  }

  internal static unsafe void ResetListContainer(std.ListContainerHolder* p) => Module1.DestroyList((std.NativeSlot086*) p, (std.ListNodeBase*) p);

  /// <summary>
  /// Only the node pointer is written into the iterator's first 8 bytes; _Plist is not recorded. p
  /// is returned so the call can be chained.
  /// </summary>
  internal static unsafe std.NativeSlot079* InitListIterator(std.NativeSlot079* p, std.NativeSlot044* _Pnode, std.NativeSlot086* _Plist)
  {
    *(long*) p = (long) _Pnode;
    return p;
  }

  internal static unsafe std.ListNodeBase* AsListNode(std.ListContainerHolder* p) => (std.ListNodeBase*) p;

  /// <summary>
  /// The head node comes from AllocateListHead and its address is written into the holder's first
  /// slot, which the other list wrappers read as the list base.
  /// </summary>
  internal static unsafe void AssignListSentinel(std.ListContainerHolder* p) => *(long*) p = (long) Module1.AllocateListHead((std.ListNodeBase*) p);

  internal static unsafe void ReleaseMapNode(std.NativeSlot068* p) => Module1.DestroyMapNode((std.MapNode*) p);

  internal static unsafe void ReleaseSetNode(std.NativeSlot076* p) => Module1.DestroySetNode((std.SetNode*) p);

  internal static unsafe void* AllocateBytes(ulong _Bytes)
  {
    return _Bytes >= 4096UL ? Module1.AllocateLargeBytes(_Bytes) : (_Bytes != 0UL ? Module1.@new(_Bytes) : null);
  }

  internal static unsafe void delete(void* A_0, void* A_1, __clr_placement_new_t A_2)
  {
  }

  /// <summary>
  /// Byte-based checked copy that returns errno-style codes: 0 on success, 22 for a null pointer
  /// and 34 when the destination is too small. Each failure also sets errno and calls
  /// _invalid_parameter_noinfo.
  /// </summary>
  internal static unsafe int CopySafeMemory(void* _Destination, ulong _DestinationSize, void* _Source, ulong _SourceSize)
  {
    // A zero-length copy succeeds before any pointer is checked, so a null destination is accepted
    // when there is nothing to copy.
    if (_SourceSize == 0UL)
      return 0;
    if (_Destination == null)
    {
      *Module1._errno() = 22;
      Module1._invalid_parameter_noinfo();
      return 22;
    }
    // memcpy runs only when both pointers are valid and the whole source fits.
    if (_Source != null && _DestinationSize >= _SourceSize)
    {
      Module1.memcpy(_Destination, _Source, _SourceSize);
      return 0;
    }
    // On every failure past this point the destination is cleared in full, so the caller never
    // sees a partial copy.
    Module1.memset(_Destination, 0, _DestinationSize);
    if (_Source == null)
    {
      *Module1._errno() = 22;
      Module1._invalid_parameter_noinfo();
      return 22;
    }
    if (_DestinationSize >= _SourceSize)
      return 22;
    *Module1._errno() = 34;
    Module1._invalid_parameter_noinfo();
    return 34;
  }

  /// <summary>
  /// Maps a CRT error code to a thrown exception. 0 and 80 come back unchanged, 12 raises the
  /// memory exception, and 22, 34 and any other value raise the invalid-argument exception.
  /// </summary>
  internal static int AfxCrtErrorCheck(int error)
  {
    switch (error)
    {
      case 0:
        return error;
      case 12:
        Module1.AfxThrowMemoryException();
        return error;
      case 22:
      case 34:
        Module1.AfxThrowInvalidArgException();
        return error;
      case 80:
        return error;
      default:
        Module1.AfxThrowInvalidArgException();
        return error;
    }
  }

  internal static unsafe void* AllocTaskMemory(uint nCount, uint nSize)
  {
    // The product is computed in 64 bits so it cannot overflow. For example, 65536 × 65536 =
    // 4294967296 exceeds uint.MaxValue, so null is returned and CoTaskMemAlloc is never called.
    ulong num = (ulong) nCount * (ulong) nSize;
    if (num > (ulong) uint.MaxValue)
      return null;
    return CoTaskMemAlloc((uint) num);
  }

  internal static unsafe void* ReallocTaskMemory(void* pvMemory, uint nCount, uint nSize)
  {
    // Uses the same overflow guard as AllocTaskMemory; on overflow null is returned and pvMemory
    // is not passed to CoTaskMemRealloc, so the old block is left as it is.
    ulong num = (ulong) nCount * (ulong) nSize;
    if (num > (ulong) uint.MaxValue)
      return null;
    return CoTaskMemRealloc(pvMemory, (uint) num);
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool wcscpy_s(char* dest, ulong maxSize, char* src)
  {
    // maxSize counts characters and is doubled into bytes; the source size includes the
    // terminator, so "abc" needs (3+1)*2 = 8 bytes, meaning maxSize of 4 or more. A null src gives
    // a size of 2, and CopySafeMemory then reports 22, so the result is false.
    return Module1.CopySafeMemory(dest, maxSize * 2UL, src, (ulong) (((src == null ? 0 : (int) Module1.wcslen(src)) + 1) * 2)) == 0;
  }

  /// <summary>
  /// Uses the same conversion as InitCriticalSectionHResult, applied to the thread's last error; an
  /// error of 0 stays 0.
  /// </summary>
  internal static int GetLastHResult()
  {
    uint lastError = GetLastError();
    uint hr = (int) lastError <= 0 ? lastError : (uint) (((int) lastError & (int) ushort.MaxValue) | -2147024896);
    return (int) hr;
  }

  internal static int ConvertWin32ErrorToHResult(uint nError)
  {
    // For example, 2 becomes 0x80070002, while a value that already has its top bit set is
    // returned unchanged.
    uint hr = (int) nError <= 0 ? nError : (uint) (((int) nError & (int) ushort.MaxValue) | -2147024896);
    return (int) hr;
  }

  /// <summary>
  /// Returns a Win32 code rather than an HRESULT. A null value returns 13 without calling the
  /// registry, and the key handle is read from the first 8 bytes of the CRegKey.
  /// </summary>
  internal static unsafe int SetRegistryStringValue(ATL.CRegKey* p, char* pszValueName, char* pszValue, uint dwType)
  {
    if (pszValue == null)
      return 13;
    // The byte count includes the terminating null, as RegSetValueExW expects for string data;
    // "ab" gives (2+1)*2 = 6.
    uint cbData = (uint) (((int) Module1.wcslen(pszValue) + 1) * 2);
    return RegSetValueExW(*(long*) p, pszValueName, 0U, dwType, (byte*) pszValue, cbData);
  }

  /// <summary>
  /// Returns the same failure HRESULT for every interface ID and never writes the out pointer.
  /// </summary>
  internal static unsafe int QueryInterfaceNotImplemented(ATL.CRegObject* p, _GUID* A_0, void** A_1) => -2147467263;

  /// <summary>
  /// AddRef and Release return constants, so no reference count is kept and Release never frees the
  /// object.
  /// </summary>
  internal static unsafe uint AddRefRegistryObject(ATL.CRegObject* p) => 1;

  internal static unsafe uint ReleaseRegistryObject(ATL.CRegObject* p) => 0;

  /// <summary>
  /// Converts one hex digit by subtracting an offset per range: '7' gives 55-48 = 7, 'B' gives
  /// 66-55 = 11 and 'b' gives 98-87 = 11. Any other character returns 0, which cannot be told apart
  /// from '0'.
  /// </summary>
  internal static byte HexCharToValue([MarshalAs(UnmanagedType.U2)] char ch)
  {
    switch (ch)
    {
      case '0':
      case '1':
      case '2':
      case '3':
      case '4':
      case '5':
      case '6':
      case '7':
      case '8':
      case '9':
        return (byte) ((uint) ch - 48U);
      case 'A':
      case 'B':
      case 'C':
      case 'D':
      case 'E':
      case 'F':
        return (byte) ((uint) ch - 55U);
      case 'a':
      case 'b':
      case 'c':
      case 'd':
      case 'e':
      case 'f':
        return (byte) ((uint) ch - 87U);
      default:
        return 0;
    }
  }

  internal static unsafe void FinalReleaseObject(ATL.CComObjectRootBase* p)
  {
  }

  /// <summary>
  /// Returns null, so no category map entries are reported.
  /// </summary>
  internal static unsafe ATL._ATL_CATMAP_ENTRY* GetCatMapEntries() => (ATL._ATL_CATMAP_ENTRY*) null;

  internal static unsafe void ReleaseObjectMap(ATL.ObjectMapEntry* p)
  {
  }

  internal static unsafe _bstr_t* InitBstrFromString(_bstr_t* p, char* s)
  {
    // The raw block is allocated first and then constructed in place.
    _bstr_t.Data_t* data_t = (_bstr_t.Data_t*) Module1.@new((ulong) sizeof(_bstr_t.Data_t));
    bool flag = false;
    _bstr_t.Data_t* dataPtr;
    try
    {
      if (data_t != null)
      {
        dataPtr = Module1.ConstructBstrData(data_t, s);
        flag = true;
      }
      else
      {
        dataPtr = (_bstr_t.Data_t*) null;
        flag = true;
      }
    }
    finally
    {
      // flag stays false only if ConstructBstrData throws, and in that case the raw block is freed
      // so it does not leak. A null from @new sets flag too, since there is nothing to free.
      if (!flag)
        Module1.delete(data_t);
    }
    *(long*) p = (long) dataPtr;
    // p is written before the error is raised, so after a failed allocation it holds null rather
    // than stale data.
    if (dataPtr == null)
      Module1._com_issue_error(-2147024882);
    return p;
  }

  /// <summary>
  /// Follows the same allocate-construct-store pattern as InitBstrFromString, with fCopy forwarded
  /// to ConstructBstrData.
  /// </summary>
  internal static unsafe _bstr_t* InitBstrFromStringCopy(_bstr_t* p, char* bstr, [MarshalAs(UnmanagedType.U1)] bool fCopy)
  {
    _bstr_t.Data_t* data_t = (_bstr_t.Data_t*) Module1.@new((ulong) sizeof(_bstr_t.Data_t));
    bool flag = false;
    _bstr_t.Data_t* dataPtr;
    try
    {
      if (data_t != null)
      {
        dataPtr = Module1.ConstructBstrData(data_t, bstr, fCopy);
        flag = true;
      }
      else
      {
        dataPtr = (_bstr_t.Data_t*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        Module1.delete(data_t);
    }
    *(long*) p = (long) dataPtr;
    if (dataPtr == null)
      Module1._com_issue_error(-2147024882);
    return p;
  }

  internal static unsafe void ReleaseBstr(_bstr_t* p)
  {
    ulong num = (ulong) *(long*) p;
    if (num == 0UL)
      return;
    // The pointer is zeroed after the release, so a second call sees 0 and does nothing.
    Module1.ReleaseBstrData(num);
    *(long*) p = 0L;
  }

  /// <summary>
  /// The new data is built from both p and s before p's current data is touched. If allocation
  /// fails, the error is raised while p still holds its old value, and the old data is released and
  /// replaced only after construction succeeds.
  /// </summary>
  internal static unsafe _bstr_t* AssignBstr(_bstr_t* p, _bstr_t* s)
  {
    _bstr_t.Data_t* data_t = (_bstr_t.Data_t*) Module1.@new((ulong) sizeof(_bstr_t.Data_t));
    bool flag = false;
    _bstr_t.Data_t* dataPtr;
    try
    {
      if (data_t != null)
      {
        dataPtr = Module1.ConstructBstrData(data_t, p, s);
        flag = true;
      }
      else
      {
        dataPtr = (_bstr_t.Data_t*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        Module1.delete(data_t);
    }
    if (dataPtr == null)
      Module1._com_issue_error(-2147024882);
    ulong num = (ulong) *(long*) p;
    if (num != 0UL)
    {
      Module1.ReleaseBstrData(num);
      *(long*) p = 0L;
    }
    *(long*) p = (long) dataPtr;
    return p;
  }

  internal static unsafe void AssignBstrFromString(_bstr_t* p, char* s)
  {
    // The order is the reverse of AssignBstr: the old data is released and p zeroed first, so
    // after a failed allocation p ends up null.
    ulong num = (ulong) *(long*) p;
    if (num != 0UL)
    {
      Module1.ReleaseBstrData(num);
      *(long*) p = 0L;
    }
    _bstr_t.Data_t* data_t = (_bstr_t.Data_t*) Module1.@new((ulong) sizeof(_bstr_t.Data_t));
    bool flag = false;
    _bstr_t.Data_t* dataPtr;
    try
    {
      if (data_t != null)
      {
        dataPtr = Module1.ConstructBstrData(data_t, s, false);
        flag = true;
      }
      else
      {
        dataPtr = (_bstr_t.Data_t*) null;
        flag = true;
      }
    }
    finally
    {
      if (!flag)
        Module1.delete(data_t);
    }
    *(long*) p = (long) dataPtr;
    if (dataPtr == null)
      Module1._com_issue_error(-2147024882);
  }

  /// <summary>
  /// Forwards to UpdateRegistryFromResource with resource 13001 and the bRegister flag, and returns
  /// its HRESULT.
  /// </summary>
  internal static unsafe int RegisterLibraryObject(int bRegister) => Module1.UpdateRegistryFromResource(Module1.AtlModule, 13001U, bRegister, 0L);

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasCategoryParameters(C4NetCatWrapper* p)
  {
    // Requires three things: a non-null handle, a non-null parameter array and at least one
    // element. Each check fetches the category again through GetCategoryFromHandle.
    return Module1.ReadCategoryHandle((NetCatState*) p) != null && Module1.GetCategoryFromHandle((NetCatState*) p).CategoryParameter != null && Module1.GetCategoryFromHandle((NetCatState*) p).CategoryParameter.Length > 0;
  }

  /// <summary>
  /// Linear search that returns the first parameter whose InternalName.Equals reports a match with
  /// the boxed guid. It returns null when the handle, the array or a match is missing.
  /// </summary>
  internal static unsafe CategoryParameter FindCategoryParameter(C4NetCatWrapper* p, ValueType guid)
  {
    if (Module1.ReadCategoryHandle((NetCatState*) p) == null || Module1.GetCategoryFromHandle((NetCatState*) p).CategoryParameter == null)
      return null;
    CategoryParameter[] categoryParameters = Module1.GetCategoryFromHandle((NetCatState*) p).CategoryParameter;
    for (int index = 0; index < categoryParameters.Length; ++index)
    {
      CategoryParameter categoryParameter = categoryParameters[index];
      if (categoryParameter.InternalName.Equals(guid))
        return categoryParameter;
    }
    return null;
  }

  /// <summary>
  /// Each Reset wrapper in this group passes the same address, viewed as two types, to its matching
  /// Destroy helper.
  /// </summary>
  internal static unsafe void ResetTreeContainer(std.NativeSlot114* p) => Module1.DestroyTreeContainer((std.NativeSlot087*) p, (std.NativeTreeBase*) p);

  internal static unsafe void ResetSetContainer(std.NativeBlock16Slot19* p) => Module1.DestroySetContainer((std.NativeSlot085*) p, (std.NativeSetBase*) p);

  internal static unsafe void ResetDequeContainer(std.NativeSlot118* p) => Module1.DestroyDequeContainer((std.NativeSlot091*) p, (std.NativeDequeBase*) p);

  internal static unsafe void ResetVectorContainer(std.NativeSlot120* p) => Module1.DestroyVectorContainer((std.NativeSlot093*) p, (std.NativeVectorBase*) p);

  internal static unsafe void ResetHashTable(std.NativeSlot119* p) => Module1.DestroyHashTable((std.NativeSlot092*) p, (std.NativeHashBase*) p);

  internal static unsafe void ResetBitsetContainer(std.NativeSlot121* p) => Module1.DestroyBitsetContainer((std.NativeSlot094*) p, (std.NativeBitsetBase*) p);

  internal static unsafe void ResetMapContainer(std.NativeSlot122* p) => Module1.DestroyMapContainer((std.NativeSlot095*) p, (std.NativeMapBase*) p);

  /// <summary>
  /// Frees the category handle held in the wrapper's state.
  /// </summary>
  internal static unsafe void ResetNetCatState(C4NetCatWrapper* p) => Module1.FreeCategoryHandle((NetCatState*) p);

  /// <summary>
  /// Reads DomainName from the root of the FamilyParameters packet's data XML and uses it as that
  /// packet's PacketIndex.
  /// </summary>
  internal static unsafe void ReadFamilyDomainName(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package)
  {
    Hashtable packets = null;
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageObjectType objectType = package.Objects[0].ObjectTypes[0];
    if (!objectType.GetPackets("FamilyParameters", "http://www.autodesk.com/msd/plm/schema/library", out packets))
      return;
    // Only the packet stored under the empty-string key is considered; if there is none, nothing
    // changes.
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket packagePacket = (Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket) packets[string.Empty];
    if (packagePacket == null)
      return;
    string attribute = packagePacket.Data.GetDataXML().DocumentElement.GetAttribute("DomainName");
    // Nothing changes when the attribute is empty or when another packet already uses that value
    // as its key, so the new index never collides with an existing one.
    if (string.IsNullOrEmpty(attribute) || packets.ContainsKey(attribute))
      return;
    packagePacket.PacketIndex = attribute;
  }

  /// <summary>
  /// Clears the changed status on user delta entries that belong to columns the source family
  /// hides. ColumnIds come from the source family XML, and matching columns and cells in each
  /// NewFamilyTableDelta packet have CCDeltaStatus changed from 10 to 0.
  /// </summary>
  internal static unsafe void MarkHiddenColumnDeltas(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package userPackage,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package sourcePackage)
  {
    if (userPackage == null || sourcePackage == null)
      return;
    XmlDocument familyXml = Module1.GetFamilyXml(p, sourcePackage);
    if (familyXml == null)
      return;
    // Only columns that are both hidden and non-custom are collected; a hidden custom column is
    // not collected.
    XmlNodeList nodeList1 = familyXml.SelectNodes("Family/FamilyTable/Columns/Column[@Hidden = \"true\" and @Custom = \"false\"]");
    if (nodeList1 == null || nodeList1.Count == 0)
      return;
    List<string> stringList = new List<string>();
    IEnumerator enumerator = nodeList1.GetEnumerator();
    try
    {
      while (enumerator.MoveNext())
      {
        XmlElement current = (XmlElement) enumerator.Current;
        stringList.Add(current.GetAttribute("ColumnId"));
      }
    }
    finally
    {
      if (enumerator is IDisposable)
        (enumerator as IDisposable).Dispose();
    }
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageObjectType objectType = userPackage.Objects[0].ObjectTypes[0];
    if (objectType == null)
      return;
    ArrayList packets = new ArrayList();
    // Returns when the user package has no NewFamilyTableDelta packets.
    if (!objectType.GetPackets("NewFamilyTableDelta", "http://www.autodesk.com/msd/plm/schema/library", out packets) || packets == null || packets.Count <= 0)
      return;
    IEnumerator enumerator1 = packets.GetEnumerator();
    try
    {
      while (enumerator1.MoveNext())
      {
        Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket current = (Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket) enumerator1.Current;
        if (current != null)
        {
          bool flag = false;
          XmlDocument dataXml = current.Data.GetDataXML();
          // Column entries with status 10 are reset to 0 when their ColumnId is in the hidden
          // list.
          XmlNodeList nodeList2 = dataXml.SelectNodes("NewFamilyTableDelta/CCDelta/Columns/Column[@CCDeltaStatus=10]");
          if (nodeList2 != null && nodeList2.Count > 0)
          {
            IEnumerator enumerator2 = nodeList2.GetEnumerator();
            try
            {
              while (enumerator2.MoveNext())
              {
                XmlElement xmlElement1 = (XmlElement) enumerator2.Current;
                string attribute1 = xmlElement1.GetAttribute("ColumnId");
                if (stringList.Contains(attribute1))
                {
                  xmlElement1.SetAttribute("CCDeltaStatus", "0");
                  flag = true;
                }
              }
            }
            finally
            {
              if (enumerator2 is IDisposable)
                (enumerator2 as IDisposable).Dispose();
            }
          }
          // Cells in every row get the same treatment, matched by their ColumnId.
          IEnumerator enumerator3 = dataXml.SelectNodes("NewFamilyTableDelta/CCDelta/Rows/Row/Cell[@CCDeltaStatus=10]").GetEnumerator();
          try
          {
            while (enumerator3.MoveNext())
            {
              XmlElement xmlElement2 = (XmlElement) enumerator3.Current;
              string attribute2 = xmlElement2.GetAttribute("ColumnId");
              if (stringList.Contains(attribute2))
              {
                xmlElement2.SetAttribute("CCDeltaStatus", "0");
                flag = true;
              }
            }
          }
          finally
          {
            if (enumerator3 is IDisposable)
              (enumerator3 as IDisposable).Dispose();
          }
          // Only packets that actually changed are written back, and they keep their own
          // PacketIndex so the existing packet is replaced.
          if (flag)
          {
            string packetIndex = current.PacketIndex;
            Connectivity.Library.Common.ContentCenter.Objects.DeltaPublisher.UpdatePacket(ref userPackage, "NewFamilyTableDelta", packetIndex, dataXml);
          }
        }
      }
    }
    finally
    {
      if (enumerator1 is IDisposable)
        (enumerator1 as IDisposable).Dispose();
    }
  }

  /// <summary>
  /// Writes revision into the hidden name column of the user family and makes sure a hidden
  /// revision column exists. Returns false when the family XML, the revision or the Columns element
  /// is missing.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool UpdateFamilyRevision(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package userPackage,
    string revision,
    string sourceMemberRevision)
  {
    XmlDocument familyXml = Module1.GetFamilyXml(p, userPackage);
    if (familyXml == null || string.IsNullOrEmpty(revision))
      return false;
    XmlElement columns = (XmlElement) familyXml.SelectSingleNode("/Family/FamilyTable/Columns");
    if (columns == null)
      return false;
    // NameColumnId is read as a null-terminated character buffer.
    string columnId = new string(Module1.NameColumnId);
    string columnXPath = string.Format("Column[@ColumnId=\"{0}\" and @ValueType=\"string\" and @Hidden=\"true\"]", columnId);
    XmlElement column = (XmlElement) columns.SelectSingleNode(columnXPath);
    // When there is no name column, the name column is added with revision only if a hidden
    // revision column exists or can be added with sourceMemberRevision; the result is
    // AddNameColumn's. This branch edits the XML in place and does not call UpdatePacket itself.
    if (column == null)
      return !Module1.HasHiddenRevisionColumn(p, familyXml) && !Module1.AddRevisionColumn(p, familyXml, sourceMemberRevision) ? false : Module1.AddNameColumn(p, familyXml, revision);
    // When the column already exists, its columnwide value is set.
    column.SetAttribute("ColumnwideValue", revision);
    string cellXPath = string.Format("/Family/FamilyTable/Rows/Row/Cell[@ColumnId=\"{0}\"]", columnId);
    // Every cell for that column is removed from every row.
    IEnumerator enumerator = familyXml.SelectNodes(cellXPath).GetEnumerator();
    try
    {
      while (enumerator.MoveNext())
      {
        XmlNode xmlNode = (XmlNode) enumerator.Current;
        xmlNode.ParentNode.RemoveChild(xmlNode);
      }
    }
    finally
    {
      if (enumerator is IDisposable)
        (enumerator as IDisposable).Dispose();
    }
    // A hidden revision column is added if absent; when that fails, false is returned before
    // anything is published.
    if (!Module1.HasHiddenRevisionColumn(p, familyXml) && !Module1.AddRevisionColumn(p, familyXml, sourceMemberRevision))
      return false;
    // The edited family XML replaces the NewFamilyXML packet.
    DeltaPublisher.UpdatePacket(ref userPackage, "NewFamilyXML", null, familyXml);
    return true;
  }

  /// <summary>
  /// Walks the packets from last to first and applies deltas for each NewFamilyXML or FamilyStrings
  /// packet; the aspect comparison is case-sensitive. An empty packet list returns at once.
  /// </summary>
  internal static unsafe void ApplyFamilyDeltas(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package userPackage)
  {
    ArrayList packetsRef = userPackage.Objects[0].ObjectTypes[0].PacketsRef;
    int index = packetsRef.Count - 1;
    if (index < 0)
      return;
    do
    {
      string packetAspect = ((Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket) packetsRef[index]).PacketAspect;
      if (string.Compare(packetAspect, "NewFamilyXML") == 0 || string.Compare(packetAspect, "FamilyStrings") == 0)
        DeltaUtils.ApplyDeltas(userPackage, packetAspect);
      --index;
    }
    while (index >= 0);
  }

  /// <summary>
  /// Old and new delta aspects are cleared first, so GenerateNewDeltas starts from a user package
  /// with neither kind; its result is returned.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool RegenerateFamilyDeltas(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package source,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package user)
  {
    DeltaUtils.ClearDeltas(user, DeltaUtils.m_OldDeltaAspects);
    DeltaUtils.ClearDeltas(user, DeltaUtils.m_NewDeltaAspects);
    return DeltaUtils.GenerateNewDeltas(source, user);
  }

  internal static unsafe void RemoveEmptyFamilyStrings(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package)
  {
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageObjectType packageObjectType = package.Objects[0].ObjectTypes[0];
    if (packageObjectType == null)
      return;
    // Iterates backwards so RemoveAt does not shift packets that have not been visited yet.
    for (int index = packageObjectType.PacketsRef.Count - 1; index >= 0; index--)
    {
      Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket packagePacket = (Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket) packageObjectType.PacketsRef[index];
      string packetAspect = packagePacket.PacketAspect;
      if (string.Compare(packetAspect, "FamilyStrings", true) == 0)
      {
        string packetNamespace = packagePacket.PacketNamespace;
        // Removes only FamilyStrings packets, compared case-insensitively, that are in the library
        // namespace and have a null or empty index.
        if (string.Compare(packetNamespace, "http://www.autodesk.com/msd/plm/schema/library", true) == 0 && string.IsNullOrEmpty(packagePacket.PacketIndex))
          packageObjectType.PacketsRef.RemoveAt(index);
      }
    }
  }

  /// <summary>
  /// Returns true when the user package has any FamilyParamDelta indexes, checked first, or any
  /// FamilyResDelta indexes. A null package returns false.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static bool HasFamilyDeltas(Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package userPackage)
  {
    if (userPackage == null)
      return false;
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageObjectType objectType = userPackage.Objects[0].ObjectTypes[0];
    ArrayList uris = null;
    objectType.GetObjectDataIndexes("FamilyParamDelta", "http://www.autodesk.com/msd/plm/schema/library", out uris);
    if (uris != null && uris.Count != 0)
      return true;
    objectType.GetObjectDataIndexes("FamilyResDelta", "http://www.autodesk.com/msd/plm/schema/library", out uris);
    return uris != null && uris.Count != 0;
  }

  /// <summary>
  /// Stores iHealthStatus as a hex Value attribute on the HealthStatus packet and reports the
  /// outcome with message 13048 or 13049. A null package returns with no report.
  /// </summary>
  internal static unsafe void UpdateHealthStatus(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package,
    ATL.ComString* strFamilyName,
    int iHealthStatus,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package standardFamPackage)
  {
    try
    {
      if (package == null)
        return;
      XmlDocument xmlDocument = null;
      XmlElement xmlElement = null;
      Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket packet = package.Objects[0].ObjectTypes[0].GetPacket("HealthStatus", "http://www.autodesk.com/msd/plm/schema/library");
      // An existing packet's XML is reused; otherwise a new document with a HealthStatus root is
      // built.
      if (packet != null)
      {
        xmlDocument = packet.Data.GetDataXML();
        xmlElement = xmlDocument.DocumentElement;
      }
      else
      {
        xmlDocument = new XmlDocument();
        xmlDocument.AppendChild(xmlDocument.CreateXmlDeclaration("1.0", "UTF8", null));
        xmlElement = xmlDocument.CreateElement("HealthStatus");
        xmlDocument.AppendChild(xmlElement);
      }
      if (xmlElement == null)
        return;
      // The value is written as lowercase hex: 255 becomes "ff" and -1 becomes "ffffffff".
      string str = Convert.ToString(iHealthStatus, 16);
      xmlElement.SetAttribute("Value", str);
      DeltaPublisher.UpdatePacket(ref package, "HealthStatus", null, xmlDocument);
      // Status is reported only after UpdatePacket returns; an exception from any step is logged
      // to Debug and reported through ReportError instead.
      Module1.ReportStatus(p, 13048U, strFamilyName);
    }
    catch (Exception ex)
    {
      Debug.WriteLine(ex.ToString());
      Module1.ReportError(p, 13049U, strFamilyName);
    }
  }

  /// <summary>
  /// Returns null when the package, its first object type or its NewFamilyXML packet is missing.
  /// </summary>
  internal static unsafe XmlDocument GetFamilyXml(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package)
  {
    if (package == null)
      return null;
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackageObjectType objectType = package.Objects[0].ObjectTypes[0];
    if (objectType == null)
      return null;
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.PackagePacket packet = objectType.GetPacket("NewFamilyXML", "http://www.autodesk.com/msd/plm/schema/library");
    return packet == null ? null : packet.Data.GetDataXML();
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasHiddenNameColumn(C4UpdateTool* p, XmlDocument familyXml)
  {
    if (familyXml == null)
      return false;
    // Matches only a hidden, string-valued column whose ColumnId equals NameColumnId; the relative
    // path from the document node acts like an absolute one.
    string xpath = string.Format("Family/FamilyTable/Columns/Column[@ColumnId=\"{0}\" and @ValueType=\"string\" and @Hidden=\"true\"]", new string(Module1.NameColumnId));
    return familyXml.SelectSingleNode(xpath) != null;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasHiddenRevisionColumn(C4UpdateTool* p, XmlDocument familyXml)
  {
    if (familyXml == null)
      return false;
    // Uses the same test as HasHiddenNameColumn, but for RevisionColumnId.
    string xpath = string.Format("Family/FamilyTable/Columns/Column[@ColumnId=\"{0}\" and @ValueType=\"string\" and @Hidden=\"true\"]", new string(Module1.RevisionColumnId));
    return familyXml.SelectSingleNode(xpath) != null;
  }

  /// <summary>
  /// Adds a hidden string Column for NameColumnId with revision as its columnwide value, plus a
  /// ParamToColumn that links it to the name category parameter. A missing ParamsToColumn fails
  /// before anything is added, but a failure after the column is appended leaves that column in
  /// place.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AddNameColumn(C4UpdateTool* p, XmlDocument familyXml, string revision)
  {
    if (familyXml == null || string.IsNullOrEmpty(revision))
      return false;
    XmlElement columns = (XmlElement) familyXml.SelectSingleNode("/Family/FamilyTable/Columns");
    if (columns == null)
      return false;
    XmlElement paramsToColumn = (XmlElement) familyXml.SelectSingleNode("/Family/ParameterMap/MemberParametersMap/ParamsToColumn");
    if (paramsToColumn == null)
      return false;
    XmlElement element1 = familyXml.CreateElement("Column");
    if (element1 == null)
      return false;
    element1.SetAttribute("ColumnId", new string(Module1.NameColumnId));
    element1.SetAttribute("ColumnwideValue", revision);
    element1.SetAttribute("Custom", "false");
    element1.SetAttribute("Hidden", "true");
    element1.SetAttribute("KeyWeight", "0");
    element1.SetAttribute("UnitType", "");
    element1.SetAttribute("ValueType", "string");
    if (columns.AppendChild(element1) == null)
      return false;
    XmlElement paramToColumn = familyXml.CreateElement("ParamToColumn");
    XmlElement categoryParameterRef = familyXml.CreateElement("CategoryParameterRef");
    if (categoryParameterRef == null)
      return false;
    paramToColumn.SetAttribute("TableColumn", new string(Module1.NameColumnId));
    categoryParameterRef.SetAttribute("Category", new string(Module1.NameCategoryId));
    categoryParameterRef.SetAttribute("CategoryParameter", new string(Module1.NameCategoryParameterId));
    paramToColumn = (XmlElement) paramsToColumn.AppendChild(paramToColumn);
    return paramToColumn != null && paramToColumn.AppendChild(categoryParameterRef) != null;
  }

  /// <summary>
  /// Appends a hidden string Column for RevisionColumnId without checking for an existing one,
  /// which is why callers test HasHiddenRevisionColumn first.
  /// </summary>
  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool AddRevisionColumn(C4UpdateTool* p, XmlDocument familyXml, string revision)
  {
    if (familyXml == null || string.IsNullOrEmpty(revision))
      return false;
    XmlElement columns = (XmlElement) familyXml.SelectSingleNode("/Family/FamilyTable/Columns");
    if (columns == null)
      return false;
    XmlElement element = familyXml.CreateElement("Column");
    if (element == null)
      return false;
    element.SetAttribute("ColumnId", new string(Module1.RevisionColumnId));
    element.SetAttribute("ColumnwideValue", revision);
    element.SetAttribute("Custom", "false");
    element.SetAttribute("Hidden", "true");
    element.SetAttribute("KeyWeight", "0");
    element.SetAttribute("UnitType", "");
    element.SetAttribute("ValueType", "string");
    return columns.AppendChild(element) != null;
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool HasClientRevision(
    C4UpdateTool* p,
    Connectivity.Library.Common.ContentCenter.Objects.ContentPackage.Package package)
  {
    // True when the first object type exists and has a ClientRevision packet in the library
    // namespace, looked up with a null index.
    return package.Objects[0].ObjectTypes[0] != null && package.Objects[0].ObjectTypes[0].GetPacket("ClientRevision", "http://www.autodesk.com/msd/plm/schema/library", null) != null;
  }
}
