/*
 * Updates a user family package from a source package and saves the result over the user file.
 * Main handles the registration switches, loads both packages, pins the user file's base name as
 * the ComString used in messages, and calls UpdateFamily. UpdateFamily returns early when the user
 * package has no client revision or the revisions match. Otherwise it backs up column values,
 * rebuilds deltas, publishes the source family XML into the user package, and reapplies deltas and
 * backups in that fixed order.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using Connectivity.Library.Common.ContentCenter.Objects;

internal partial class Module1
{
  internal static readonly char[] NameColumnId = "cf5b2c16-cd8c-4e8c-87e9-8454c43ca999".ToCharArray();
  internal static readonly char[] RevisionColumnId = "79ec6a77-5fa2-4f59-8d4b-6ced447aae2c".ToCharArray();
  internal static readonly char[] NameCategoryId = "91d0014f-fb34-49d6-b7a7-75ab2f32f578".ToCharArray();
  internal static readonly char[] NameCategoryParameterId = "1010f8fb-c206-4dc3-956e-862b13974aff".ToCharArray();

  internal static readonly unsafe ATL.UpdateToolModule* AtlModule = (ATL.UpdateToolModule*) NativeMemory.AllocZeroed((nuint) sizeof(ATL.UpdateToolModule));

  /// <summary>
  /// Each message has one {0} slot for the family name. An id missing here makes ReportStatus or
  /// ReportError throw KeyNotFoundException.
  /// </summary>
  private static readonly Dictionary<uint, string> StringTable = new Dictionary<uint, string>
  {
    [13048U] = "The health status of family {0} was updated.",
    [13049U] = "The health status of family {0} could not be updated.",
    [13050U] = "Family {0} has no client revision: it was not copied from a Content Center family.",
    [13051U] = "Family {0} is up to date.",
    [13052U] = "Family {0} was updated to the newest revision of its source family.",
  };

  internal static unsafe void OnModuleExit() => Module1.ResetCccUpdateTool(Module1.AtlModule);

  /// <summary>
  /// Status goes to standard output and errors to standard error. The tool pointer is not read.
  /// </summary>
  internal static unsafe void ReportStatus(C4UpdateTool* p, uint id, ATL.ComString* name) =>
    Console.WriteLine(string.Format(Module1.StringTable[id], Module1.ToManagedString(name)));

  internal static unsafe void ReportError(C4UpdateTool* p, uint id, ATL.ComString* name) =>
    Console.Error.WriteLine(string.Format(Module1.StringTable[id], Module1.ToManagedString(name)));

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool GetPacketNode(ContentPackage.PackageObjectType t, string aspect, XMLNode* node)
  {
    ContentPackage.PackagePacket packet = t.GetPacket(aspect, "http://www.autodesk.com/msd/plm/schema/library");
    // A missing packet gives false and leaves node unwritten.
    if (packet == null)
      return false;
    *(long*) node = (long) (IntPtr) GCHandle.Alloc(packet.Data.GetDataXML().DocumentElement);
    return true;
  }

  internal static unsafe int Main(string[] args)
  {
    Module1._AfxInitManaged();
    Module1.RegisterExitHandler();
    // /RegServer passes 1 and /UnregServer passes 0. A nonzero result exits with 1.
    if (args.Length == 1 && (args[0] == "/RegServer" || args[0] == "/UnregServer"))
      return Module1.RegisterLibraryObject(args[0] == "/RegServer" ? 1 : 0) == 0 ? 0 : 1;
    if (args.Length != 2)
    {
      Console.Error.WriteLine("usage: CCUpdateTool <user package file> <source package file>");
      return 1;
    }
    try
    {
      ContentPackage.Package user = ContentPackage.Package.Load(args[0]);
      ContentPackage.Package source = ContentPackage.Package.Load(args[1]);
      C4UpdateTool tool;
      // The fixed block pins the base name for the whole UpdateFamily call; for example,
      // user/Bolt.xml gives Bolt.
      fixed (char* familyName = Path.GetFileNameWithoutExtension(args[0]))
      {
        ATL.ComString name;
        *(long*) &name = (long) familyName;
        if (!Module1.UpdateFamily(&tool, user, source, &name))
          return 1;
      }
      // Saving happens for both the updated and the up-to-date outcomes, but not when UpdateFamily
      // returns false.
      user.Save(args[0]);
      return 0;
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine(ex.Message);
      return 1;
    }
  }

  [return: MarshalAs(UnmanagedType.U1)]
  internal static unsafe bool UpdateFamily(C4UpdateTool* p, ContentPackage.Package user, ContentPackage.Package source, ATL.ComString* name)
  {
    // Without a user client revision the tool reports 13050 and returns false, so Main exits with
    // 1 and nothing is saved.
    if (!Module1.HasClientRevision(p, user))
    {
      Module1.ReportError(p, 13050U, name);
      return false;
    }
    if (!Module1.HasClientRevision(p, source))
      Module1.SetClientRevision(p, source, Module1.GetEffectiveRevision(p, source), null);
    if (!Module1.IsFamilyRevisionChanged(p, user, source))
    {
      Module1.ReportStatus(p, 13051U, name);
      return true;
    }
    // Both backups are taken before the family XML is replaced. They are handed to
    // ApplyMrBackupChanges after the deltas are applied.
    StringDictionary userSMRBackup = new StringDictionary();
    StringDictionary srcMRBackup = new StringDictionary();
    Module1.BackupColumnValues(p, user, userSMRBackup, new string(Module1.RevisionColumnId));
    Module1.BackupColumnValues(p, source, srcMRBackup, new string(Module1.NameColumnId));
    if (Module1.HasFamilyDeltas(user))
      Module1.RegenerateFamilyDeltas(p, source, user);
    Module1.MarkHiddenColumnDeltas(p, user, source);
    Module1.PublishNodeUpdate(p, user, "NewFamilyXML", null, Module1.GetFamilyXml(p, source).DocumentElement);
    Module1.ApplyFamilyDeltas(p, user);
    Module1.RemoveEmptyFamilyStrings(p, user);
    Module1.ApplyMrBackupChanges(p, user, userSMRBackup, srcMRBackup);
    // The source's client revision is stamped last, after all content changes.
    Module1.SetSourceFamilyRevision(p, user, Module1.GetClientFamilyRevision(p, source));
    Module1.ReportStatus(p, 13052U, name);
    Module1.UpdateHealthStatus(p, user, name, 0, source);
    return true;
  }
}
