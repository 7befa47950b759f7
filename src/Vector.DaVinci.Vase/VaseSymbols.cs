/*
 * Fixed names for the user-variable XML: root and item element names, the name and value
 * attributes, the schema file name, plus an internal library directory name.
 */
namespace Vector.DaVinci.Vase
{
   public static class VaseSymbols
   {
      public static string UserVariableRootElement
      {
         get { return "variables"; }
      }
      public static string UserVariableElement
      {
         get { return "variable"; }
      }
      public static string UserVariableNameAttribute
      {
         get { return "name"; }
      }
      public static string UserVariableValueAttribute
      {
         get { return "value"; }
      }
      public static string UserVariableSchemaFile
      {
         get { return "UserVariable.xsd"; }
      }
      internal static string LibDir { get { return "lib"; } }
   }
}
