using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Connectivity.Library.Common.ContentCenter.Objects;

internal partial class Module1
{
  internal static readonly char[] NameColumnId = "cf5b2c16-cd8c-4e8c-87e9-8454c43ca999".ToCharArray();
  internal static readonly char[] RevisionColumnId = "79ec6a77-5fa2-4f59-8d4b-6ced447aae2c".ToCharArray();
  internal static readonly char[] NameCategoryId = "91d0014f-fb34-49d6-b7a7-75ab2f32f578".ToCharArray();
  internal static readonly char[] NameCategoryParameterId = "1010f8fb-c206-4dc3-956e-862b13974aff".ToCharArray();

  internal static readonly unsafe ATL.UpdateToolModule* AtlModule = (ATL.UpdateToolModule*) NativeMemory.AllocZeroed(16);

  private static readonly Dictionary<uint, string> StringTable = new Dictionary<uint, string>
  {
    [13048U] = "The health status of family {0} was updated.",
    [13049U] = "The health status of family {0} could not be updated.",
    [13050U] = "Family {0} has no client revision: it was not copied from a Content Center family.",
    [13051U] = "Family {0} is up to date.",
    [13052U] = "Family {0} was updated to the newest revision of its source family.",
  };

  internal static unsafe void OnModuleExit() => Module1.ResetCccUpdateTool(Module1.AtlModule);

  internal static unsafe void ReportStatus(C4UpdateTool* p, uint id, ATL.ComString* name) =>
    Console.WriteLine(string.Format(Module1.StringTable[id], Module1.CreateStringHandle(name)));

  internal static unsafe void ReportError(C4UpdateTool* p, uint id, ATL.ComString* name) =>
    Console.Error.WriteLine(string.Format(Module1.StringTable[id], Module1.CreateStringHandle(name)));

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool bhw(ContentPackage.PackageObjectType t, string aspect, XMLNode* node)
  {
    ContentPackage.PackagePacket packet = t.GetPacket(aspect, "http://www.autodesk.com/msd/plm/schema/library");
    if (packet == null)
      return false;
    *(long*) node = (long) (IntPtr) GCHandle.Alloc(packet.Data.GetDataXML().DocumentElement);
    return true;
  }
}
