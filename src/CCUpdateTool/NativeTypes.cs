/*
 * Declares field-less structs that carry nothing but an exact byte size, so pointers to them can
 * be cast, offset and measured with sizeof to match the native objects that Module1 reads word by
 * word. What each word means is set by the methods that read it. Changing a Size changes sizeof
 * and every block allocated from it, such as AtlModule's zero-filled block.
 */
using System.Runtime.InteropServices;

namespace std
{
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot113 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot086 { }
  /// <summary>
  /// Word 0 holds the sentinel from AllocateListHead. DestroyList frees through it and then zeroes
  /// both words.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct ListNodeBase { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct ListContainerHolder { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct NativeSlot079 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot044 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot123 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot096 { }
  /// <summary>
  /// Word 0 holds a sentinel whose word 1 is the top node. DestroyTree zeroes both words once it is
  /// done.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct TreeNodeBase { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot114 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot087 { }
  /// <summary>
  /// Tree, set and map bases are cast straight to TreeNodeBase when destroyed, so they must keep
  /// its 16-byte layout.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeTreeBase { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeBlock16Slot19 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot085 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSetBase { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot122 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot095 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeMapBase { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct ContainerMap { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct InnerStorage { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot002 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot068 { }
  /// <summary>
  /// DestroyMapNode frees and clears only word 1. SetNode is cast to this type, so both types must
  /// keep word 1 in the same place.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct MapNode { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct NativeSlot076 { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct SetNode { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot120 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot093 { }
  /// <summary>
  /// Three words. DestroyVectorContainer frees from word 0, using word 2 minus word 0 as the size,
  /// and then zeroes all three words.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeVectorBase { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot071 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot072 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot073 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot074 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeSlot075 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeBlock24Slot02 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeBlock24Slot04 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeBlock24Slot06 { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct NativeBlock24Slot07 { }
  [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct NativeSlot118 { }
  [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct NativeSlot091 { }
  /// <summary>
  /// Five words: word 1 points at an array of block pointers and word 2 is its entry count.
  /// DestroyDequeContainer clears words 1 to 4 and leaves word 0.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct NativeDequeBase { }
  [StructLayout(LayoutKind.Sequential, Size = 64)] internal struct NativeSlot119 { }
  [StructLayout(LayoutKind.Sequential, Size = 64)] internal struct NativeSlot092 { }
  /// <summary>
  /// Holds a list head at byte 8 and a vector at byte 24, the two parts DestroyHashTable frees.
  /// Bytes 0 to 7 and 48 to 63 are left as they are.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 64)] internal struct NativeHashBase { }
  [StructLayout(LayoutKind.Sequential, Size = 32)] internal struct NativeSlot121 { }
  [StructLayout(LayoutKind.Sequential, Size = 32)] internal struct NativeSlot094 { }
  /// <summary>
  /// A vector in words 0 to 2, plus a fourth word that DestroyBitsetContainer zeroes after freeing
  /// the vector.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 32)] internal struct NativeBitsetBase { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ExceptionStorage { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ExceptionBase { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct StringBufStorage { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct StreamBufBase { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct StringStreamStorage { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct IoStreamBase { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct OStringStreamStorage { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct OStreamBase { }
  [StructLayout(LayoutKind.Sequential, Size = 1)] internal struct CTocCategoryAllocator { }
  [StructLayout(LayoutKind.Sequential, Size = 1)] internal struct IntAllocator { }
  [StructLayout(LayoutKind.Sequential, Size = 1)] internal struct FamilyPropertiesAllocator { }
}

namespace ATL
{
  [StructLayout(LayoutKind.Sequential, Size = 40)] internal struct CComCriticalSection { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CComBSTR { }
  /// <summary>
  /// One word pointing at null-terminated UTF-16 text. Main points it at pinned managed chars, and
  /// ReplaceChars and ToManagedString read through it.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ComString { }
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct CRegKey { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CRegObject { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CComObjectRootBase { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ObjectMapEntry { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct DispatchImpl { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct WindowHandle { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ByteBuffer { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CharBuffer { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct TextBuffer { }
  /// <summary>
  /// Word 0 is a block that DestroyModuleStorage releases with free and then zeroes.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ModuleStorage { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ComModule { }
  [StructLayout(LayoutKind.Sequential, Size = 8)] internal struct ComModuleBase { }
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _ATL_CATMAP_ENTRY { }
  /// <summary>
  /// Module1.AtlModule is a zero-filled block of exactly this size.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct UpdateToolModule { }
  internal struct CComTypeInfoHolder
  {
    [StructLayout(LayoutKind.Sequential, Size = 16)] internal struct stringdispid { }
  }
}

/// <summary>
/// Same 16 bytes as System.Guid, so InternalQueryInterface reads it directly as one.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct _GUID { }
/// <summary>
/// InitializeCriticalSectionEx clears all 40 bytes, then writes -1 as an int at byte 8 and the spin
/// count as 64 bits at byte 32.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 40)] internal struct _RTL_CRITICAL_SECTION { }
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct C4UpdateTool { }
[StructLayout(LayoutKind.Sequential, Size = 1)] internal struct C4TemplateBackup { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct C4NetCatWrapper { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct NetCatState { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct SignInUtilRoot { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct StringRoot { }
/// <summary>
/// Word 0 holds a GCHandle to an XmlElement, written by GetPacketNode.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct XMLNode { }
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CTocCategory { }
[StructLayout(LayoutKind.Sequential, Size = 8)] internal struct CFamilyProperties { }
/// <summary>
/// A ComModule at byte 0 and a ModuleStorage at byte 8, released in that order by
/// DestroyUpdateToolModule.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)] internal struct CCCUpdateTool { }
/// <summary>
/// One word pointing at a Data_t block or null. BstrText treats a null at either level as empty
/// text.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _bstr_t
{
  /// <summary>
  /// Word 0 holds the BSTR, word 1 a second owned pointer, and byte 16 a 32-bit reference count,
  /// all set by InitBstrData.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Size = 24)] internal struct Data_t { }
}
