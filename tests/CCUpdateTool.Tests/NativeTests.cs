/*
 * Exercises the native helper layer exposed through Module1 by reading and writing raw struct
 * memory through pointers. It covers allocation and checked copies, HRESULT and errno translation,
 * _bstr_t lifetime, the list, set and vector storage helpers, and the registration, registry and
 * interface-query helpers. Each test builds its structs on the stack and reads their fields
 * through casts to long*, so the assertions depend on each struct's first field being an 8-byte
 * pointer. Most storage a test creates is released by the matching helper, and the last asserts
 * check that the helper zeroed the owning field.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

public unsafe class NativeTests
{
  /// <summary>
  /// Follows two pointers: the _bstr_t's first field points to its data block, and the first field
  /// of that block is the BSTR handed to PtrToStringBSTR.
  /// </summary>
  static string Text(_bstr_t* b) => Marshal.PtrToStringBSTR((IntPtr) (*(long*) (*(long*) b)));

  [Fact]
  public void Memory()
  {
    // A zero-byte request is expected to yield null rather than a distinct allocation.
    Assert.True(Module1.AllocateBytes(0UL) == null);
    // The 8192-byte request is expected to come back 32-byte aligned, while the 100-byte one only
    // has to be non-null.
    void* small = Module1.AllocateBytes(100UL), large = Module1.AllocateBytes(8192UL);
    Assert.True(small != null);
    Assert.Equal(0L, (long) large % 32L);
    // DeallocateBytes takes the size as well as the pointer, so each block is returned with the
    // size it was allocated with.
    Module1.DeallocateBytes(small, 100UL);
    Module1.DeallocateBytes(large, 8192UL);

    long source = 0x1122334455667788L, destination = -1L;
    // A zero-length copy succeeds and leaves the destination's -1 untouched.
    Assert.Equal(0, Module1.CopySafeMemory(&destination, 8UL, &source, 0UL));
    Assert.Equal(-1L, destination);
    // A null destination fails with 22, and the same code is also left in errno.
    Assert.Equal(22, Module1.CopySafeMemory(null, 8UL, &source, 8UL));
    Assert.Equal(22, *Module1._errno());
    // A null source also fails with 22, but the destination has been cleared to zero, as the next
    // assert shows.
    Assert.Equal(22, Module1.CopySafeMemory(&destination, 8UL, null, 8UL));
    Assert.Equal(0L, destination);
    // Copying 8 bytes into a 4-byte destination fails with 34 and sets errno to 34.
    Assert.Equal(34, Module1.CopySafeMemory(&destination, 4UL, &source, 8UL));
    Assert.Equal(34, *Module1._errno());
    Assert.Equal(0, Module1.CopySafeMemory(&destination, 8UL, &source, 8UL));
    Assert.Equal(source, destination);

    // Four chars hold "abc" plus its terminator, so a size of 4 fits exactly while 3 must be
    // refused.
    char* copy = stackalloc char[4];
    fixed (char* abc = "abc")
    {
      Assert.True(Module1.wcscpy_s(copy, 4UL, abc));
      Assert.Equal("abc", new string(copy));
      Assert.False(Module1.wcscpy_s(copy, 3UL, abc));
    }
    // A count of uint.MaxValue elements of 2 bytes is expected to be refused with null, while 2
    // elements of 4 bytes succeed.
    Assert.True(Module1.AllocTaskMemory(uint.MaxValue, 2U) == null);
    void* task = Module1.AllocTaskMemory(2U, 4U);
    Assert.True(task != null);
    System.Runtime.InteropServices.NativeMemory.Free(task);
    // Both checked helpers throw COMException when the result does not fit, and the multiply case
    // also pins the exact HRESULT.
    Assert.Equal(-2147024362, Assert.Throws<COMException>(() => Module1.MultiplyUnsignedChecked(ulong.MaxValue, 2UL)).HResult);
    Assert.Throws<COMException>(() => Module1.AddUnsignedChecked(ulong.MaxValue, 1UL));
    // 2*3 plus 0+0 gives 6, showing that in-range inputs return the plain result.
    Assert.Equal(6UL, Module1.MultiplyUnsignedChecked(2UL, 3UL) + Module1.AddUnsignedChecked(0UL, 0UL));
    // Digits and either letter case map to their hex value ('C' to 12, 'e' to 14), and a non-hex
    // char such as 'z' yields 0.
    Assert.Equal(new byte[] { 7, 12, 14, 0 }, new[] { Module1.HexCharToValue('7'), Module1.HexCharToValue('C'), Module1.HexCharToValue('e'), Module1.HexCharToValue('z') });
  }

  [Fact]
  public void HResults()
  {
    // ThrowIfFailed maps the first code to OutOfMemoryException and the second to a COMException
    // carrying the same HRESULT.
    Assert.Throws<OutOfMemoryException>(() => Module1.ThrowIfFailed(-2147024882));
    Assert.Equal(-2147467259, Assert.Throws<COMException>(() => Module1.ThrowIfFailed(-2147467259)).HResult);
    // AfxCrtErrorCheck returns 80 unchanged, turns 12 into OutOfMemoryException, and turns 34 and
    // 5 into ArgumentException.
    Assert.Equal(80, Module1.AfxCrtErrorCheck(80));
    Assert.Throws<OutOfMemoryException>(() => Module1.AfxCrtErrorCheck(12));
    Assert.Throws<ArgumentException>(() => Module1.AfxCrtErrorCheck(34));
    Assert.Throws<ArgumentException>(() => Module1.AfxCrtErrorCheck(5));
    // Win32 code 5 is wrapped into a failure HRESULT, while 0 stays 0 so success passes through.
    Assert.Equal(-2147024891, Module1.ConvertWin32ErrorToHResult(5U));
    Assert.Equal(0, Module1.ConvertWin32ErrorToHResult(0U));
    long none = 0L;
    // The ApplicationPtr is laid over a zeroed long, so it holds a null interface pointer and
    // GetNonNullApplication must throw.
    ApplicationPtr* application = (ApplicationPtr*) &none;
    Assert.Equal(-2147467261, Assert.Throws<COMException>(() => Module1.GetNonNullApplication(application)).HResult);
  }

  [Fact]
  public void Bstr()
  {
    _bstr_t a, b, c;
    fixed (char* abc = "abc")
    {
      Module1.InitBstrFromString(&a, abc);
      Assert.Equal("abc", Text(&a));
      // InitBstrFromString allocates a data block whose uint at offset 16 is expected to be 1.
      Assert.Equal(1U, *(uint*) (*(long*) &a + 16));
      long bstr = (long) Marshal.StringToBSTR("def");
      // With true the _bstr_t keeps its own copy, so its BSTR differs from the input; with false,
      // below, it adopts the given pointer itself.
      Module1.InitBstrFromStringCopy(&b, (char*) bstr, true);
      Assert.NotEqual(bstr, *(long*) (*(long*) &b));
      Module1.InitBstrFromStringCopy(&c, (char*) bstr, false);
      Assert.Equal(bstr, *(long*) (*(long*) &c));
      // AssignBstr on these two appends b's text to a, giving "abcdef", rather than replacing it.
      Module1.AssignBstr(&a, &b);
      Assert.Equal("abcdef", Text(&a));
      long taken = (long) Marshal.StringToBSTR("ghi");
      // AssignBstrFromString takes over the passed BSTR itself instead of copying it.
      Module1.AssignBstrFromString(&b, (char*) taken);
      Assert.Equal(taken, *(long*) (*(long*) &b));
    }
    Module1.ReleaseBstr(&a);
    Module1.ReleaseBstr(&b);
    Module1.ReleaseBstr(&c);
    // Each release must null its first field, and the sum checks the three fields together.
    Assert.Equal(0L, *(long*) &a + *(long*) &b + *(long*) &c);
  }

  [Fact]
  public void Containers()
  {
    std.ListContainerHolder list;
    Module1.AssignListSentinel(&list);
    long head = *(long*) &list;
    // A freshly assigned list has a sentinel head whose next and previous links both point back to
    // itself.
    Assert.Equal(head, *(long*) head);
    Assert.Equal(head, *(long*) (head + 8));
    // A 24-byte node is linked in by hand on both sides of the sentinel and the size set to 1, so
    // ResetListContainer has a non-empty list to free.
    long* node = (long*) Module1.@new(24UL);
    node[0] = node[1] = head;
    *(long*) head = *(long*) (head + 8) = (long) node;
    *((long*) &list + 1) = 1L;
    Module1.ResetListContainer(&list);
    // After the reset both the head pointer and the size are expected to be zero.
    Assert.Equal(0L, *(long*) &list + *((long*) &list + 1));

    std.NativeSlot002 tree;
    Module1.InitSetStorage(&tree);
    long root = *(long*) &tree;
    // InitSetStorage is expected to allocate a header node whose pointer at offset 8 refers back
    // to it and whose byte at offset 25 is 1.
    Assert.Equal(root, *(long*) (root + 8));
    Assert.Equal(1, *(byte*) (root + 25));
    Module1.DestroySetStorage(&tree);
    Assert.Equal(0L, *(long*) &tree);

    std.NativeSlot072 vector;
    long* fields = (long*) &vector;
    // The three fields are laid out as first, last and capacity-end pointers; first equals last,
    // so the vector is empty with 8192 bytes of capacity.
    fields[0] = fields[1] = (long) Module1.AllocateBytes(8192UL);
    fields[2] = fields[0] + 8192L;
    // DestroyVectorStorage must free the block and clear all three pointers.
    Module1.DestroyVectorStorage(&vector);
    Assert.Equal(0L, fields[0] | fields[1] | fields[2]);
  }

  [Fact]
  public void ComModule()
  {
    // Registering with 1 adds the "13001" entry to the in-memory Registry dictionary, and
    // registering with 0 removes it again.
    Assert.Equal(0, Module1.RegisterLibraryObject(1));
    Assert.True(Module1.Registry.ContainsKey("13001"));
    Assert.Equal(0, Module1.RegisterLibraryObject(0));
    Assert.False(Module1.Registry.ContainsKey("13001"));

    ATL.CRegKey key = default;
    *(long*) &key = 42L;
    fixed (char* name = "Path", value = "tool")
    {
      Assert.Equal(0, Module1.SetRegistryStringValue(&key, name, value, 1U));
      // A null value is rejected with 13 instead of writing an entry.
      Assert.Equal(13, Module1.SetRegistryStringValue(&key, name, null, 1U));
    }
    Assert.Equal("tool", Module1.Registry["42\\Path"]);

    // The first GUID is the well-known IDispatch identifier: QueryInterfaceDispatch returns the
    // object itself for it, and it returns a failure with the out pointer nulled for any other
    // GUID or for a null object.
    Guid dispatch = new Guid("00020400-0000-0000-C000-000000000046"), other = Guid.NewGuid();
    long target = 1L;
    void* found = null;
    Assert.Equal(0, Module1.QueryInterfaceDispatch(&target, (_GUID*) &dispatch, &found));
    Assert.True(found == &target);
    Assert.Equal(-2147467262, Module1.QueryInterfaceDispatch(&target, (_GUID*) &other, &found));
    Assert.True(found == null);
    found = &target;
    Assert.Equal(-2147467262, Module1.QueryInterfaceDispatch(null, (_GUID*) &dispatch, &found));
    Assert.True(found == null);

    ATL.CComCriticalSection section;
    Assert.Equal(0, Module1.InitCriticalSectionHResult(&section));
    // Initialization is expected to succeed and leave the int at offset 8 set to -1.
    Assert.Equal(-1, *(int*) ((byte*) &section + 8));
  }
}
