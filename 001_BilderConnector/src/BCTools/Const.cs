/*
 * Holds the fixed directory paths and the import identifier shared by the connector.
 */
namespace BilderConnector.BCTools
{
	internal static class Const
	{
		public const string IMPORTDIR = "c:\\shoptmp\\export\\";
		public const string EXPORTDIR = "c:\\shoptmp\\import\\";

		public const string IMPORTKENNUNG = "GarrolinConnector";
	}
}
