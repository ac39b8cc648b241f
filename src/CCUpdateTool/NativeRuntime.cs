/*
 * Builds and tears down the raw memory of native containers, BSTR wrappers and COM module objects
 * by reading and writing 64-bit words at fixed offsets. List and tree heads are sentinel blocks
 * from @new. The Destroy methods follow the sentinel's links, free each node with delete and then
 * zero the owner's words, so a repeat call finds a null head. BSTR data blocks are freed only when
 * their count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

internal partial class Module1
{
  /// <summary>
  /// Allocates a 24-byte sentinel with words 0 and 1 pointing at itself, which is the empty-list
  /// form DestroyList walks. The list argument is not read.
  /// </summary>
  internal static unsafe std.ListNodeBase* AllocateListHead(std.ListNodeBase* list)
  {
    long* head = (long*) Module1.@new(24UL);
    head[0] = (long) head;
    head[1] = (long) head;
    return (std.ListNodeBase*) head;
  }

  internal static unsafe void DestroyList(std.NativeSlot086* p, std.ListNodeBase* list)
  {
    // Word 0 of the owner is the sentinel, and the sentinel's word 0 is the first node, so the
    // loop follows word 0 until it comes back round. For S→A→B→S it frees A, then B, then S.
    long head = *(long*) list;
    if (head != 0L)
    {
      for (long node = *(long*) head; node != head;)
      {
        // The next link is read before delete because the node cannot be touched afterwards.
        long next = *(long*) node;
        Module1.delete((void*) node);
        node = next;
      }
      Module1.delete((void*) head);
    }
    *(long*) list = 0L;
    *((long*) list + 1) = 0L;
  }

  /// <summary>
  /// Allocates a 32-byte sentinel with words 0, 1 and 2 pointing at itself and bytes 24 and 25 set
  /// to 1. DestroyTree stops at any node whose byte 25 is nonzero, so this mark ends its walk. The
  /// tree argument is not read.
  /// </summary>
  internal static unsafe long AllocateTreeHead(std.InnerStorage* tree)
  {
    byte* head = (byte*) Module1.@new(32UL);
    *(long*) head = *(long*) (head + 8) = *(long*) (head + 16) = (long) head;
    head[24] = 1;
    head[25] = 1;
    return (long) head;
  }

  internal static unsafe void DestroyTree(std.NativeSlot096* p, std.TreeNodeBase* tree)
  {
    long head = *(long*) tree;
    if (head != 0L)
    {
      Stack<long> pending = new Stack<long>();
      // The walk starts at the sentinel's word 1. In an empty tree that word points at the
      // sentinel itself, so only the sentinel is freed.
      pending.Push(*(long*) (head + 8));
      while (pending.Count > 0)
      {
        long node = pending.Pop();
        if (*(byte*) (node + 25) != 0)
          continue;
        // Words 0 and 2 of each node are pushed before it is freed. Word 1 is never followed.
        pending.Push(*(long*) node);
        pending.Push(*(long*) (node + 16));
        Module1.delete((void*) node);
      }
      Module1.delete((void*) head);
    }
    *(long*) tree = 0L;
    *((long*) tree + 1) = 0L;
  }

  internal static unsafe void DestroyTreeContainer(std.NativeSlot087* p, std.NativeTreeBase* tree) => Module1.DestroyTree((std.NativeSlot096*) p, (std.TreeNodeBase*) tree);

  internal static unsafe void DestroySetContainer(std.NativeSlot085* p, std.NativeSetBase* set) => Module1.DestroyTree((std.NativeSlot096*) p, (std.TreeNodeBase*) set);

  internal static unsafe void DestroyMapContainer(std.NativeSlot095* p, std.NativeMapBase* map) => Module1.DestroyTree((std.NativeSlot096*) p, (std.TreeNodeBase*) map);

  /// <summary>
  /// Frees the block that word 1 points to and nulls word 1, leaving word 0 alone. DestroySetNode
  /// relies on the same layout.
  /// </summary>
  internal static unsafe void DestroyMapNode(std.MapNode* p)
  {
    Module1.delete((void*) *((long*) p + 1));
    *((long*) p + 1) = 0L;
  }

  internal static unsafe void DestroySetNode(std.SetNode* p) => Module1.DestroyMapNode((std.MapNode*) p);

  internal static unsafe void DestroyVectorContainer(std.NativeSlot093* p, std.NativeVectorBase* v)
  {
    // The difference between word 2 and word 0 is the size that picks the free path: 5000 bytes go
    // to AlignedFree, 48 bytes go to delete.
    long* fields = (long*) v;
    Module1.DeallocateBytes((void*) fields[0], (ulong) (fields[2] - fields[0]));
    fields[0] = fields[1] = fields[2] = 0L;
  }

  internal static unsafe void DestroyDequeContainer(std.NativeSlot091* p, std.NativeDequeBase* d)
  {
    long* fields = (long*) d;
    long* map = (long*) fields[1];
    // Word 1 is an array of block pointers with word 2 entries. Each block is freed with delete,
    // then the array goes through DeallocateBytes at 8 bytes per entry, so 600 entries (4800
    // bytes) go to AlignedFree.
    for (long block = 0; map != null && block < fields[2]; ++block)
      Module1.delete((void*) map[block]);
    Module1.DeallocateBytes(map, (ulong) fields[2] * 8UL);
    fields[1] = fields[2] = fields[3] = fields[4] = 0L;
  }

  internal static unsafe void DestroyHashTable(std.NativeSlot092* p, std.NativeHashBase* h)
  {
    // The list is torn down before the vector, each in place within the hash block.
    Module1.DestroyList((std.NativeSlot086*) ((byte*) h + 8), (std.ListNodeBase*) ((byte*) h + 8));
    Module1.DestroyVectorContainer((std.NativeSlot093*) ((byte*) h + 24), (std.NativeVectorBase*) ((byte*) h + 24));
  }

  internal static unsafe void DestroyBitsetContainer(std.NativeSlot094* p, std.NativeBitsetBase* b)
  {
    Module1.DestroyVectorContainer((std.NativeSlot093*) b, (std.NativeVectorBase*) b);
    *((long*) b + 3) = 0L;
  }

  /// <summary>
  /// Blocks from here must later be freed with a size of 4096 or more, because DeallocateBytes
  /// sends smaller sizes to delete.
  /// </summary>
  internal static unsafe void* AllocateLargeBytes(ulong _Bytes) => NativeMemory.AlignedAlloc((nuint) _Bytes, 32);

  internal static unsafe void DeallocateBytes(void* p, ulong _Bytes)
  {
    if (_Bytes >= 4096UL)
      NativeMemory.AlignedFree(p);
    else
      Module1.delete(p);
  }

  /// <summary>
  /// These four constructors write nothing and return 0.
  /// </summary>
  internal static unsafe long ConstructException(std.ExceptionBase* p) => 0L;

  internal static unsafe long ConstructStreamBuf(std.StreamBufBase* p) => 0L;

  internal static unsafe long ConstructIoStream(std.IoStreamBase* p) => 0L;

  internal static unsafe long ConstructOStream(std.OStreamBase* p) => 0L;

  internal static unsafe _bstr_t.Data_t* ConstructBstrData(_bstr_t.Data_t* p, char* s) =>
    Module1.InitBstrData(p, s == null ? 0L : (long) Marshal.StringToBSTR(new string(s)));

  /// <summary>
  /// With fCopy false, the block takes ownership of the caller's BSTR, and ReleaseBstrData later
  /// frees it. With fCopy true, a fresh copy is stored instead.
  /// </summary>
  internal static unsafe _bstr_t.Data_t* ConstructBstrData(_bstr_t.Data_t* p, char* bstr, [MarshalAs(UnmanagedType.U1)] bool fCopy) =>
    Module1.InitBstrData(p, !fCopy || bstr == null ? (long) bstr : (long) Marshal.StringToBSTR(Marshal.PtrToStringBSTR((IntPtr) bstr)));

  internal static unsafe _bstr_t.Data_t* ConstructBstrData(_bstr_t.Data_t* p, _bstr_t* s1, _bstr_t* s2) =>
    Module1.InitBstrData(p, (long) Marshal.StringToBSTR(Module1.BstrText(s1) + Module1.BstrText(s2)));

  private static unsafe _bstr_t.Data_t* InitBstrData(_bstr_t.Data_t* p, long bstr)
  {
    *(long*) p = bstr;
    *((long*) p + 1) = 0L;
    *(uint*) ((byte*) p + 16) = 1U;
    return p;
  }

  private static unsafe string BstrText(_bstr_t* s)
  {
    long data = *(long*) s;
    return data == 0L || *(long*) data == 0L ? "" : Marshal.PtrToStringBSTR((IntPtr) (*(long*) data));
  }

  internal static unsafe void ReleaseBstrData(ulong data)
  {
    uint* count = (uint*) (data + 16UL);
    // Only the release that brings the count to 0 frees anything. From a count of 2, the first
    // call leaves 1 and returns; the second frees the BSTR, the block word 1 points to, and the
    // data block.
    if (--*count != 0U)
      return;
    Module1.SysFreeString(*(long*) data);
    Module1.delete((void*) *(long*) (data + 8UL));
    Module1.delete((void*) data);
  }

  internal static void _com_issue_error(int hr) => Module1.AfxThrowOleException(hr);

  internal static unsafe int ReplaceChars(ATL.ComString* s, char from, char to)
  {
    int count = 0;
    // Word 0 is the text pointer, and a null pointer counts 0. Replacing '/' with '.' in a/b/c
    // changes the text in place to a.b.c and returns 2.
    for (char* ch = (char*) *(long*) s; ch != null && *ch != '\0'; ++ch)
    {
      if (*ch == from)
      {
        *ch = to;
        ++count;
      }
    }
    return count;
  }

  internal static unsafe string ToManagedString(ATL.ComString* s) => new string((char*) *(long*) s);

  internal static unsafe int InternalQueryInterface(void* pv, _GUID* riid, void** ppv)
  {
    Guid iid = *(Guid*) riid;
    // The two listed interface ids are answered with pv itself and 0. Every other id goes to
    // NoInterface, which nulls ppv and returns a failure code.
    if (iid == new Guid("00000000-0000-0000-C000-000000000046") || iid == new Guid("00020400-0000-0000-C000-000000000046"))
    {
      *ppv = pv;
      return 0;
    }
    return Module1.NoInterface(pv, riid, ppv);
  }

  internal static unsafe int NoInterface(void* pv, _GUID* riid, void** ppv)
  {
    *ppv = null;
    return -2147467262;
  }

  internal static unsafe void DestroyModuleStorage(ATL.ModuleStorage* p)
  {
    Module1.free((void*) *(long*) p);
    *(long*) p = 0L;
  }

  internal static unsafe void DestroyComModuleBase(ATL.ComModuleBase* p) => Module1.DestroyModuleStorage((ATL.ModuleStorage*) p);

  internal static unsafe void DestroyUpdateToolModule(CCCUpdateTool* p)
  {
    Module1.ReleaseComModule((ATL.ComModule*) p);
    Module1.ReleaseModuleStorage((ATL.ModuleStorage*) ((byte*) p + 8));
  }
}
