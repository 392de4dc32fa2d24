/*
 * Holds a list of gwMappings sets, finds sets by name, applies settings to each set, and rebuilds
 * the stored configuration folder for them. recreateMappingConfigRoot deletes any existing root
 * folder under the configs folder. It then creates a new root that copies a fixed set of
 * properties from the public folder. After that, each set writes its own configuration beneath the
 * new root, using folder flags chosen by the set's name.
 */
namespace Dalvavia.Ldap
{
   using Dalvavia.Groupware;
   using System;
   using System.Xml.Serialization;
   using System.Xml.XPath;
   using System.Collections;
   using System.Runtime.CompilerServices;

   /// <summary>
   /// Add accepts any object, but the indexer and the foreach loops cast every entry to gwMappings.
   /// </summary>
   public class gwMappingsCollection : ArrayList
   {
      public static string DefaultMappingName = "mail";
      public static string CommonMappingName = "common";
      public static string CommonMappingAdName = "common-ad";
      public const string mappingsRootFolderName = "LDAP mappings";

      public gwMappingsCollection()
      {
      }

      public void createCommonMappings(string name)
      {
         gwMappings mappings = new gwMappings();
         mappings.Name = name;
         Add(mappings);
      }

      /// <summary>
      /// Compares names exactly and case-sensitively, so with duplicate names the first one added
      /// wins; returns null when nothing matches.
      /// </summary>
      public gwMappings getMappingsByName(string mappingsName)
      {
         foreach (gwMappings mappings in this)
         {
            if (mappings.Name == mappingsName)
               return mappings;
         }
         return null;
      }

      public void recreateMappingConfigRoot(GWSession ses, int nMailFolders, int nCommonFolders)
      {
         // Only folders with this name whose prime parent is the configs folder match, so folders
         // with the same name elsewhere are left alone.
         BooleanExpression condition = new And(new BooleanExpression[]
         {
            new Eq(GWObjectDataClass.eProperty.PrimeParent, ses.SystemUIDs.ConfigsFolderUID),
            new Eq((int)PropertyNameTags.ptClass, (AnsiStringType)"GW.FOLDER"),
            new Eq((int)PropertyNameTags.ptName, mappingsRootFolderName)
         });

         Row[] rows = ses.Select(new int[] { GWObjectDataClass.eProperty.UID }, condition, null);
         if (rows.Length != 0)
         {
            GWObjectException[] errors = null;
            ses.DeleteObjects(condition, false, ref errors);
            foreach (GWObjectException error in errors)
               Console.WriteLine(error.ToString());
         }

         GWFolder publicFolder = new GWFolder(ses, ses.SystemUIDs.PublicFolderUID);
         GWFolder rootFolder = new GWFolder(ses);
         rootFolder.ParentFolder = ses.SystemUIDs.ConfigsFolderUID;
         rootFolder.Name = mappingsRootFolderName;

         int[] copiedProperties = new int[]
         {
            105, 106, 103, 104, 75, 76, 77, 78, 79, 80,
            107, 81, 82, 83, 84, 71, 72, 73, 74
         };
         foreach (int property in copiedProperties)
            rootFolder.SetProperty(property, publicFolder.GetProperty(property));
         // The folder must be committed before the loop, because each set receives rootFolder.UID
         // as its parent.
         rootFolder.CommitWrite();

         foreach (gwMappings mappings in this)
         {
            // Names outside both groups keep 127; for example, "mail-flat" gets nMailFolders and
            // "common-ad" gets nCommonFolders.
            int nFolderFlags = 127;
            if (mappings.Name == "mail" || mappings.Name == "mail-flat" || mappings.Name == "mail-ad")
               nFolderFlags = nMailFolders;
            else if (mappings.Name == "common" || mappings.Name == "common-ad")
               nFolderFlags = nCommonFolders;
            mappings.createMappingsConfing(ses, rootFolder.UID, nFolderFlags);
         }
      }

      public void setSettings(ldapConfigItem.eSettings name, string value)
      {
         foreach (gwMappings mappings in this)
            mappings.setSettings(name, value);
      }

      [XmlIgnore]
      public gwMappings DefaultMappings
      {
         get { return getMappingsByName(DefaultMappingName); }
      }

      [XmlIgnore]
      public gwMappings DefaultOrFirstMappings
      {
         get
         {
            // Each read of DefaultMappings scans the list again, so a found default is searched
            // for twice.
            if (DefaultMappings != null)
               return DefaultMappings;
            if (Count != 0)
               return this[0];
            throw new LdapException("[$ex_no_mappings]");
         }
      }

      /// <summary>
      /// A cast here throws InvalidCastException if an entry that is not a gwMappings was added.
      /// </summary>
      public new gwMappings this[int nIndex]
      {
         get { return (gwMappings)base[nIndex]; }
      }
   }
}
